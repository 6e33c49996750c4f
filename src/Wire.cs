/*
 * Builds and parses the encrypted UDP packet format: a 4-byte magic, a random 12-byte nonce, the
 * AES-GCM ciphertext and a 16-byte tag, with the magic also bound in as associated data. Seal puts
 * a 33-byte header (type, 16-byte session, counter, send time in Unix milliseconds) before the
 * body, and Open reverses it, returning null for any packet that fails the length, magic or tag
 * check.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

internal static class Wire
{
    static readonly byte[] Magic = "TBNT"u8.ToArray();

    // Packet types: the first byte of every sealed header.
    public const byte Probe = 1, ProbeAck = 2, Confirm = 3, Ping = 4, Pong = 5, Text = 6, Bye = 7;

    // The same code gives the same 256-bit key on both sides; PBKDF2 makes guessing codes slow.
    public static byte[] Key(string code) =>
        Rfc2898DeriveBytes.Pbkdf2(code, "nattest key"u8, 600_000, HashAlgorithmName.SHA256, 32);

    // "ABCDE-FGHJK-MNPQR-STVWX-YZ234": 25 characters in five groups of five. The alphabet
    // leaves out 0/O, 1/I/L and U, so the code is hard to misread when read aloud.
    public static string NewCode()
    {
        var s = new StringBuilder();
        for (var i = 0; i < 25; i++)
        {
            if (i > 0 && i % 5 == 0) s.Append('-');
            // GetInt32(30) gives an index from 0 to 29, one for each character of the 30-character
            // alphabet.
            s.Append("ABCDEFGHJKMNPQRSTVWXYZ23456789"[RandomNumberGenerator.GetInt32(30)]);
        }
        return s.ToString();
    }

    public static byte[] Seal(AesGcm aes, byte type, byte[] session, ulong counter, ReadOnlySpan<byte> body)
    {
        // Header layout: type at 0, session at 1 to 16, counter at 17 to 24, time at 25 to 32,
        // body from 33.
        var plain = new byte[33 + body.Length];
        plain[0] = type;
        session.CopyTo(plain, 1);
        BinaryPrimitives.WriteUInt64BigEndian(plain.AsSpan(17), counter);
        BinaryPrimitives.WriteInt64BigEndian(plain.AsSpan(25), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        body.CopyTo(plain.AsSpan(33));
        // Packet length is 65 plus the body length, so an empty-body probe is exactly 65 bytes.
        var pkt = new byte[16 + plain.Length + 16];
        Magic.CopyTo(pkt, 0);
        RandomNumberGenerator.Fill(pkt.AsSpan(4, 12));
        // One AesGcm is shared by the send loop and every receive loop, and it is not safe for
        // concurrent use, so each call holds its lock.
        lock (aes) aes.Encrypt(pkt.AsSpan(4, 12), plain, pkt.AsSpan(16, plain.Length), pkt.AsSpan(16 + plain.Length, 16), Magic);
        return pkt;
    }

    public record Msg(byte Type, byte[] Session, ulong Counter, long TimeMs, byte[] Body);

    public static Msg? Open(AesGcm aes, ReadOnlySpan<byte> pkt)
    {
        // 65 is the empty-body size; 1065 allows a body of up to 1000 bytes (1065 - 65), which
        // matches the text limit in Sweep.
        if (pkt.Length is < 65 or > 1065 || !pkt[..4].SequenceEqual(Magic)) return null;
        // Plaintext length is the packet length minus the 16 leading bytes (magic and nonce) and
        // the 16-byte trailing tag.
        var plain = new byte[pkt.Length - 32];
        try
        {
            lock (aes) aes.Decrypt(pkt.Slice(4, 12), pkt.Slice(16, plain.Length), pkt.Slice(16 + plain.Length, 16), plain, Magic);
        }
        catch (CryptographicException) { return null; }
        return new Msg(plain[0], plain.AsSpan(1, 16).ToArray(),
            BinaryPrimitives.ReadUInt64BigEndian(plain.AsSpan(17)),
            BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(25)), plain.AsSpan(33).ToArray());
    }
}
