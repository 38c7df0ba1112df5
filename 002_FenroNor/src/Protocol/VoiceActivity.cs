/*
 * Message that carries voice activity as two flags and a list of racer bytes. Write sends at most
 * 15 racers, and Read gets its count from ProtocolChecks.Count with the same limit of 15.
 */
using System;
using System.Collections.Generic;

namespace FenroNor.Protocol;

public sealed class VoiceActivity : Message
{
    public bool On;
    public bool Me;
    public List<byte> Racers = new();

    public override MessageType Type => MessageType.VoiceActivity;

    public override void Write(PacketWriter w)
    {
        w.WriteBool(On);
        w.WriteBool(Me);
        // With 20 racers, only the first 15 are written, and the count byte is 15.
        var count = Math.Min(Racers.Count, 15);
        w.WriteByte((byte)count);
        for (var i = 0; i < count; i++)
        {
            w.WriteByte(Racers[i]);
        }
    }

    public static VoiceActivity Read(PacketReader r)
    {
        var activity = new VoiceActivity { On = r.ReadBool(), Me = r.ReadBool() };
        var count = ProtocolChecks.Count(r, 15);
        for (var i = 0; i < count; i++)
        {
            activity.Racers.Add(r.ReadByte());
        }
        return activity;
    }
}
