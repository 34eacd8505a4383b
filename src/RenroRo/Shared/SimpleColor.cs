/*
 * A plain color value of four bytes: alpha, red, green and blue.
 */
namespace RenroRo.Shared
{
    public struct SimpleColor
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static SimpleColor FromArgb(byte a, byte r, byte g, byte b)
        {
            return new SimpleColor(a, r, g, b);
        }

        public static SimpleColor FromArgb(byte r, byte g, byte b)
        {
            return new SimpleColor(r, g, b);
        }

        public SimpleColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// The three-channel forms set alpha to 0xFF, the byte maximum, and keep the given red,
        /// green and blue.
        /// </summary>
        public SimpleColor(byte r, byte g, byte b)
        {
            A = 0xFF;
            R = r;
            G = g;
            B = b;
        }
    }

}
