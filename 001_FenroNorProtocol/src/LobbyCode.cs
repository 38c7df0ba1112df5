using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FenroNor.Protocol
{
    /// <summary>
    /// A lobby number in a form that can be read out and typed back: a
    /// prefix, the lobby id and a check byte, written in a base32 set that
    /// avoids letters easily taken for one another.
    /// </summary>
    public sealed class LobbyCode
    {
        /// <summary>
        /// What makes this distinguishable from a bare number a participant
        /// already has, and from anything else typed where a code might go.
        /// </summary>
        private const string Prefix = "WKR";

        /// <summary>
        /// The Crockford set: no I, L, O or U, so a code read off a screen
        /// cannot go wrong by shape, and the letters that look like digits
        /// (O, I and L) are read as 0 and 1.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>A four-byte lobby id and one check byte.</summary>
        private const int PayloadLength = 5;

        /// <summary>The lobby's id. Zero is never a valid code.</summary>
        public uint LobbyId;

        public static string Encode(uint lobbyId)
        {
            var writer = new PacketWriter(PayloadLength);
            writer.WriteUInt32(lobbyId);
            byte[] payload = writer.ToArray();
            var body = new byte[payload.Length + 1];  // + 1: the check
            Buffer.BlockCopy(payload, 0, body, 0, payload.Length);
            body[payload.Length] = Check(payload, payload.Length);
            string text = ToBase32(body);
            return Prefix + "-" + text.Substring(0, 4) + "-" + text.Substring(4);
        }

        /// <summary>
        /// Lenient on the reading side only, which is where people mistype.
        /// Case and the optional hyphens come off here; <see cref="Encode"/>
        /// is invariant, so one code has exactly one form.
        /// </summary>
        public static bool TryDecode(string text, out LobbyCode code)
        {
            code = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string upper = text.Trim().ToUpperInvariant()
                .Replace("-", "").Replace(" ", "");
            if (upper.StartsWith(Prefix, StringComparison.Ordinal)) upper = upper.Substring(Prefix.Length);
            // O and 0 are the same symbol in this set; read off a shaky
            // screen the two are the commonest confusion, and a character
            // cannot be argued with afterwards.
            upper = upper.Replace('O', '0').Replace('I', '1').Replace('L', '1');

            const int encodedLength = PayloadLength * 8 / 5;

            byte[] body;
            if (upper.Length != encodedLength || !FromBase32(upper, out body)
                || body.Length != PayloadLength)
                return false;
            if (body[PayloadLength - 1] != Check(body, PayloadLength - 1)) return false;

            var reader = new PacketReader(body, 0, PayloadLength - 1);
            uint lobbyId = reader.ReadUInt32();
            if (lobbyId == 0) return false;
            code = new LobbyCode { LobbyId = lobbyId };
            return true;
        }

        /// <summary>
        /// A host[:port], with bracketed IPv6 and the port optional.
        /// The default port is used when none is given.
        /// </summary>
        public static bool TryParseAddress(string text, out string host, out int port)
        {
            host = null;
            port = 47600;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();

            if (s.StartsWith("[", StringComparison.Ordinal))
            {
                int close = s.IndexOf(']');
                if (close < 0) return false;
                host = s.Substring(1, close - 1);
                string rest = s.Substring(close + 1);
                return rest.Length == 0
                    || (rest[0] == ':' && TryPort(rest.Substring(1), out port));
            }

            int colon = s.LastIndexOf(':');
            // More than one colon and no brackets is a bare IPv6 address,
            // which has no port in it unambiguously; treat it whole.
            if (colon >= 0 && s.IndexOf(':') == colon)
            {
                host = s.Substring(0, colon);
                return host.Length > 0 && TryPort(s.Substring(colon + 1), out port);
            }
            host = s;
            return true;
        }

        private static bool TryPort(string text, out int port)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
                && port > 0 && port < 65536;
        }

        /// <summary>
        /// Rejects a typed-over character pair, which a plain base32 round
        /// trip would otherwise accept as a different lobby.
        /// </summary>
        private static byte Check(byte[] data, int length)
        {
            uint hash = Fnv1a.Offset;  // FNV-1a, one byte out
            for (int i = 0; i < length; i++) { hash ^= data[i]; hash *= 16777619; }
            return (byte)(hash ^ (hash >> 8) ^ (hash >> 16) ^ (hash >> 24));
        }

        private static string ToBase32(byte[] data)
        {
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        private static bool FromBase32(string text, out byte[] data)
        {
            data = null;
            var result = new List<byte>(text.Length * 5 / 8);
            int buffer = 0, bits = 0;
            foreach (char c in text)
            {
                int value = Alphabet.IndexOf(c);
                if (value < 0) return false;
                buffer = ((buffer << 5) | value) & 0xFFFF;
                bits += 5;
                if (bits >= 8) { result.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
            }
            data = result.ToArray();
            return true;
        }
    }
}
