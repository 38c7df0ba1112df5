/*
 * Binary wire primitives shared by every message. PacketWriter appends little-endian fields into a
 * growing buffer, and PacketReader reads the same fields back from a byte slice, throwing
 * ProtocolException on truncation or oversize. ProtocolChecks validates enum bytes and list counts
 * during reads. Each message's Write and Read call matching methods in the same order; fields
 * carry no tags, so any mismatch shifts every later field. ModMark, a mod id plus an approval
 * flag, is encoded with the same primitives.
 */
using System;
using System.Text;

namespace FenroNor.Protocol
{
    public sealed class ModMark : Message
    {
        public string Id = "";
        public bool Approved;

        public override MessageType Type { get { return MessageType.ModMark; } }

        public override void Write(PacketWriter w)
        {
            // A null Id is written as empty. ModEntry.MaxIdLength bounds both the write truncation
            // and the read check.
            w.WriteString(Id ?? "", ModEntry.MaxIdLength);
            w.WriteBool(Approved);
        }

        public static ModMark Read(PacketReader r)
        {
            return new ModMark { Id = r.ReadString(ModEntry.MaxIdLength), Approved = r.ReadBool() };
        }
    }

    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message)
        {
        }
    }

    /// <summary>Little-endian packet builder that grows as it is written.</summary>
    public sealed class PacketWriter
    {
        /// <summary>
        /// Only the first _length bytes are meaningful; the rest is spare capacity.
        /// </summary>
        private byte[] _data;
        private int _length;

        public PacketWriter(int capacity = 128)
        {
            _data = new byte[capacity];
        }

        public int Length { get { return _length; } }

        /// <summary>
        /// Returns the internal buffer, not a copy. Bytes past Length are leftovers, and a later
        /// write that grows the buffer replaces this array.
        /// </summary>
        public byte[] Data { get { return _data; } }

        public void Reset()
        {
            // Keeps the buffer and its capacity for reuse; old bytes stay until overwritten.
            _length = 0;
        }

        public byte[] ToArray()
        {
            byte[] result = new byte[_length];
            Buffer.BlockCopy(_data, 0, result, 0, _length);
            return result;
        }

        private void Ensure(int extra)
        {
            int needed = _length + extra;
            if (needed <= _data.Length)
            {
                return;
            }

            // Doubles until the request fits, and Max(1, ...) lets a zero-capacity writer grow.
            // Example: capacity 128, length 120 and extra 20 need 140, so the buffer becomes 256.
            int size = Math.Max(1, _data.Length) * 2;
            while (size < needed)
            {
                size *= 2;
            }

            Array.Resize(ref _data, size);
        }

        public void WriteByte(byte value)
        {
            Ensure(1);
            _data[_length++] = value;
        }

        public void WriteBool(bool value)
        {
            WriteByte((byte)(value ? 1 : 0));
        }

        public void WriteUInt16(ushort value)
        {
            Ensure(2);
            // Low byte first; every multi-byte write here is little-endian, matching PacketReader.
            _data[_length++] = (byte)value;
            _data[_length++] = (byte)(value >> 8);
        }

        public void WriteUInt32(uint value)
        {
            Ensure(4);
            for (int i = 0; i < 4; i++)
            {
                _data[_length++] = (byte)(value >> (8 * i));
            }
        }

        public void WriteInt32(int value)
        {
            WriteUInt32((uint)value);
        }

        public void WriteInt64(long value)
        {
            Ensure(8);
            ulong bits = (ulong)value;
            for (int i = 0; i < 8; i++)
            {
                _data[_length++] = (byte)(bits >> (8 * i));
            }
        }

        public void WriteFloat(float value)
        {
            // The float is sent as its 32 bits through FloatBits, and ReadFloat reverses the same
            // path.
            FloatBits bits = default(FloatBits);
            bits.Float = value;
            WriteUInt32(bits.Bits);
        }

        public void WriteGuid(Guid value)
        {
            // Uses Guid.ToByteArray's byte order, which the reader's Guid(byte[]) constructor
            // expects.
            byte[] bytes = value.ToByteArray();
            Ensure(16);
            Buffer.BlockCopy(bytes, 0, _data, _length, 16);
            _length += 16;
        }

        public void WriteFixedBytes(byte[] value, int count)
        {
            // Rejects null or a mismatched length, so a fixed field never shifts later fields.
            if (value == null || value.Length != count)
            {
                throw new ProtocolException("Fixed byte field has wrong length");
            }

            Ensure(count);
            Buffer.BlockCopy(value, 0, _data, _length, count);
            _length += count;
        }

        public void WriteString(string value, int maxChars)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            // Truncates by UTF-16 chars, not bytes; the reader's limit is in chars too.
            if (value.Length > maxChars)
            {
                value = value.Substring(0, maxChars);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // A two-byte length prefix counts bytes and is followed by the UTF-8 bytes, with no
            // terminator.
            WriteUInt16((ushort)bytes.Length);
            Ensure(bytes.Length);
            Buffer.BlockCopy(bytes, 0, _data, _length, bytes.Length);
            _length += bytes.Length;
        }
    }

    /// <summary>Bounds-checked reader over a slice of a packet.</summary>
    public sealed class PacketReader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _position;

        public PacketReader(byte[] data, int offset, int count)
        {
            // Validates the slice once, so every later read only has to check against _end.
            if (data == null || offset < 0 || count < 0 || offset + count > data.Length)
            {
                throw new ProtocolException("Invalid packet bounds");
            }

            _data = data;
            _position = offset;
            _end = offset + count;
        }

        public int Remaining { get { return _end - _position; } }

        private void Need(int count)
        {
            // Also rejects negative counts, such as a negative length passed to ReadFixedBytes.
            if (count < 0 || _end - _position < count)
            {
                throw new ProtocolException("Packet truncated");
            }
        }

        public byte ReadByte()
        {
            Need(1);
            return _data[_position++];
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public ushort ReadUInt16()
        {
            Need(2);
            ushort value = (ushort)(_data[_position] | (_data[_position + 1] << 8));
            _position += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            Need(4);
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                value |= (uint)_data[_position + i] << (8 * i);
            }

            _position += 4;
            return value;
        }

        public int ReadInt32()
        {
            return (int)ReadUInt32();
        }

        public long ReadInt64()
        {
            Need(8);
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value |= (ulong)_data[_position + i] << (8 * i);
            }

            _position += 8;
            return (long)value;
        }

        public float ReadFloat()
        {
            FloatBits bits = default(FloatBits);
            bits.Bits = ReadUInt32();
            return bits.Float;
        }

        public float ReadFiniteFloat()
        {
            float value = ReadFloat();
            // Rejects NaN and infinities for callers that need usable numbers; ReadFloat passes
            // them through.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ProtocolException("Non-finite float");
            }

            return value;
        }

        public Guid ReadGuid()
        {
            Need(16);
            byte[] bytes = new byte[16];
            Buffer.BlockCopy(_data, _position, bytes, 0, 16);
            _position += 16;
            return new Guid(bytes);
        }

        public byte[] ReadFixedBytes(int count)
        {
            Need(count);
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }

        public string ReadString(int maxChars)
        {
            int length = ReadUInt16();
            // UTF-8 needs at most three bytes per UTF-16 char, so a length above maxChars * 3
            // cannot decode to an allowed string and is refused before Need. Example: maxChars 24
            // permits up to 72 bytes.
            if (length > maxChars * 3)
            {
                throw new ProtocolException("String too long");
            }

            Need(length);
            string text = Encoding.UTF8.GetString(_data, _position, length);
            _position += length;
            // The char check still runs after decoding, since 72 bytes of ASCII decode to 72
            // chars.
            if (text.Length > maxChars)
            {
                throw new ProtocolException("String too long");
            }

            return text;
        }
    }

    internal static class ProtocolChecks
    {
        /// <summary>
        /// Accepts 0-2; LobbyMode below is narrower.
        /// </summary>
        public static MatchMode Mode(byte value)
        {
            if (value > 2)
            {
                throw new ProtocolException("Unknown match mode");
            }

            return (MatchMode)value;
        }

        public static MatchMode LobbyMode(byte value)
        {
            if (value != 0 && value != 1)
            {
                throw new ProtocolException("Unknown lobby mode");
            }

            return (MatchMode)value;
        }

        public static RacerStatus Status(byte value)
        {
            if (value > 6)
            {
                throw new ProtocolException("Unknown player status");
            }

            return (RacerStatus)value;
        }

        /// <summary>
        /// Reads a one-byte count, so 255 is the most any list can claim; max tightens that, for
        /// example to 15 for lobby members.
        /// </summary>
        public static int Count(PacketReader r, int max)
        {
            int count = r.ReadByte();
            if (count > max)
            {
                throw new ProtocolException("Too many entries");
            }

            return count;
        }
    }
}
