using System;
using System.Collections.Generic;
using System.IO;

namespace FenroNor.Protocol
{
    /// <summary>
    /// One attached file. The name is as the player gave it and is kept, but
    /// only after it has passed the allow-list below, which is what decides
    /// whether it may be written out on anyone's computer.
    /// </summary>
    public sealed class BugAttachment
    {
        public string Name = "";
        public byte[] Data = new byte[0];
    }

    /// <summary>
    /// Everything one report carries, which is not one message but rather
    /// more than a frame can hold: a setting file, a log and a screenshot
    /// run past the 2 KB a frame allows, and past it on purpose - a report
    /// with three pictures of a problem in it is the point, not a mistake.
    /// It travels instead as one <see cref="BugChunk"/> stream, the same way
    /// a replay does, and lands on the server as the file it already was.
    /// </summary>
    public sealed class BugReport
    {
        /// <summary>
        /// The version inside the body, so that a report written today can
        /// still be read after a year has moved both ends on. The stream's
        /// own 1 is the framing, and changing that is the breaking change.
        /// </summary>
        public const byte FormatVersion = 1;

        public const int MaxTitle = 120;
        public const int MaxDescription = 8000;
        public const int MaxContact = 120;

        /// <summary>A week of chat and the log in one report is still only this.</summary>
        public const int MaxInfo = 2000;

        /// <summary>One file's name; the full path is the mod's business.</summary>
        public const int MaxFileName = 100;

        /// <summary>Roomy for several screenshots, small enough that one cannot be used to flood the disk.</summary>
        public const int MaxAttachments = 10;
        public const int MaxAttachmentBytes = 20 * 1024 * 1024;

        /// <summary>The mod's log, and the biggest thing a report is expected to carry.</summary>
        public const int MaxLogBytes = 1024 * 1024;

        /// <summary>
        /// The whole stream: the attachments and the log, with a quarter of a
        /// megabyte to spare for the rest. These are this player's own bytes
        /// and that is nothing to receive once; it is a ceiling, not a quota.
        /// </summary>
        public const int MaxBodyBytes = 22282240;

        /// <summary>
        /// What may travel. Checked here because the sender's own check is
        /// not one: a client may be older or simply different, and the file
        /// ends up named and on someone else's disk either way.
        /// </summary>
        public static readonly string[] AllowedExtensions =
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".txt", ".log"
        };

        public static bool IsAllowedFile(string name)
        {
            string extension = Path.GetExtension(name ?? "").ToLowerInvariant();
            return Array.IndexOf(AllowedExtensions, extension) >= 0;
        }

        /// <summary>Identity, as in every other bug report's message.</summary>
        public Guid PlayerId;
        public byte[] Token = new byte[32];

        public string Title = "";
        public string Description = "";

        /// <summary>Left empty when the player has only given a player ID.</summary>
        public string Contact = "";

        public string Info = "";

        /// <summary>The log as it stood, or empty when none is to travel.</summary>
        public byte[] Log = new byte[0];

        public List<BugAttachment> Attachments = new List<BugAttachment>();

        /// <summary>Encoded once on the sender and decoded once on the server.</summary>
        public byte[] ToBytes()
        {
            var w = new PacketWriter(64 * 1024);
            w.WriteByte(FormatVersion);
            w.WriteGuid(PlayerId);
            w.WriteFixedBytes(Token, 32);
            w.WriteString(Title, MaxTitle);
            w.WriteString(Description, MaxDescription);
            w.WriteString(Contact, MaxContact);
            w.WriteString(Info, MaxInfo);
            WriteBlob(w, Log);
            w.WriteByte((byte)Attachments.Count);
            foreach (BugAttachment attachment in Attachments)
            {
                w.WriteString(attachment.Name, MaxFileName);
                WriteBlob(w, attachment.Data);
            }
            return w.ToArray();
        }

        public static BugReport FromBytes(byte[] data)
        {
            PacketReader r = new PacketReader(data, 0, data.Length);
            byte version = r.ReadByte();
            if (version != FormatVersion) throw new ProtocolException("Unknown report format");
            BugReport report = new BugReport
            {
                PlayerId = r.ReadGuid(),
                Token = r.ReadFixedBytes(32),
                Title = r.ReadString(MaxTitle),
                Description = r.ReadString(MaxDescription),
                Contact = r.ReadString(MaxContact),
                Info = r.ReadString(MaxInfo),
                Log = ReadBlob(r, MaxLogBytes)
            };
            int count = r.ReadByte();
            if (count > MaxAttachments) throw new ProtocolException("Too many attachments");
            long total = 0;
            for (int i = 0; i < count; i++)
            {
                BugAttachment attachment = new BugAttachment
                {
                    Name = r.ReadString(MaxFileName),
                    Data = ReadBlob(r, MaxFileBytes)
                };
                total += attachment.Data.Length;
                if (total > MaxAttachmentBytes) throw new ProtocolException("Attachments too large");
                if (!IsAllowedFile(attachment.Name))
                    throw new ProtocolException("Attachment type not allowed: " + Path.GetExtension(attachment.Name));
                report.Attachments.Add(attachment);
            }
            if (r.Remaining != 0) throw new ProtocolException("Trailing data");
            return report;
        }

        /// <summary>A player's own limit, which the whole stream's cap is not.</summary>
        public const int MaxFileBytes = 15 * 1024 * 1024;

        public long AttachmentBytes()
        {
            long total = 0;
            foreach (BugAttachment attachment in Attachments) total += attachment.Data.Length;
            return total;
        }

        private static void WriteBlob(PacketWriter w, byte[] data)
        {
            data = data ?? new byte[0];
            w.WriteInt32(data.Length);
            if (data.Length > 0) w.WriteFixedBytes(data, data.Length);
        }

        private static byte[] ReadBlob(PacketReader r, int max)
        {
            int length = r.ReadInt32();
            if (length < 0 || length > max) throw new ProtocolException("Field too large");
            return length > 0 ? r.ReadFixedBytes(length) : new byte[0];
        }
    }
}
