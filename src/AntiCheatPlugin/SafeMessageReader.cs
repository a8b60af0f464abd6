/*
 * Wraps a Hazel MessageReader so that each read checks bounds and returns a bool instead of
 * throwing, for inspecting data sent by one client. Each Try method checks the remaining bytes
 * before it touches the underlying reader, and it rejects lengths above fixed caps. Failures
 * inside the Try methods and checksum mismatches log the reason with the client id and set a
 * corruption flag, which the class never clears. TryReadMessage hands out child wrappers for
 * nested messages; each child carries the parent's client id and one more level of depth. Log
 * lines go both to the static BepInEx source set by Initialize and to ProtectionModule's log
 * writer.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Hazel;

namespace AntiCheatPlugin
{
    public class SafeMessageReader
    {
        /// <summary>
        /// Readers at depth 0, 1 and 2 may open a child, but a reader at depth 3 refuses, so at
        /// most three levels sit below the root reader.
        /// </summary>
        private const int MAX_MESSAGE_DEPTH = 3;
        /// <summary>
        /// Caps the encoded byte count of a string, not its character count, so multi-byte UTF-8
        /// text holds fewer than 256 characters.
        /// </summary>
        private const int MAX_STRING_LENGTH = 256;
        private const int MAX_ARRAY_LENGTH = 1000;
        private const byte MIN_VALID_TAG = 0;
        private const byte MAX_VALID_TAG = 255;
        /// <summary>
        /// Starting value of the rolling hash in CalculateChecksum.
        /// </summary>
        private const int CHECKSUM_SEED = 0x1234ABCD;

        private readonly MessageReader _reader;
        private readonly int _clientId;
        private int _currentDepth;
        /// <summary>
        /// Once set, it stays true for the life of this instance, because no method resets it;
        /// callers read it through IsCorrupted after a sequence of reads.
        /// </summary>
        private bool _isCorrupted;

        /// <summary>
        /// Shared by all instances and null until Initialize runs; while it is null, warnings and
        /// errors reach only ProtectionModule's log.
        /// </summary>
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource log)
        {
            Logger = log;
        }

        public SafeMessageReader(MessageReader reader, int clientId)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _clientId = clientId;
            _currentDepth = 0;
            _isCorrupted = false;
        }

        public bool IsCorrupted => _isCorrupted;

        public int CurrentDepth => _currentDepth;

        /// <summary>
        /// Reads one byte as a message tag. IsValidMessageTag accepts every value, so this fails
        /// only at the end of data or when the underlying read throws.
        /// </summary>
        public bool TryReadTag(out byte tag)
        {
            tag = 0;
            try
            {
                if (_reader.Position >= _reader.Length)
                {
                    LogViolation("TryReadTag", "Position >= Length");
                    _isCorrupted = true;
                    return false;
                }

                tag = _reader.ReadByte();
                if (!IsValidMessageTag(tag))
                {
                    LogViolation("TryReadTag", $"Invalid tag: {tag}");
                    _isCorrupted = true;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogException("TryReadTag", ex);
                _isCorrupted = true;
                return false;
            }
        }

        public bool TryReadByte(out byte value)
        {
            value = 0;
            try
            {
                if (_reader.Position >= _reader.Length)
                {
                    LogViolation("TryReadByte", "Position >= Length");
                    _isCorrupted = true;
                    return false;
                }

                value = _reader.ReadByte();
                return true;
            }
            catch (Exception ex)
            {
                LogException("TryReadByte", ex);
                _isCorrupted = true;
                return false;
            }
        }

        /// <summary>
        /// Reads a packed length prefix followed by that many bytes, then checks that the bytes are
        /// strict UTF-8 and that the decoded text has no control characters. On a control-character
        /// failure, value already holds the decoded text, so callers must go by the return value
        /// and not by value being null.
        /// </summary>
        public bool TryReadString(out string value)
        {
            value = null;
            try
            {
                if (_reader.Position >= _reader.Length)
                {
                    LogViolation("TryReadString", "Position >= Length");
                    _isCorrupted = true;
                    return false;
                }

                if (!TryReadPackedInt32(out int length))
                {
                    LogViolation("TryReadString", "Failed to read string length");
                    return false; // TryReadPackedInt32 already logs/cleans up
                }

                // A fifth varint byte can set the sign bit, so a negative length can reach this
                // check; it is rejected just like a length above 256.
                if (length < 0 || length > MAX_STRING_LENGTH)
                {
                    LogViolation("TryReadString", $"Invalid string length: {length}");
                    _isCorrupted = true;
                    return false;
                }

                if (length == 0)
                {
                    value = string.Empty;
                    return true;
                }

                // Checked before ReadBytes, so an oversized prefix fails here with a logged reason
                // instead of inside Hazel.
                if (_reader.Position + length > _reader.Length)
                {
                    LogViolation("TryReadString", "Not enough data for string");
                    _isCorrupted = true;
                    return false;
                }

                // Lets the strict decoder check the raw bytes before the lenient decode below,
                // which would otherwise quietly replace bad sequences.
                byte[] bytes = _reader.ReadBytes(length);
                if (!IsValidUtf8(bytes))
                {
                    LogViolation("TryReadString", "Invalid UTF-8 encoding");
                    _isCorrupted = true;
                    return false;
                }

                // Decode bytes -> string then validate characters
                value = Encoding.UTF8.GetString(bytes);
                // Disallow control chars except newline/carriage return/tab
                if (ContainsControlCharacters(value))
                {
                    LogViolation("TryReadString", "String contains control characters");
                    _isCorrupted = true;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogException("TryReadString", ex);
                _isCorrupted = true;
                return false;
            }
        }

        /// <summary>
        /// Decodes a little-endian base-128 varint: each byte adds its low seven bits at the next
        /// shift, and a set high bit means another byte follows. For example, 0xAC 0x02 gives 0x2C
        /// | (0x02 &lt;&lt; 7) = 44 + 256 = 300.
        /// </summary>
        public bool TryReadPackedInt32(out int value)
        {
            value = 0;
            try
            {
                int result = 0;
                int shift = 0;
                byte b;

                do
                {
                    if (_reader.Position >= _reader.Length)
                    {
                        LogViolation("TryReadPackedInt32", "Unexpected end of data");
                        _isCorrupted = true;
                        return false;
                    }

                    // Prevent overflow
                    if (shift >= 32)
                    {
                        LogViolation("TryReadPackedInt32", "Packed int too large");
                        _isCorrupted = true;
                        return false;
                    }

                    b = _reader.ReadByte();
                    result |= (b & 0x7F) << shift;
                    shift += 7;
                } while ((b & 0x80) != 0);

                value = result;
                return true;
            }
            catch (Exception ex)
            {
                LogException("TryReadPackedInt32", ex);
                _isCorrupted = true;
                return false;
            }
        }

        /// <summary>
        /// Opens the next length-prefixed sub-message as a new wrapper one level deeper than this
        /// one. The depth check comes first, so a too-deep request fails without touching the
        /// stream.
        /// </summary>
        public bool TryReadMessage(out SafeMessageReader nestedReader)
        {
            nestedReader = null;
            try
            {
                if (_currentDepth >= MAX_MESSAGE_DEPTH)
                {
                    LogViolation("TryReadMessage", $"Max nesting depth exceeded: {_currentDepth}");
                    _isCorrupted = true;
                    return false;
                }

                if (_reader.Position >= _reader.Length)
                {
                    LogViolation("TryReadMessage", "Position >= Length");
                    _isCorrupted = true;
                    return false;
                }

                // Read nested message length (Hazel: 2-byte length, then tag), then step back for ReadMessage
                if (!TryReadByte(out byte lengthLow) || !TryReadByte(out byte lengthHigh))
                {
                    LogViolation("TryReadMessage", "Failed to read nested message length");
                    return false;
                }
                // The length is little-endian 16-bit: low 0x10 and high 0x01 give 16 + 256 = 272.
                int msgLength = lengthLow | (lengthHigh << 8);
                // Rewinds the two bytes just read so that ReadMessage sees the full header from
                // its start.
                _reader.Position -= 2;

                // The header is two length bytes plus one tag byte, so a 272-byte payload needs at
                // least 275 bytes left from the rewound position.
                if (msgLength < 0 || msgLength + 3 > (_reader.Length - _reader.Position))
                {
                    LogViolation("TryReadMessage", $"Invalid nested message length: {msgLength}");
                    _isCorrupted = true;
                    return false;
                }

                // Read the nested Hazel MessageReader
                MessageReader raw = _reader.ReadMessage();
                if (raw == null)
                {
                    LogViolation("TryReadMessage", "Failed to read nested message");
                    _isCorrupted = true;
                    return false;
                }

                nestedReader = new SafeMessageReader(raw, _clientId);
                // Set after construction because the constructor always starts at depth 0.
                nestedReader._currentDepth = _currentDepth + 1;
                return true;
            }
            catch (Exception ex)
            {
                LogException("TryReadMessage", ex);
                _isCorrupted = true;
                return false;
            }
        }

        public bool TryReadBytesAndSize(out byte[] bytes, out int length)
        {
            bytes = null;
            length = 0;
            try
            {
                if (!TryReadPackedInt32(out length))
                {
                    LogViolation("TryReadBytesAndSize", "Failed to read array length");
                    return false; // TryReadPackedInt32 logs and sets corrupt if needed
                }

                if (length < 0 || length > MAX_ARRAY_LENGTH)
                {
                    LogViolation("TryReadBytesAndSize", $"Invalid array length: {length}");
                    _isCorrupted = true;
                    return false;
                }

                if (length == 0)
                {
                    bytes = Array.Empty<byte>();
                    return true;
                }

                if (_reader.Position + length > _reader.Length)
                {
                    LogViolation("TryReadBytesAndSize", "Not enough data for array");
                    _isCorrupted = true;
                    return false;
                }

                bytes = _reader.ReadBytes(length);
                return true;
            }
            catch (Exception ex)
            {
                LogException("TryReadBytesAndSize", ex);
                _isCorrupted = true;
                return false;
            }
        }

        /// <summary>
        /// Rolling hash: for each byte it multiplies the running value by 33 (shift by 5 plus
        /// itself) and XORs the byte in, starting from the seed. Int arithmetic wraps on overflow
        /// in the default unchecked context. Null or empty input returns 0 rather than the seed.
        /// </summary>
        public int CalculateChecksum(byte[] data)
        {
            if (data == null || data.Length == 0)
                return 0;

            try
            {
                int hash = CHECKSUM_SEED;
                foreach (byte b in data)
                {
                    hash = ((hash << 5) + hash) ^ b;
                }
                return hash;
            }
            catch (Exception ex)
            {
                LogException("CalculateChecksum", ex);
                return 0;
            }
        }

        /// <summary>
        /// Only a mismatch marks the reader corrupted; an exception from the calculation just
        /// returns false and leaves the flag as it was.
        /// </summary>
        public bool ValidateChecksum(byte[] data, int expectedChecksum)
        {
            try
            {
                int actual = CalculateChecksum(data);
                bool valid = actual == expectedChecksum;
                if (!valid)
                {
                    LogViolation("ValidateChecksum", $"Checksum mismatch. Expected: {expectedChecksum}, Actual: {actual}");
                    _isCorrupted = true;
                }
                return valid;
            }
            catch (Exception ex)
            {
                LogException("ValidateChecksum", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true for every tag, so it never fails a read; tags above 50 are only recorded
        /// through ProtectionModule along with the client id.
        /// </summary>
        private bool IsValidMessageTag(byte tag)
        {
            if (tag > 50)
            {
                ProtectionModule.WriteLogAsync($"{ProtectionModule.Timestamp()} Suspicious tag {tag} from client {_clientId}");
                // allowing unknown tags to avoid false positives
            }
            return true;
        }

        private bool IsValidUtf8(byte[] bytes)
        {
            try
            {
                // The second constructor argument makes the decoder throw on invalid byte
                // sequences, and the catch below turns that into false.
                new UTF8Encoding(false, true).GetString(bytes);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Newline, carriage return and tab are the only control characters allowed; the chat patch
        /// applies the same rule.
        /// </summary>
        private bool ContainsControlCharacters(string str)
        {
            if (string.IsNullOrEmpty(str)) return false;
            foreach (char c in str)
            {
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logging failures are swallowed, so a broken log target cannot turn a rejected read into
        /// an exception for the caller.
        /// </summary>
        private void LogViolation(string method, string reason)
        {
            try
            {
                var msg = $"{ProtectionModule.Timestamp()} [SafeMessageReader] Client {_clientId} - {method}: {reason}";
                Logger?.LogWarning(msg);
                ProtectionModule.WriteLogAsync(msg);
            }
            catch
            {
                // Suppress logging errors
            }
        }

        /// <summary>
        /// Records only the exception message with the method name and client id, not the stack
        /// trace.
        /// </summary>
        private void LogException(string method, Exception ex)
        {
            try
            {
                var msg = $"{ProtectionModule.Timestamp()} [SafeMessageReader] Client {_clientId} - {method} Exception: {ex.Message}";
                Logger?.LogError(msg);
                ProtectionModule.WriteLogAsync(msg);
            }
            catch
            {
                // Suppress logging errors
            }
        }
    }
}
