/*
 * Exercises SafeMessageReader over Hazel message bytes. Each TryRead method returns false on bad
 * data and leaves IsCorrupted set. Nested readers report their depth, and a checksum can be
 * compared with an expected value.
 */
using System.Linq;
using Hazel;
using Xunit;

namespace AntiCheatPlugin.Tests
{
    public class SafeMessageReaderTests : HostTest
    {
        /// <summary>
        /// Every reader here is built with the same second argument, 1.
        /// </summary>
        private static SafeMessageReader Reader(params byte[] bytes) => new SafeMessageReader(new MessageReader(bytes), 1);

        // A nested message as Hazel writes it: a 2-byte length and a tag, then the payload.
        private static byte[] Nest(params byte[] payload) =>
            new byte[] { (byte)payload.Length, 0, 5 }.Concat(payload).ToArray();

        [Fact]
        public void AWellFormedMessageIsReadInFull()
        {
            // The bytes are: tag 7; byte 42; packed 300; length-2 string "hi"; a nested message
            // holding 9; then the length-prefixed bytes 1 and 2. Packed 300 comes from 0xAC & 0x7F
            // = 44 plus 0x02 << 7 = 256.
            var reader = Reader(new byte[] { 7, 42, 0xAC, 0x02, 2, (byte)'h', (byte)'i' }.Concat(Nest(9)).Concat(new byte[] { 2, 1, 2 }).ToArray());

            Assert.True(reader.TryReadTag(out byte tag) && tag == 7);
            Assert.True(reader.TryReadByte(out byte value) && value == 42);
            Assert.True(reader.TryReadPackedInt32(out int number) && number == 300);
            Assert.True(reader.TryReadString(out string text) && text == "hi");
            // A message read from the top-level reader has depth 1.
            Assert.True(reader.TryReadMessage(out var nested) && nested.CurrentDepth == 1);
            Assert.True(nested.TryReadByte(out byte inner) && inner == 9);
            Assert.True(reader.TryReadBytesAndSize(out byte[] bytes, out int length) && length == 2);
            // The same bytes with 1913574127, one more than this value, fail in the mismatch case
            // below.
            Assert.True(reader.ValidateChecksum(bytes, 1913574126));
            Assert.False(reader.IsCorrupted);
        }

        [Theory]
        [InlineData("truncated string")]
        [InlineData("string over 256 bytes")]
        [InlineData("invalid UTF-8")]
        [InlineData("control chars")]
        [InlineData("packed int over 32 bits")]
        [InlineData("nested length past the end")]
        [InlineData("nesting deeper than 3")]
        [InlineData("array over 1000")]
        [InlineData("checksum mismatch")]
        public void BadDataMarksTheReaderCorrupted(string kind)
        {
            SafeMessageReader reader = null;
            bool read = false;
            switch (kind)
            {
                // The string declares 5 bytes, but only 2 follow.
                case "truncated string": read = (reader = Reader(5, (byte)'a', (byte)'b')).TryReadString(out _); break;
                // The packed length 0x81 0x02 is 1 + 2·128 = 257, one byte over the 256 limit.
                case "string over 256 bytes": read = (reader = Reader(new byte[] { 0x81, 0x02 }.Concat(Enumerable.Repeat((byte)'a', 257)).ToArray())).TryReadString(out _); break;
                // 0xC3 starts a two-byte UTF-8 sequence, but 0x28 is not a continuation byte.
                case "invalid UTF-8": read = (reader = Reader(2, 0xC3, 0x28)).TryReadString(out _); break;
                case "control chars": read = (reader = Reader(2, (byte)'a', 7)).TryReadString(out _); break;
                // Five bytes with the continuation bit set, then a sixth, carry more than 32 bits.
                case "packed int over 32 bits": read = (reader = Reader(0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01)).TryReadPackedInt32(out _); break;
                // The nested length is 2, but only one byte follows the tag.
                case "nested length past the end": read = (reader = Reader(2, 0, 5, 9)).TryReadMessage(out _); break;
                case "nesting deeper than 3":
                    reader = Reader(Nest(Nest(Nest(Nest(9)))));
                    // The reader is reassigned each time, so every read goes one level deeper.
                    // Three levels succeed and the fourth is refused.
                    for (int depth = 0; depth < 3; depth++) Assert.True(reader.TryReadMessage(out reader));
                    read = reader.TryReadMessage(out _);
                    break;
                // The packed length 0xE9 0x07 is 105 + 7·128 = 1001, one over the 1000 limit.
                case "array over 1000": read = (reader = Reader(new byte[] { 0xE9, 0x07 }.Concat(new byte[1001]).ToArray())).TryReadBytesAndSize(out _, out _); break;
                // An empty reader is enough, since only the checksum comparison is under test.
                case "checksum mismatch": read = (reader = Reader()).ValidateChecksum(new byte[] { 1, 2 }, 1913574127); break;
            }

            Assert.False(read);
            Assert.True(reader.IsCorrupted);
        }
    }
}
