/*
 * Reads arrays of fixed-size primitives from a BinaryReader through a byte buffer, refilled in
 * chunks up to the buffer's size, and copies the raw bytes straight into the target arrays. Each
 * read loops: refill when the buffer is used up, copy what is available, and repeat until all
 * requested bytes are in. Because the buffer reads ahead, the underlying stream sits past the data
 * handed out. SeekBackUnread moves it back so that other code can read on from the right place.
 */
using System;
using System.IO;

using RenroRo.Network;
using RenroRo.Shared;

using Resources;
using App.Routing;

namespace Routing
{
    internal class BufferedReader
    {
        private BinaryReader reader;
        private byte[] buffer;
        private int bufferLength;
        private int bufferPosition;
        /// <summary>
        /// Extra elements appended to each ReadArray result. With count 100 and 5 reserved, a
        /// 105-element array comes back whose last 5 elements keep their default of zero.
        /// </summary>
        private int reservedCount;
        /// <summary>
        /// A reused one-element target, so ReadInt32 does not allocate on each call.
        /// </summary>
        private int[] intBuffer;

        public BufferedReader(BinaryReader reader, int size, int reservedNodesCount)
        {
            this.reader = reader;
            reservedCount = reservedNodesCount;
            buffer = new byte[size];
            bufferLength = bufferPosition = 0;
            intBuffer = new int[1];
        }

        public int ReadInt32()
        {
            ReadInt32Array(1, intBuffer);
            return this.intBuffer[0];
        }

        public void ReadInt32Array(int count, int[] values)
        {
            // offset counts bytes, not elements, because Buffer.BlockCopy takes byte offsets in
            // both arrays. values must hold at least count ints.
            int byteCount = 4 * count;
            int offset = 0;
            while (offset < byteCount)
            {
                if (this.bufferPosition >= this.bufferLength)
                    FillBuffer();

                // A refill that returns no bytes means the stream ended before count values were
                // read. Bytes already copied stay in values.
                if (bufferLength == 0)
                    throw new FileIORouteException(StringTable.GetString72());

                int bytes = Math.Min(byteCount - offset, bufferLength - bufferPosition);

                Buffer.BlockCopy(buffer, bufferPosition, values, offset, bytes);

                offset += bytes;
                bufferPosition += bytes;
            }
        }

        public void ReadDoubleArray(int count, double[] values)
        {
            int byteCount = 8 * count;
            int offset = 0;
            while (offset < byteCount)
            {
                if (this.bufferPosition >= this.bufferLength)
                    FillBuffer();

                if (bufferLength == 0)
                    throw new FileIORouteException(StringTable.GetString72());

                int bytes = Math.Min(byteCount - offset, bufferLength - bufferPosition);

                Buffer.BlockCopy(buffer, bufferPosition, values, offset, bytes);

                offset += bytes;
                bufferPosition += bytes;
            }
        }

        public Array ReadArray(int count, Type type)
        {
            // The type is checked first, so an unsupported type throws before anything is
            // allocated or read.
            int elementSize;
            if (type == typeof(Int32))
                elementSize = 4;
            else if (type == typeof(Int64))
                elementSize = 8;
            else if (type == typeof(UInt32))
                elementSize = 4;
            else if (type == typeof(Int16))
                elementSize = 2;
            else if (type == typeof(UInt16))
                elementSize = 2;
            else if (type == typeof(Char))
                elementSize = 2;
            else if (type == typeof(Byte))
                elementSize = 1;
            else if (type == typeof(float))
                elementSize = 4;
            else if (type == typeof(double))
                elementSize = 8;
            else
                throw new InvalidArgumentRouteException(StringTable.GetString73() + type.ToString());

            Array result = Array.CreateInstance(type, count + reservedCount);

            int byteCount = elementSize * count;
            int offset = 0;
            while (offset < byteCount)
            {
                if (this.bufferPosition >= this.bufferLength)
                    FillBuffer();

                if (bufferLength == 0)
                    throw new FileIORouteException(StringTable.GetString72());

                int bytes = Math.Min(byteCount - offset, bufferLength - bufferPosition);

                Buffer.BlockCopy(buffer, bufferPosition, result, offset, bytes);

                offset += bytes;
                bufferPosition += bytes;
            }
            return result;
        }

        public long Position { get { return reader.BaseStream.Position; } }

        private void FillBuffer()
        {
            bufferPosition = 0;
            bufferLength = reader.Read(buffer, 0, this.buffer.Length);
        }

        /// <summary>
        /// Seeks back by the bytes still buffered: with 4096 bytes filled and 1000 consumed, the
        /// stream moves back 3096. A Position read before this call includes those unread bytes.
        /// </summary>
        public void SeekBackUnread()
        {
            if (bufferPosition != bufferLength)
                reader.BaseStream.Seek(bufferPosition - bufferLength, SeekOrigin.Current);
        }
    }
}
