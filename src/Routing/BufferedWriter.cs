/*
 * Collects arrays and single ints as raw bytes in a buffer and passes the buffer to a BinaryWriter
 * when it would fill or when Flush is called. Buffer.BlockCopy copies the bytes in the machine's
 * byte order. Nothing reaches the writer until a flush, so the caller must call Flush after the
 * last write.
 */
using System;
using System.IO;

using RenroRo.Network;
using RenroRo.Shared;

using Resources;
using App.Routing;

namespace Routing
{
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
        /// count elements are written, beginning at element start. For an int array with start 2
        /// and count 3, 12 bytes are copied from byte offset 8. The element type is taken from
        /// element 0, and a null or empty array writes nothing.
        /// </summary>
        public void Write(Array array, int start, int count)
        {
            if (array == null || array.Length == 0)
                return;

            int elementSize;
            if (array.GetValue(0) is Byte)
                elementSize = 1;
            else if (array.GetValue(0) is Int16)
                elementSize = 2;
            else if (array.GetValue(0) is UInt16)
                elementSize = 2;
            else if (array.GetValue(0) is Char)
                elementSize = 2;
            else if (array.GetValue(0) is Int32)
                elementSize = 4;
            else if (array.GetValue(0) is UInt32)
                elementSize = 4;
            else if (array.GetValue(0) is Int64)
                elementSize = 8;
            else if (array.GetValue(0) is float)
                elementSize = 4;
            else if (array.GetValue(0) is double)
                elementSize = 8;
            else
                throw new InvalidArgumentRouteException(StringTable.GetString74() + array.GetValue(0).GetType().ToString());

            // A write that would reach capacity flushes first. If a single write is bigger than
            // the buffer, a new buffer of exactly that size replaces it; this happens after the
            // flush, so no pending bytes are lost. Example: with capacity 1024 and 1000 bytes
            // pending, a 2000-byte write flushes the 1000, then grows the buffer to 2000.
            int length = elementSize * count;
            if (length + position >= capacity)
                Flush();
            if (length > capacity)
            {
                buffer = new byte[length];
                capacity = buffer.Length;
            }
            Buffer.BlockCopy(array, start * elementSize, buffer, position, length);
            position += length;
        }

        public void Write(int number)
        {
            this.intBuffer[0] = number;
            // The test uses >=, so the buffer is flushed when this int would fill it exactly, not
            // only when it would overflow.
            if (4 + position >= capacity)
                Flush();
            Buffer.BlockCopy(intBuffer, 0, buffer, position, 4);
            position += 4;
        }

        public void Flush()
        {
            writer.Write(buffer, 0, position);
            position = 0;
        }
    }
}
