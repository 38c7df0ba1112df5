/*
 * Builds and checks voice datagrams with AES-GCM under a 16-byte key. The seal methods write the
 * header, encrypt the body, and pass the header as associated data, so it is authenticated but
 * stays readable. A receiver calls TryHeader first to read the kind, id and counter, picks a key,
 * then calls TryOpen and, for audio, Seq.
 */
using System;
using System.Security.Cryptography;

namespace FenroNor.Protocol;

/// <summary>
/// The voice packet format: an 18-byte header (magic, kind, id, counter) sent in the clear and
/// authenticated, then an AES-GCM sealed body (sequence number and Opus frame) and its tag.
/// </summary>
public static class VoiceWire
{
    public const byte Magic = 87;
    public const byte KindAudio = 1;
    public const byte KindKeepAlive = 2;
    public const byte KindRelay = 3;
    public const int KeyLength = 16;
    public const int TagLength = 16;
    public const int HeaderLength = 18;
    public const int MaxOpusBytes = 400;
    /// <summary>
    /// 18 header bytes, plus 4 sequence bytes, plus 400 Opus bytes, plus a 16-byte tag, gives 438.
    /// </summary>
    public const int MaxPacket = 438;
    public const int SampleRate = 48000;
    /// <summary>
    /// 960 samples at 48000 Hz is 20 ms of audio per frame.
    /// </summary>
    public const int FrameSamples = 960;
    private const byte ToServer = 1;
    private const byte ToClient = 2;

    public static byte[] NewKey()
    {
        var key = new byte[KeyLength];
        RandomNumberGenerator.Fill(key);
        return key;
    }

    public static byte[] SealToServer(byte[] key, ulong token, ulong counter, byte kind, uint seq, ReadOnlySpan<byte> opus)
        => Seal(key, kind, token, counter, ToServer, seq, opus, kind == KindAudio);

    public static byte[] SealToClient(byte[] listenerKey, ushort speaker, ulong counter, uint seq, ReadOnlySpan<byte> opus)
        => Seal(listenerKey, KindRelay, speaker, counter, ToClient, seq, opus, true);

    private static byte[] Seal(byte[] key, byte kind, ulong id, ulong counter, byte direction, uint seq,
        ReadOnlySpan<byte> opus, bool audio)
    {
        var bodyLength = audio ? 4 + opus.Length : 0;
        var packet = new byte[HeaderLength + bodyLength + TagLength];
        packet[0] = Magic;
        packet[1] = kind;
        // Bytes 2 to 9 hold the id and bytes 10 to 17 hold the counter, both little-endian.
        WriteU64(packet, 2, id);
        WriteU64(packet, 10, counter);
        var plain = new byte[bodyLength];
        if (audio)
        {
            // The sequence number goes in little-endian, so 0x01020304 is stored as 04 03 02 01.
            plain[0] = (byte)seq;
            plain[1] = (byte)(seq >> 8);
            plain[2] = (byte)(seq >> 16);
            plain[3] = (byte)(seq >> 24);
            opus.CopyTo(plain.AsSpan(4));
        }
        using (var aes = new AesGcm(key))
        {
            aes.Encrypt(Nonce(direction, counter), plain,
                packet.AsSpan(HeaderLength, bodyLength),
                packet.AsSpan(HeaderLength + bodyLength, TagLength),
                packet.AsSpan(0, HeaderLength));
        }
        return packet;
    }

    public static bool TryHeader(byte[] packet, int length, out byte kind, out ulong id, out ulong counter)
    {
        kind = 0;
        id = 0;
        counter = 0;
        // Anything shorter than header plus tag, longer than MaxPacket, or without the magic byte
        // is rejected before any field is read.
        if (packet == null || length < HeaderLength + TagLength || length > MaxPacket || packet[0] != Magic)
        {
            return false;
        }
        kind = packet[1];
        id = ReadU64(packet, 2);
        counter = ReadU64(packet, 10);
        // An unknown kind still fills the out values but returns false.
        return kind == KindAudio || kind == KindKeepAlive || kind == KindRelay;
    }

    public static bool TryOpen(byte[] key, byte[] packet, int length, bool toServer, out byte[]? body)
    {
        body = null;
        if (!TryHeader(packet, length, out _, out _, out var counter))
        {
            return false;
        }
        var bodyLength = length - HeaderLength - TagLength;
        // A body must be empty, as for a keep-alive, or at least 4 bytes, so that Seq can always
        // read a sequence number.
        if (bodyLength != 0 && bodyLength < 4)
        {
            return false;
        }
        var plain = new byte[bodyLength];
        try
        {
            using var aes = new AesGcm(key);
            // The nonce direction must match how the packet was sealed: a server opens packets
            // with toServer true, a client with false. A wrong key, direction or changed header
            // makes Decrypt throw, and the method returns false.
            aes.Decrypt(Nonce(toServer ? ToServer : ToClient, counter),
                packet.AsSpan(HeaderLength, bodyLength),
                packet.AsSpan(HeaderLength + bodyLength, TagLength),
                plain,
                packet.AsSpan(0, HeaderLength));
        }
        catch (CryptographicException)
        {
            return false;
        }
        body = plain;
        return true;
    }

    /// <summary>
    /// The body must hold at least 4 bytes; TryOpen only returns an empty body for keep-alives.
    /// </summary>
    public static uint Seq(byte[] body)
        => body[0] | (uint)body[1] << 8 | (uint)body[2] << 16 | (uint)body[3] << 24;

    private static byte[] Nonce(byte direction, ulong counter)
    {
        // Byte 0 holds the direction, bytes 1 to 3 stay zero, and bytes 4 to 11 hold the counter.
        // This keeps nonces for the two directions apart even when they share a key and counter.
        var nonce = new byte[12];
        nonce[0] = direction;
        WriteU64(nonce, 4, counter);
        return nonce;
    }

    private static void WriteU64(byte[] b, int at, ulong v)
    {
        for (var i = 0; i < 8; i++)
        {
            b[at + i] = (byte)(v >> (8 * i));
        }
    }

    private static ulong ReadU64(byte[] b, int at)
    {
        ulong v = 0;
        for (var i = 0; i < 8; i++)
        {
            v |= (ulong)b[at + i] << (8 * i);
        }
        return v;
    }
}
