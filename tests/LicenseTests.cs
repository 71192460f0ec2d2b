/*
 * With no licence present, Check must report a trial that still allows export. Keys that are
 * malformed or forged must be refused without activating anything.
 */
using System.Text;
using BarcodeLabelMaker.Services;
using Xunit;

namespace BarcodeLabelMaker.Tests;

public class LicenseTests
{
    /// <summary>Crockford base32, the alphabet LicenseService decodes.</summary>
    static string B32(byte[] data)
    {
        // The alphabet has no I, L, O or U, so the "UUUU" segment below is not valid base32.
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sb = new StringBuilder();
        int bits = 0, value = 0;
        foreach (var b in data)
        {
            // Bits are taken most significant first and emitted in groups of five, and & 31 masks
            // off stale high bits in value. One byte 0xFF gives "Z", then its 3 leftover bits
            // padded with zeros give "W".
            value = (value << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(alphabet[(value >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(alphabet[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }

    [Fact]
    public void WithoutLicenceTheTrialGatesOutputAndForgedKeysAreRefused()
    {
        var state = LicenseService.Check();
        Assert.Equal(LicenseService.Status.Trial, state.Status);
        Assert.InRange(state.DaysLeft, 1, LicenseService.TrialDays);
        Assert.True(LicenseService.CanExport(state));

        Assert.Throws<FormatException>(() => LicenseService.Parse("ABCD-1234"));
        Assert.Throws<FormatException>(() => LicenseService.Parse("DORRATRO-BARCODELABELMAKER-UUUU-0000"));

        var claims = Encoding.UTF8.GetBytes("{\"kid\":\"k2\",\"product\":\"BARCODELABELMAKER\",\"id\":\"1\",\"email\":\"a@b.c\"}");
        var forged = $"DORRATRO-BARCODELABELMAKER-{B32(claims)}-{B32(new byte[64])}";
        Assert.Throws<InvalidDataException>(() => LicenseService.Parse(forged));
        Assert.Throws<InvalidDataException>(() => LicenseService.Activate(forged));
        Assert.Equal(LicenseService.Status.Trial, LicenseService.Check().Status);
    }
}
