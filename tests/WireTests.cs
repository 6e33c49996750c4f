/*
 * Round-trips packets through Wire.Seal and Wire.Open with AesGcm keys that Wire.Key derives from
 * a code, and checks the format of Wire.NewCode.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

public class WireTests
{
    [Fact]
    public void SealedPacketOpensOnlyWithTheKeyOfTheSameCode()
    {
        using AesGcm mine = new(Wire.Key("ABCDE-FGHJK"), 16), theirs = new(Wire.Key("ABCDE-FGHJK"), 16), other = new(Wire.Key("ABCDE-FGHJL"), 16);
        var session = RandomNumberGenerator.GetBytes(16);
        // A separate AesGcm built from the same code opens the packet.
        var m = Wire.Open(theirs, Wire.Seal(mine, Wire.Text, session, 7, "hi"u8))!;
        Assert.Equal((Wire.Text, 7ul, "hi"), (m.Type, m.Counter, System.Text.Encoding.UTF8.GetString(m.Body)));
        Assert.Equal(session, m.Session);
        // A code that differs only in its last character gives a key that cannot open the packet.
        Assert.Null(Wire.Open(other, Wire.Seal(mine, Wire.Text, session, 7, "hi"u8)));
    }

    [Fact]
    public void ChangedOrMisSizedPacketsAreRefused()
    {
        using var aes = new AesGcm(Wire.Key("ABCDE-FGHJK"), 16);
        var session = new byte[16];
        var changed = Wire.Seal(aes, Wire.Ping, session, 1, new byte[8]);
        changed[40] ^= 1;
        var magic = Wire.Seal(aes, Wire.Ping, session, 1, new byte[8]);
        magic[0] ^= 1;
        Assert.Null(Wire.Open(aes, changed));
        Assert.Null(Wire.Open(aes, magic));
        // A probe cut to its first 64 bytes is refused.
        Assert.Null(Wire.Open(aes, Wire.Seal(aes, Wire.Probe, session, 1, []).AsSpan(0, 64)));
        // Open accepts a 1000-byte text body but refuses a 1001-byte one.
        Assert.NotNull(Wire.Open(aes, Wire.Seal(aes, Wire.Text, session, 1, new byte[1000])));
        Assert.Null(Wire.Open(aes, Wire.Seal(aes, Wire.Text, session, 1, new byte[1001])));
    }

    [Fact]
    public void CodeIsFiveGroupsOfFiveUnambiguousCharacters() =>
        Assert.Matches(new Regex("^[A-HJKMNP-TV-Z2-9]{5}(-[A-HJKMNP-TV-Z2-9]{5}){4}$"), Wire.NewCode());
}
