/*
 * Implicit values: OneColor is 0 and the default, and ColorGradient is 1.
 */
namespace RenroRo.Shared
{
    public enum Coloring { OneColor, ColorGradient }
}
