using System;
using System.IO;

using RenroRo.Network;
using RenroRo.Shared;

using Resources;
using App.Routing;

namespace Routing
{
    /// <summary>
    /// Data reaches the writer only on Flush, so callers must call Flush after their last write.
    /// </summary>
    internal class BufferedWriter
    {
        private int capacity;
        private BinaryWriter writer;
        private byte[] buffer;
        private int position;
        private int[] intBuffer;

        public BufferedWriter(BinaryWriter writer, int size)
        {
            this.writer = writer;
            this.capacity = size;
            buffer = new byte[size];
            position = 0;
            intBuffer = new int[1];
        }

        public void Write(Array array)
        {
            Write(array, 0, array.Length);
        }

        public void Write(Array array, int count)
        {
            Write(array, 0, count);
        }

        /// <summary>
        /// The third argument is an element count starting at start, not an end index. For an int
        /// array with start 2 and end 3, 12 bytes are copied from byte offset 8. The element type
        /// is taken from element 0, and a null or empty array writes nothing.
        /// </summary>
        public void Write(Array array, int start, int end)
        {
            if (array == null || array.Length == 0)
                return;

            int q;
            if (array.GetValue(0) is Byte)
                q = 1;
            else if (array.GetValue(0) is Int16)
                q = 2;
            else if (array.GetValue(0) is UInt16)
                q = 2;
            else if (array.GetValue(0) is Char)
                q = 2;
            else if (array.GetValue(0) is Int32)
                q = 4;
            else if (array.GetValue(0) is UInt32)
                q = 4;
            else if (array.GetValue(0) is Int64)
                q = 8;
            else if (array.GetValue(0) is float)
                q = 4;
            else if (array.GetValue(0) is double)
                q = 8;
            else
                throw new InvalidArgumentRouteException(StringTable.GetString74() + array.GetValue(0).GetType().ToString());

            int length = q * end;
            // ">=" flushes even when the data would exactly fill the buffer.
            if (length + position >= capacity)
                Flush();
            // A single block larger than the buffer replaces it with one of exactly that size, and
            // the larger buffer is kept for later writes.
            if (length > capacity)
            {
                buffer = new byte[length];
                capacity = buffer.Length;
            }
            Buffer.BlockCopy(array, start * q, buffer, position, length);
            position += length;
        }

        public void Write(int number)
        {
            this.intBuffer[0] = number;
            if (4 + position >= capacity)
                Flush();
            Buffer.BlockCopy(intBuffer, 0, buffer, position, 4);
            position += 4;
        }

        public void Flush()
        {
            // Only hands the bytes to the BinaryWriter; that writer is not flushed here.
            writer.Write(buffer, 0, position);
            position = 0;
        }
    }
}
