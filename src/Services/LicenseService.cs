using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BarcodeLabelMaker.Services;

/// <summary>
/// Offline licence verification.
///
///   DORRATRO-BARCODELABELMAKER-<base32 of the JSON claims>-<base32 of the 64-byte Ed25519 signature>
///
/// There is no activation server: the app verifies the key locally against an embedded public key.
/// The claims — including "hwid" and "expires" — are signed, so a tampered key simply fails verification.
///
/// Claims carried: kid (signing key id), product, id, email, name, issued, expires?, hwid?, features.
/// </summary>
public static class LicenseService
{
    // Ed25519 public key(s), hex (32 bytes). Keys are selected by "kid".
    private static readonly System.Collections.Generic.Dictionary<string, string> PublicKeys =
        new(System.StringComparer.Ordinal) { ["k2"] = "990c35c78140496aec2f2377128aa7fe309c9e2929c45105b36c5a3730d1aee4", ["k06EWY91NQSHZ"] = "6c11df91181a655c121faeb24ac13b779ef9e6d68b4ca3e50517df358ca7e3f7" };
    public const string Product = "BARCODELABELMAKER";
    public const int TrialDays = 90;
    public const string PurchaseUrl = "https://www.vendor.example";

    private static string LicensePath => Path.Combine(AppPaths.ExeDir, "license.key");
    private static string TrialPathExe => Path.Combine(AppPaths.ExeDir, "trial.dat");
    private static string TrialPathLocal => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameRio", "BarcodeLabelMaker", "trial.dat");

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Each character carries 5 bits and a byte is emitted once 8 or more are pending, so 8
    /// characters give exactly 5 bytes. Trailing bits that never make up a full byte are dropped.
    /// </summary>
    private static byte[] B32Decode(string s)
    {
        // Crockford base32; hyphens and spaces are ignored, anything outside the alphabet is rejected.
        var input = s.ToUpperInvariant().Replace("-", "").Replace(" ", "");
        var bytes = new System.Collections.Generic.List<byte>();
        int bits = 0;
        long value = 0;
        foreach (char c in input)
        {
            int idx = Alphabet.IndexOf(c);
            if (idx < 0) throw new FormatException("Invalid character in key: " + c);
            value = (value << 5) | idx;
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)((value >> (bits - 8)) & 0xff)); bits -= 8; }
            // Only the low bits below the bit count are ever read, so masking keeps the
            // accumulator bounded on long inputs without changing any output.
            value &= 0xffffffffL;
        }
        return bytes.ToArray();
    }

    /// <summary>Parse and verify a key string. Returns the claims; throws with a user-presentable
    /// reason if the key is malformed, forged, for another product, or bound to another machine.</summary>
    public static LicenseInfo Parse(string key)
    {
        key = key.Trim();
        // Splitting on every hyphen means the two encoded segments must not contain hyphens
        // themselves. Any extra hyphen gives more than 4 parts and the key is rejected.
        var parts = key.Split('-');
        if (parts.Length != 4 || parts[0] != "DORRATRO")
            throw new FormatException("A license key looks like DORRATRO-BARCODELABELMAKER-....-....");

        byte[] payload = B32Decode(parts[2]);
        byte[] signature = B32Decode(parts[3]);

        // Read kid from the payload first and verify against that key; a missing or unknown kid
        // is tried against every embedded key.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        var kidProbe = root.TryGetProperty("kid", out var kidEl) ? kidEl.GetString() ?? "" : "";

        // If the kid names an embedded key, only that key is tried. Otherwise the key passes if
        // any embedded key verifies the signature.
        if (!(PublicKeys.TryGetValue(kidProbe, out var kidPub) ? new[] { kidPub } : PublicKeys.Values.ToArray()).Any(pubHex =>
        {
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(Convert.FromHexString(pubHex), 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            return verifier.VerifySignature(signature);
        })) throw new InvalidDataException("The signature on this key is not valid.");

        var info = new LicenseInfo
        {
            Key = key,
            Product = root.TryGetProperty("product", out var p) ? p.GetString() ?? "" : "",
        };

        // A key minted for a different product must never activate here — check both the key's
        // product field and the signed product claim against this app's product.
        if (!string.Equals(info.Product, parts[1], StringComparison.Ordinal) || !string.Equals(info.Product, Product, StringComparison.Ordinal))
            throw new InvalidDataException($"This key is for {info.Product}, not for {Product}.");

        info.Id = root.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
        info.Email = root.TryGetProperty("email", out var email) ? email.GetString() ?? "" : "";
        info.Name = root.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() : null;
        info.Kid = root.TryGetProperty("kid", out var kid) ? kid.GetString() ?? "" : "";
        info.Hwid = root.TryGetProperty("hwid", out var hw) && hw.ValueKind == JsonValueKind.String ? hw.GetString() : null;
        if (root.TryGetProperty("features", out var feats) && feats.ValueKind == JsonValueKind.Array)
            foreach (var f in feats.EnumerateArray())
                if (f.ValueKind == JsonValueKind.String) info.Features.Add(f.GetString()!);
        // A missing "issued" claim becomes the Unix epoch rather than failing. A non-numeric value
        // makes GetInt64 throw, and Parse reports that as a rejection.
        info.Issued = DateTimeOffset.FromUnixTimeSeconds(root.TryGetProperty("issued", out var iss) ? iss.GetInt64() : 0).UtcDateTime;
        // A non-number "expires" is treated as no expiry at all.
        if (root.TryGetProperty("expires", out var exp) && exp.ValueKind == JsonValueKind.Number)
            info.Expires = DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime;

        // Offline device binding: if the key carries an hwid claim it is bound to this machine.
        if (info.Hwid is not null && !string.Equals(info.Hwid, HardwareId(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"This key is bound to a different computer (hardware ID {HardwareId()}).");

        return info;
    }

    /// <summary>A stable per-machine ID for device-bound keys to key off.</summary>
    public static string HardwareId()
    {
        string barbarity = "";
        try { barbarity = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid")?.ToString() ?? ""; }
        catch { }
        if (barbarity.Length == 0)
            barbarity = Environment.MachineName + "|" + Environment.UserName;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(barbarity))).Substring(0, 16);
    }

    /// <summary>Save a key if (and only if) it verifies.</summary>
    public static void Activate(string key)
    {
        var info = Parse(key);                                   // throws on any problem
        // Expiry is enforced only when activating and in Check. Parse itself accepts expired keys,
        // so Check can still report LicenseExpired.
        if (info.Expires is DateTime exp && exp < DateTime.UtcNow)
            throw new InvalidDataException("This key expired on " + exp.ToString("yyyy-MM-dd") + ".");
        // The trimmed key is stored, so Check parses the same text that was verified here.
        File.WriteAllText(LicensePath, key.Trim());
        AppPaths.Log("License activated: " + info.Id + " " + info.Email);
    }

    public static void Deactivate()
    {
        try { File.Delete(LicensePath); } catch { /* already gone */ }
    }

    // ── Trial ───────────────────────────────────────────────────────────────────────────────
    //   Two stamps — one in the install folder and one in %LocalAppData%. The trial's start is the
    //   EARLIER of the two, and both are HMAC-signed with a key mixed from this machine (a copied
    //   file won't carry over). This discourages casual resets; it is not DRM.
    private static byte[] TrialKey() => System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("BLM-trial-" + HardwareId()));

    private static DateTime? ReadTrial(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var parts = File.ReadAllText(path).Trim().Split('|');
            if (parts.Length != 2) return null;
            string expect = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(TrialKey(), Encoding.UTF8.GetBytes(parts[0])));
            // Any stamp that is edited, malformed or unreadable counts as absent rather than as an
            // error.
            if (!string.Equals(expect, parts[1], StringComparison.OrdinalIgnoreCase)) return null;   // forged/edited
            return DateTime.ParseExact(parts[0], "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
        }
        catch { return null; }
    }

    private static void WriteTrial(string path, DateTime start)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The stamp is written in UTC with the same format that ReadTrial parses. Both sides
            // must change together, or every stamp will read as forged.
            string s = start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            string sig = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(TrialKey(), Encoding.UTF8.GetBytes(s)));
            File.WriteAllText(path, s + "|" + sig);
        }
        catch (Exception ex) { AppPaths.Log("trial write " + path + ": " + ex.Message); }
    }

    /// <summary>
    /// Takes the earlier valid stamp, caps it at now, then rewrites any stamp that is missing or
    /// differs. Deleting one file is therefore undone from the other on the next call.
    /// </summary>
    public static DateTime TrialStart()
    {
        var a = ReadTrial(TrialPathExe);
        var b = ReadTrial(TrialPathLocal);
        DateTime start;
        if (a is not null && b is not null) start = a < b ? a.Value : b.Value;
        else if (a is not null) start = a.Value;
        else if (b is not null) start = b.Value;
        else start = DateTime.UtcNow;
        // This also applies to a stamp that is validly signed but lies in the future.
        if (start > DateTime.UtcNow) start = DateTime.UtcNow;                        // clock set backwards — don't extend
        if (a != start) WriteTrial(TrialPathExe, start);
        if (b != start) WriteTrial(TrialPathLocal, start);
        return start;
    }

    /// <summary>What state is the install in right now? Call once at startup.</summary>
    public static State Check()
    {
        var s = new State();
        try
        {
            if (File.Exists(LicensePath))
            {
                var info = Parse(File.ReadAllText(LicensePath));
                s.License = info;
                // An expired licence does not return here. It falls through to the trial, and its
                // LicenseInfo stays attached to the state.
                if (info.Expires is DateTime exp && exp < DateTime.UtcNow)
                    s.Status = Status.LicenseExpired;
                else
                    { s.Status = Status.Licensed; return s; }
            }
        }
        catch (Exception ex)
        {
            AppPaths.Log("license file rejected: " + ex.Message);
        }

        s.TrialStart = TrialStart();
        // Whole elapsed days are counted by flooring. For example, 10.5 days since the start gives
        // 90 - 10 = 80 days left. From day 90 on, Max clamps the result to 0, which means the
        // trial has expired.
        s.DaysLeft = Math.Max(0, TrialDays - (int)Math.Floor((DateTime.UtcNow - s.TrialStart).TotalDays));
        if (s.Status != Status.LicenseExpired) s.Status = s.DaysLeft > 0 ? Status.Trial : Status.TrialExpired;
        else if (s.DaysLeft > 0) s.Status = Status.Trial;
        return s;
    }

    /// <summary>True if the user may use output unrestricted.</summary>
    public static bool CanExport(State s) => s.Status is Status.Licensed or Status.Trial;

    /// <summary>A key plus everything it says.</summary>
    public sealed class LicenseInfo
    {
        public string Id = "", Email = "", Product = "";
        public string? Name, Hwid;
        public System.Collections.Generic.List<string> Features = new();
        public DateTime Issued;
        public DateTime? Expires;
        public string Kid = "", Key = "";
    }

    public enum Status { Licensed, Trial, TrialExpired, LicenseExpired }

    /// <summary>App state for the title-bar label and the paywall.</summary>
    public sealed class State
    {
        public Status Status;
        public LicenseInfo? License;
        public DateTime TrialStart;
        public int DaysLeft;

        public string Summary => Status switch
        {
            Status.Licensed => "Licensed to " + License!.Email + (License!.Expires.HasValue ? $" until {License.Expires:yyyy-MM-dd}" : ""),
            Status.Trial => $"Beta trial: {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left",
            Status.TrialExpired => "Beta trial expired",
            Status.LicenseExpired => "License expired",
            _ => ""
        };
    }
}
