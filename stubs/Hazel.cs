// Replacement for Hazel, the game's networking library: a reader over received bytes.
// Reading past the end throws, as the real reader does.
using System;
using System.Text;

namespace Hazel
{
    public enum SendOption : byte
    {
        None = 0,
        Reliable = 1
    }

    public class MessageReader
    {
        private readonly byte[] buffer;
        private readonly int offset;

        public MessageReader(byte[] buffer) : this(buffer, 0, buffer.Length) { }

        private MessageReader(byte[] buffer, int offset, int length)
        {
            this.buffer = buffer;
            this.offset = offset;
            Length = length;
        }

        public int Length { get; }

        public int Position { get; set; }

        public byte ReadByte()
        {
            if (Position >= Length) throw new IndexOutOfRangeException("Read past the end of the message");
            return buffer[offset + Position++];
        }

        public byte[] ReadBytes(int length)
        {
            if (length < 0 || Position + length > Length) throw new IndexOutOfRangeException("Read past the end of the message");
            byte[] bytes = new byte[length];
            Array.Copy(buffer, offset + Position, bytes, 0, length);
            Position += length;
            return bytes;
        }

        /// <summary>A packed int length, then that many UTF-8 bytes.</summary>
        public string ReadString()
        {
            int length = 0, shift = 0;
            byte b;
            do
            {
                b = ReadByte();
                length |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return Encoding.UTF8.GetString(ReadBytes(length));
        }

        /// <summary>A 2-byte little-endian length and a tag byte, then a reader over the next length bytes.</summary>
        public MessageReader ReadMessage()
        {
            int length = ReadByte() | (ReadByte() << 8);
            ReadByte(); // tag
            if (Position + length > Length) throw new IndexOutOfRangeException("Nested message runs past the end");
            var nested = new MessageReader(buffer, offset + Position, length);
            Position += length;
            return nested;
        }
    }
}
