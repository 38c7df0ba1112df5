/*
 * Three client/server messages, each with a Write and a static Read that must keep the same field
 * order. They carry mod settings (an opacity byte plus optional key bindings), outgoing chat text,
 * and chat lines from the server.
 */
namespace FenroNor.Protocol
{
    /// <summary>Client -> server: the mod's ghost opacity and key bindings.</summary>
    public sealed class ModSettings : Message
    {
        /// <summary>Configured opacity, 0-100.</summary>
        public int GhostOpacityPercent = 45;

        public KeyBindings Keys;

        public override MessageType Type { get { return MessageType.ModSettings; } }

        public override void Write(PacketWriter w)
        {
            // Clamped to 0-100 before the byte cast, so 150 is sent as 100 and -5 as 0 rather than
            // wrapping in the cast.
            w.WriteByte((byte)System.Math.Max(0, System.Math.Min(100, GhostOpacityPercent)));
            // A presence flag precedes the bindings; Read calls KeyBindings.Read only when the
            // flag is set and otherwise leaves Keys null.
            w.WriteBool(Keys != null);
            if (Keys != null)
            {
                Keys.Write(w);
            }
        }

        public static ModSettings Read(PacketReader r)
        {
            // Clamped again on read, so a byte above 100 from the peer becomes 100.
            ModSettings settings = new ModSettings { GhostOpacityPercent = System.Math.Min(100, (int)r.ReadByte()) };
            if (r.ReadBool())
            {
                settings.Keys = KeyBindings.Read(r);
            }

            return settings;
        }
    }

    /// <summary>Client -> server: a race chat line; goes to everyone in the match.</summary>
    public sealed class ChatSend : Message
    {
        public string Text = "";

        public override MessageType Type { get { return MessageType.ChatSend; } }

        public override void Write(PacketWriter w)
        {
            // Cut to 120 chars on send, while ChatMessage.Text allows 200.
            w.WriteString(Text, 120);
        }

        public static ChatSend Read(PacketReader r)
        {
            return new ChatSend { Text = r.ReadString(120) };
        }
    }

    /// <summary>Server -> client: a line for this match's players, or a system notice.</summary>
    public sealed class ChatMessage : Message
    {
        public string From = "";
        public string Text = "";
        public bool System;

        public override MessageType Type { get { return MessageType.ChatMessage; } }

        public override void Write(PacketWriter w)
        {
            w.WriteString(From, 24);
            w.WriteString(Text, 200);
            w.WriteBool(System);
        }

        public static ChatMessage Read(PacketReader r)
        {
            return new ChatMessage
            {
                From = r.ReadString(24),
                Text = r.ReadString(200),
                System = r.ReadBool()
            };
        }
    }
}
