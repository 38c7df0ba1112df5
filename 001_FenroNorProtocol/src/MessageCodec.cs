/*
 * Converts typed messages to and from byte payloads and moves those payloads over a stream as
 * length-prefixed frames. On the sending side, Encode writes a type byte followed by the message's
 * own fields, and Pack or WriteFrame then puts a two-byte length in front. On the receiving side,
 * ReadFrame strips that length and returns the payload, and Decode routes it by its first byte to
 * the matching Read. Both halves enforce the same 2048-byte ceiling, so every payload Encode
 * accepts also fits in one frame. The type byte means an encoded payload is never empty, which
 * satisfies Pack's minimum of one byte.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FenroNor.Protocol
{
    /// <summary>
    /// Turns messages into bytes and back. One message per framed datagram.
    /// </summary>
    public static class MessageCodec
    {
        /// <summary>
        /// The type byte goes first because Decode looks only at payload[0] to pick which Read to
        /// call.
        /// </summary>
        public static byte[] Encode(Message message)
        {
            var writer = new PacketWriter(64);
            writer.WriteByte((byte)message.Type);
            message.Write(writer);
            // The length counted here includes the type byte. It matches the limit that Pack and
            // ReadFrame enforce, so an oversized message fails at this point, before it reaches
            // the framing.
            if (writer.Length > 2048) throw new ProtocolException("Message too large");
            return writer.ToArray();
        }

        /// <summary>
        /// Throws ProtocolException for a null or empty payload, an unknown type byte, or a body
        /// that is not consumed exactly.
        /// </summary>
        public static Message Decode(byte[] payload)
        {
            if (payload == null || payload.Length < 1) throw new ProtocolException("Empty payload");
            // The reader starts after the type byte. For example, a 5-byte payload gives the
            // chosen Read bytes 1 to 4 only.
            var reader = new PacketReader(payload, 1, payload.Length - 1);
            Message message;
            // A byte with no case here falls through to default, and the exception reports its raw
            // numeric value.
            switch ((MessageType)payload[0])
            {
                case MessageType.ClientHello: message = ClientHello.Read(reader); break;
                case MessageType.ServerWelcome: message = ServerWelcome.Read(reader); break;
                case MessageType.Error: message = ErrorMessage.Read(reader); break;
                case MessageType.Ping: message = Ping.Read(reader); break;
                case MessageType.Pong: message = Pong.Read(reader); break;
                case MessageType.QueueJoin: message = QueueJoin.Read(reader); break;
                case MessageType.QueueLeave: message = QueueLeave.Read(reader); break;
                case MessageType.QueueStatus: message = QueueStatus.Read(reader); break;
                case MessageType.MatchFound: message = MatchFound.Read(reader); break;
                case MessageType.LobbyCreate: message = LobbyCreate.Read(reader); break;
                case MessageType.LobbyCreated: message = LobbyCreated.Read(reader); break;
                case MessageType.LobbyJoin: message = LobbyJoin.Read(reader); break;
                case MessageType.LobbyCancel: message = LobbyCancel.Read(reader); break;
                case MessageType.LobbyClosed: message = LobbyClosed.Read(reader); break;
                case MessageType.MatchReady: message = MatchReady.Read(reader); break;
                case MessageType.MatchStart: message = MatchStart.Read(reader); break;
                case MessageType.StartCountdown: message = StartCountdown.Read(reader); break;
                case MessageType.PlayerState: message = PlayerState.Read(reader); break;
                case MessageType.OpponentState: message = OpponentState.Read(reader); break;
                case MessageType.SplitReached: message = SplitReached.Read(reader); break;
                case MessageType.OpponentSplit: message = OpponentSplit.Read(reader); break;
                case MessageType.AttemptStarted: message = AttemptStarted.Read(reader); break;
                case MessageType.OpponentAttempt: message = OpponentAttempt.Read(reader); break;
                case MessageType.PlayerFinished: message = PlayerFinished.Read(reader); break;
                case MessageType.OpponentFinished: message = OpponentFinished.Read(reader); break;
                case MessageType.PlayerForfeit: message = PlayerForfeit.Read(reader); break;
                case MessageType.MatchResult: message = MatchResult.Read(reader); break;
                case MessageType.GameStatus: message = GameStatus.Read(reader); break;
                case MessageType.MatchPaused: message = MatchPaused.Read(reader); break;
                case MessageType.MatchResumed: message = MatchResumed.Read(reader); break;
                case MessageType.ModHello: message = ModHello.Read(reader); break;
                case MessageType.ClientStatus: message = ClientStatus.Read(reader); break;
                case MessageType.RacePaused: message = RacePaused.Read(reader); break;
                case MessageType.RaceResumed: message = RaceResumed.Read(reader); break;
                case MessageType.PracticeMark: message = PracticeMark.Read(reader); break;
                case MessageType.PracticeRestart: message = PracticeRestart.Read(reader); break;
                    case MessageType.PlayerDied: message = PlayerDied.Read(reader); break;
                    case MessageType.BanReady: message = BanReady.Read(reader); break;
                    case MessageType.BanPick: message = BanPick.Read(reader); break;
                    case MessageType.BanState: message = BanState.Read(reader); break;
                    case MessageType.SteamLinkStart: message = SteamLinkStart.Read(reader); break;
                    case MessageType.SteamLinkUrl: message = SteamLinkUrl.Read(reader); break;
                    case MessageType.SteamLinkResult: message = SteamLinkResult.Read(reader); break;
                    case MessageType.LobbyState: message = LobbyState.Read(reader); break;
                case MessageType.LobbyStart: message = LobbyStart.Read(reader); break;
                case MessageType.PlayerReady: message = PlayerReady.Read(reader); break;
                case MessageType.MatchRoster: message = MatchRoster.Read(reader); break;
                    case MessageType.ModSettings: message = ModSettings.Read(reader); break;
                    case MessageType.ModKeys: message = ModKeys.Read(reader); break;
                    case MessageType.LoadedMods: message = LoadedMods.Read(reader); break;
                    case MessageType.ServerStatus: message = ServerStatus.Read(reader); break;
                    case MessageType.SoloStart: message = SoloStart.Read(reader); break;
                    case MessageType.BoardRequest: message = BoardRequest.Read(reader); break;
                    case MessageType.BoardPage: message = BoardPage.Read(reader); break;
                    case MessageType.ReplayRequest: message = ReplayRequest.Read(reader); break;
                    case MessageType.ReplayChunk: message = ReplayChunk.Read(reader); break;
                    case MessageType.BoardNote: message = BoardNote.Read(reader); break;
                    case MessageType.ModVerdict: message = ModVerdict.Read(reader); break;
                    case MessageType.ModsRequest: message = ModsRequest.Read(reader); break;
                    case MessageType.ModsPage: message = ModsPage.Read(reader); break;
                    case MessageType.ModMark: message = ModMark.Read(reader); break;
                    case MessageType.ChatSend: message = ChatSend.Read(reader); break;
                    case MessageType.ChatMessage: message = ChatMessage.Read(reader); break;
                    case MessageType.VoiceHello: message = VoiceHello.Read(reader); break;
                    case MessageType.VoiceState: message = VoiceState.Read(reader); break;
                    case MessageType.VoicePeers: message = VoicePeers.Read(reader); break;
                    case MessageType.VoiceActivity: message = VoiceActivity.Read(reader); break;
                    default: throw new ProtocolException("Unknown message type " + payload[0]);
                }
            // Each Read stops after its own last field, so any bytes still left mean the body was
            // longer than the parser expected. Such a message is rejected rather than half-read.
            if (reader.Remaining != 0) throw new ProtocolException("Trailing bytes in message " + message.Type);
            return message;
        }
    }

    /// <summary>
    /// Every frame is a little-endian 16-bit length followed by that many payload bytes, with the
    /// length between 1 and 2048.
    /// </summary>
    public static class FrameIO
    {
        /// <summary>Reads one frame. Returns null at a clean end of stream.</summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var header = new byte[2];
            // Returning null here means the stream ended before any header byte arrived, which is
            // a clean close between frames. If the stream ends after one header byte, ReadExactly
            // throws instead.
            if (!ReadExactly(stream, header, 2)) return null;
            // The low byte comes first. For example, header bytes 0x10 and 0x02 give 16 + 2 × 256
            // = 528.
            int length = header[0] | (header[1] << 8);
            // Two bytes can encode up to 65535, so the length is checked before the buffer is
            // allocated. A bad header therefore cannot cause a large allocation, and a zero-length
            // frame is refused.
            if (length < 1 || length > 2048) throw new ProtocolException("Invalid frame length " + length);
            var payload = new byte[length];
            // Once a header has been read, the stream ending before the payload is always an
            // error, even if no payload byte had arrived yet.
            if (!ReadExactly(stream, payload, length)) throw new EndOfStreamException();
            return payload;
        }

        /// <summary>
        /// Follows the same steps as ReadFrame, passing the token to every read.
        /// ConfigureAwait(false) means the continuations do not return to the caller's context.
        /// </summary>
        public static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
        {
            var header = new byte[2];
            if (!await ReadExactlyAsync(stream, header, 2, cancellationToken).ConfigureAwait(false)) return null;
            int length = header[0] | (header[1] << 8);
            if (length < 1 || length > 2048) throw new ProtocolException("Invalid frame length " + length);
            var payload = new byte[length];
            if (!await ReadExactlyAsync(stream, payload, length, cancellationToken).ConfigureAwait(false)) throw new EndOfStreamException();
            return payload;
        }

        /// <summary>
        /// Writes the length in the same low-then-high order that ReadFrame reads. For example, a
        /// 300-byte payload (0x012C) becomes frame[0] = 0x2C and frame[1] = 0x01.
        /// </summary>
        public static byte[] Pack(byte[] payload)
        {
            if (payload.Length < 1 || payload.Length > 2048) throw new ProtocolException("Invalid payload length");
            var frame = new byte[payload.Length + 2];
            frame[0] = (byte)payload.Length;
            frame[1] = (byte)(payload.Length >> 8);
            Buffer.BlockCopy(payload, 0, frame, 2, payload.Length);
            return frame;
        }

        public static void WriteFrame(Stream stream, byte[] payload)
        {
            // The header and payload are built into one array and written in a single call, so the
            // two are never written separately.
            byte[] frame = Pack(payload);
            stream.Write(frame, 0, frame.Length);
            // Flushing pushes the frame out now instead of leaving it in a stream buffer while the
            // peer waits for it.
            stream.Flush();
        }

        public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken cancellationToken)
        {
            // Builds the same single frame as WriteFrame, then writes and flushes it
            // asynchronously with the caller's cancellation token.
            byte[] frame = Pack(payload);
            await stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so this loops until count bytes are
        /// in place. A return of false means the stream ended before the first byte. An end after
        /// some bytes have arrived throws, which is how callers tell a closed stream from a cut
        /// one.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    if (total == 0) return false;
                    throw new EndOfStreamException();
                }
                total += read;
            }
            return true;
        }

        /// <summary>
        /// The asynchronous twin of ReadExactly, with the same rule: false at end before any byte,
        /// and an exception after a partial read.
        /// </summary>
        private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            int total = 0;
            while (total < count)
            {
                int read = await stream.ReadAsync(buffer, total, count - total, cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                {
                    if (total == 0) return false;
                    throw new EndOfStreamException();
                }
                total += read;
            }
            return true;
        }
    }
}
