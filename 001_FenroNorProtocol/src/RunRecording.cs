/*
 * Holds one recorded attempt: header fields describing the run plus a list of opponent messages,
 * each tagged with a millisecond offset. ToBytes lays out a magic, a version digit and the header,
 * then each event as offset, length and MessageCodec payload. FromBytes reverses this and rejects
 * other message types or trailing bytes. ToPacked and FromPacked wrap that byte form in DEFLATE
 * with a size cap on decompression. Ranking between two recordings uses the OpponentSplit events
 * of the highest attempt number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FenroNor.Protocol
{
    /// <summary>
    /// Solo attempts, written by the play mod and re-driven by the spectate ghost.
    ///
    /// One codec on purpose: the recorder and the playback agree by construction, and the only
    /// contract with anyone else is the file. Events keep their message shapes, so the wire keeps one
    /// catalogue whether the events came from a racer or from a file.
    /// </summary>
    public sealed class RunRecording : ISoloBest
    {
        /// <summary>
        /// Five ASCII bytes at the start of every file; FromBytes checks each one.
        /// </summary>
        private const string Magic = "WKRUN";
        /// <summary>
        /// v4: the run carries the roster wire's match setup — rules and bans. Before that every run
        /// was Ranked with no bans, which is what v3 says.
        /// </summary>
        private const byte FormatVersion = 4;
        /// <summary>
        /// Versions 1-2 pass the range check in FromBytes but are then refused against this value.
        /// </summary>
        private const byte OldestReadable = 3;

        /// <summary>A hard limit on what a file may ask a client to hold.</summary>
        public const int MaxBans = 8;

        /// <summary>
        /// Upper bound on the event count read from a file, checked before the read loop starts.
        /// </summary>
        public const int MaxEvents = 200000;

        public int Seed;
        public int EndMs;
        public bool Finished;
        public DateTime RecordedUtc;
        public bool FromRace;

        /// <summary>The rules the attempt was loaded under.</summary>
        public MatchRules Rules = MatchRules.Ranked;

        public List<string> Bans = new List<string>();

        /// <summary>Whoever recorded it; free text, for show.</summary>
        public string Player = "";

        public string Version = "";

        public RunKind Kind;

        /// <summary>
        /// Returns the Events list itself, so changes made through either are shared.
        /// </summary>
        public IList<KeyValuePair<int, Message>> Replay
        {
            get { return Events; }
        }

        bool ISoloBest.Finished
        {
            get { return Finished; }
        }

        int ISoloBest.EndMs
        {
            get { return EndMs; }
        }

        public List<KeyValuePair<int, Message>> Events = new List<KeyValuePair<int, Message>>();

        public int Levels
        {
            // Counts distinct split indexes in the latest attempt, so a repeated split for one
            // level counts once.
            get { return LastAttemptSplits().Count(); }
        }

        public int LastSplitMs
        {
            // Latest split time of that attempt; with no splits it falls back to EndMs.
            get { return LastAttemptSplits().Select(s => s.RaceTimeMs).DefaultIfEmpty(EndMs).Max(); }
        }

        private IEnumerable<OpponentSplit> LastAttemptSplits()
        {
            List<OpponentSplit> splits = Events.Select(e => e.Value).OfType<OpponentSplit>().ToList();
            if (splits.Count == 0)
            {
                return splits;
            }

            // Only the highest Attempt number counts, and GroupBy keeps the first split per Index
            // in event order.
            int attempt = splits.Max(s => s.Attempt);
            return splits.Where(s => s.Attempt == attempt).GroupBy(s => s.Index).Select(g => g.First());
        }

        /// <summary>True when this attempt outranks someone else's: a finish beats every stop.</summary>
        public bool IsBetterThan(RunRecording other)
        {
            if (other == null)
            {
                return true;
            }

            if (Finished != other.Finished)
            {
                return Finished;
            }

            // If both finished, the lower EndMs wins. If both stopped, more levels wins, then the
            // earlier last split. Example: two stops at 5 levels with last splits 300000 and
            // 280000; the 280000 run is better. Full ties return false both ways.
            return Finished ? EndMs < other.EndMs : Levels != other.Levels ? Levels > other.Levels : LastSplitMs < other.LastSplitMs;
        }

        public string Describe()
        {
            // Unfinished runs show the level count, using the singular "level" only for exactly 1.
            return Finished ? RaceFormat.Time(EndMs) : "out after " + Levels + (Levels == 1 ? " level" : " levels");
        }

        public byte[] ToBytes()
        {
            // Starts at 64 KiB, and the writer doubles as needed.
            PacketWriter w = new PacketWriter(1 << 16);
            foreach (char c in Magic)
            {
                w.WriteByte((byte)c);
            }

            // The version is stored as an ASCII digit, '0' + 4, which FromBytes undoes by
            // subtracting '0'.
            w.WriteByte((byte)('0' + FormatVersion));
            w.WriteInt32(Seed);
            w.WriteInt32(EndMs);
            w.WriteInt64(new DateTimeOffset(RecordedUtc).ToUnixTimeMilliseconds());
            w.WriteBool(FromRace);
            w.WriteBool(Finished);
            // Rules are stored as an Int32 holding the flag byte, and FromBytes masks it with
            // MatchRules.All.
            w.WriteInt32((byte)Rules);
            // Bans beyond MaxBans are dropped silently on write. FromBytes throws on a count above
            // MaxBans, so this cap keeps a written file readable.
            int bans = Math.Min(Bans != null ? Bans.Count : 0, MaxBans);
            w.WriteByte((byte)bans);
            for (int i = 0; i < bans; i++)
            {
                w.WriteString(Bans[i] ?? "", 48);
            }

            w.WriteString(Player ?? "", 24);
            w.WriteString(Version ?? "", 32);
            w.WriteByte((byte)Kind);
            w.WriteInt32(Events.Count);
            foreach (KeyValuePair<int, Message> e in Events)
            {
                byte[] payload = MessageCodec.Encode(e.Value);
                w.WriteInt32(e.Key);
                // The payload length is a UInt16, and WriteFixedBytes copies exactly that many
                // bytes after it.
                w.WriteUInt16((ushort)payload.Length);
                w.WriteFixedBytes(payload, payload.Length);
            }

            return w.ToArray();
        }

        /// <summary>DEFLATE over <see cref="ToBytes"/>, for the wire; the file stores the raw bytes.</summary>
        public byte[] ToPacked()
        {
            byte[] raw = ToBytes();
            using (MemoryStream output = new MemoryStream())
            {
                // With leaveOpen true, output stays usable after the DeflateStream is disposed,
                // and disposal flushes the final block before ToArray.
                using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflate.Write(raw, 0, raw.Length);
                }

                return output.ToArray();
            }
        }

        public static RunRecording FromPacked(byte[] packed, int maxBytes = 16 * 1024 * 1024)
        {
            try
            {
                using (MemoryStream input = new MemoryStream(packed))
                using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[16384];
                    int read;
                    while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked per chunk before writing, so decompression stops as soon as the
                        // total would pass maxBytes (16 MiB by default) instead of inflating
                        // everything first.
                        if (output.Length + read > maxBytes)
                        {
                            throw new ProtocolException("Replay too large");
                        }

                        output.Write(buffer, 0, read);
                    }

                    return FromBytes(output.ToArray());
                }
            }
            catch (InvalidDataException invalid)
            {
                // Corrupt DEFLATE data comes out as a ProtocolException. ProtocolExceptions thrown
                // inside the try pass through unchanged.
                throw new ProtocolException("Damaged replay: " + invalid.Message);
            }
        }

        public static RunRecording FromBytes(byte[] data)
        {
            PacketReader r = new PacketReader(data, 0, data.Length);
            foreach (char c in Magic)
            {
                if (r.ReadByte() != (byte)c)
                {
                    throw new ProtocolException("Not a WKSR run file");
                }
            }

            // A non-digit byte yields a value outside 1..FormatVersion and fails the range check.
            int version = r.ReadByte() - '0';
            if (version < 1 || version > FormatVersion)
            {
                throw new ProtocolException("Unknown run file version");
            }

            if (version < OldestReadable)
            {
                throw new ProtocolException("Run file from before 0.9.1 (timed on another clock)");
            }

            RunRecording result = new RunRecording
            {
                Seed = r.ReadInt32(),
                EndMs = r.ReadInt32(),
                RecordedUtc = DateTimeOffset.FromUnixTimeMilliseconds(r.ReadInt64()).UtcDateTime,
                FromRace = r.ReadBool()
            };
            result.Finished = version == 1 || r.ReadBool();
            // Version 3 files skip this block: Rules stays Ranked, Bans stays empty, Player and
            // Version stay empty, and Kind keeps its default.
            if (version >= 4)
            {
                result.Rules = (MatchRules)r.ReadInt32() & MatchRules.All;
                int bans = r.ReadByte();
                if (bans > MaxBans)
                {
                    throw new ProtocolException("Bad ban count");
                }

                for (int i = 0; i < bans; i++)
                {
                    result.Bans.Add(r.ReadString(48));
                }

                result.Player = r.ReadString(24);
                result.Version = r.ReadString(32);
                result.Kind = (RunKind)r.ReadByte();
            }

            int count = r.ReadInt32();
            if (count < 0 || count > MaxEvents)
            {
                throw new ProtocolException("Bad event count");
            }

            for (int i = 0; i < count; i++)
            {
                int at = r.ReadInt32();
                int length = r.ReadUInt16();
                Message message = MessageCodec.Decode(r.ReadFixedBytes(length));
                // Only the four opponent message types may appear; any other type makes the whole
                // file invalid.
                if (!(message is OpponentState) && !(message is OpponentSplit)
                    && !(message is OpponentAttempt) && !(message is OpponentFinished))
                {
                    throw new ProtocolException("Unexpected message in a run file: " + message.Type);
                }

                result.Events.Add(new KeyValuePair<int, Message>(at, message));
            }

            // Every byte must be consumed, so extra data after the last event rejects the file.
            if (r.Remaining != 0)
            {
                throw new ProtocolException("Trailing data in a run file");
            }

            return result;
        }
    }
}
