using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Licensing;

/// <summary>
/// Verifier of licensing tokens ZN1 (see Daltarel-License-Format.md).
/// </summary>
/// <remarks>
/// signature ALWAYS cover exactly the segment second payload (base64url):
/// we verify it, and only then we read JSON.
/// </remarks>
public static class License
{
    /// <summary>The length of the signature Ed25519 in base64url without padding (64 bytes → 86 characters).</summary>
    public const int SignatureChars = 86;

    /// <summary>
    /// Base64url alphabet plus the dot, so the scan ends at whitespace, angle brackets or quotes
    /// around a pasted key.
    /// </summary>
    const string Allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.";

    /// <summary>Issuer's Ed25519 public key (32 bytes).</summary>
    public static readonly byte[] PublicKey = new byte[32];

    /// <summary>
    /// Extracts the token ZN1 from the text (text box with newlines, attachment of the letter).
    /// </summary>
    /// <returns>Token without whitespace/angle brackets; null if ZN1 not found or incomplete.</returns>
    public static string? ExtractToken(string text)
    {
        // Only the first "ZN1." in the text is examined; a broken first copy yields null even if a
        // later copy is intact.
        var i = text.IndexOf("ZN1.", StringComparison.Ordinal);
        if (i < 0)
            return null;
        var j = i;
        while (j < text.Length && Allowed.Contains(text[j]))
            j++;
        // Segments after the third are ignored, and the signature is cut to its first 86
        // characters. This drops anything glued directly after the key.
        var parts = text[i..j].Split('.');
        return parts.Length < 3 || parts[0] != "ZN1" || parts[1].Length == 0
            || parts[2].Length < SignatureChars ? null : "ZN1." + parts[1] + "." + parts[2][..SignatureChars];
    }

    /// <summary>base64url without padding.</summary>
    public static byte[]? Base64Url(string s)
    {
        // Padding restores a multiple of 4: 86 characters get "==" to make 88. A length with
        // remainder 1 gets "===", which FromBase64String rejects, so that input returns null.
        var b64 = s.Replace('-', '+').Replace('_', '/');
        if (b64.Length % 4 != 0)
            b64 += new string('=', 4 - b64.Length % 4);
        try
        {
            return Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            // Bad input yields null rather than an exception, so callers report Malformed.
            return null;
        }
    }

    /// <summary>Check token ZN1: signature → JSON parse → product match.</summary>
    public static (LicensePayload? Payload, LicenseParseError? Error) Verify(string token,
        byte[]? publicKey = null)
    {
        // An extra dot gives more than three segments and counts as Malformed.
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != "ZN1")
            return (null, LicenseParseError.Malformed);
        var sig = Base64Url(parts[2]);
        var payloadBytes = Base64Url(parts[1]);
        if (sig == null || sig.Length != 64 || payloadBytes == null)
            return (null, LicenseParseError.Malformed);

        // Key override for tests; null means the built-in PublicKey.
        var key = publicKey ?? PublicKey;
        // The signature covers the UTF-8 bytes of the base64url text of segment two, not the
        // decoded JSON. Re-encoding the payload would break verification.
        if (!Ed25519.Verify(key, Encoding.UTF8.GetBytes(parts[1]), sig))
            return (null, LicenseParseError.BadSignature);
        var p = ParsePayload(payloadBytes);
        if (p == null)
            return (null, LicenseParseError.BadPayload);
        // Ordinal, case-sensitive match.
        if (p.Product != "daltarel")
            return (null, LicenseParseError.WrongProduct);
        return (p, null);
    }

    /// <summary>The text of the letter / field → Payload of the first token valid (signature + product).</summary>
    public static (LicensePayload? Payload, LicenseParseError? Error) Read(string text,
        byte[]? publicKey = null)
    {
        var tok = ExtractToken(text);
        return tok == null ? (null, LicenseParseError.NotFound) : Verify(tok, publicKey);
    }

    /// <summary>JSON payload → LicensePayload; null if the JSON is invalid or a required field is missing.</summary>
    public static LicensePayload? ParsePayload(byte[] json)
    {
        try
        {
            // Valid JSON that is not an object, including the literal null, is rejected here.
            if (JsonNode.Parse(json) is not JsonObject o)
                return null;
            // A missing key or a value of another JSON type reads as null, so a number written as
            // a string counts as missing.
            string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            int? N(string k) => o[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
            // Dates stay unparsed strings here; their format is never checked on load.
            if (N("v") is not { } v0 || S("id") is not { } id || S("product") is not { } prod
                || S("kind") is not { } kind || S("machine") is not { } machine
                || S("issued") is not { } issued || S("expires") is not { } expires
                || S("lease_until") is not { } lease)
                return null;
            return new()
            {
                V = v0,
                Id = id,
                Name = S("name"),
                Email = S("email"),
                Product = prod,
                Kind = KindOf(kind),
                Seats = N("seats"),
                Machine = machine,
                Issued = issued,
                Expires = expires,
                LeaseUntil = lease,
                Signed = S("signed"),
                Source = S("source"),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>type (v1) → Kind; an unknown type → Annual.</summary>
    public static LicenseKind KindOf(string raw) => raw switch
    {
        "beta" => LicenseKind.Beta,
        "travel" => LicenseKind.Travel,
        "demo" => LicenseKind.Demo,
        _ => LicenseKind.Annual,
    };

    /// <summary>The UTC date of <paramref name="utc"/> in the format
    /// of the ZN1 license is "YYYY-MM-DD". UTC - Tokens and checks count in UTC, so as not to depend on the time zone.</summary>
    public static string Day(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Parse YYYY-MM-DD format "YYYY-MM-DD" (like <see cref="LicensePayload.Issued"/>):
    /// UTC 00:00 the given day. NULL - no valid.</summary>
    public static DateTime? ParseDay(string s)
    {
        // The exact format with leading zeros is required; the result is midnight with Kind Utc.
        return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
    }

    /// <summary>Difference in days between two dates "YYYY-MM-DD"
    /// (<paramref name="to"/> - <paramref name="from"/>). Null if either does not parse. Above 0 means <paramref name="to"/>
    /// is after <paramref name="from"/>.</summary>
    public static int? Days(string from, string to)
    {
        if (ParseDay(from) is not { } a || ParseDay(to) is not { } b)
            return null;
        // Both values are UTC midnights, so the difference is whole. One day apart gives 1; a
        // later from gives a negative value.
        return (int)Math.Round((b - a).TotalDays);
    }

    /// <summary>"YYYY-MM-DD" -> "DD.MM.YYYY" for display. Not recognized - as is.</summary>
    public static string Shown(string day)
    {
        return ParseDay(day) is { } d ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : day;
    }

    /// <summary>License block status on a given machine. Expiration - hard,
    /// independent of network.</summary>
    public static LicenseState StateOf(LicensePayload p, string machine, string today)
    {
        // The machine is checked first, so a key for another machine reports WrongMachine even
        // when expired.
        if (p.Machine != machine)
            return new LicenseState(LicenseStatus.WrongMachine, p);
        // Fixed-width "yyyy-MM-dd" strings sort like dates under ordinal comparison. The expiry
        // day itself is still Ok. Expiry is checked before lease, so an expired key never reports
        // NeedNetwork.
        if (string.CompareOrdinal(today, p.Expires) > 0)
            return new LicenseState(LicenseStatus.Expired, p);
        // Lease past its date - renewal needs the network.
        return string.CompareOrdinal(today, p.LeaseUntil) > 0
            ? new LicenseState(LicenseStatus.NeedNetwork, p)
            : new LicenseState(LicenseStatus.Ok, p);
    }

    /// <summary>Expiry warning threshold: a third of the valid period of the key
    /// (<see cref="LicensePayload.Issued"/>... <see cref="LicensePayload.Expires"/>),
    /// no more than 30 days; 30 if the period is unknown or not positive.</summary>
    public static int ExpiryWarnThreshold(LicensePayload p)
    {
        // A 60-day key warns at 20 days, a 7-day key at 3, and a 100-day key at min(30, 34) = 30.
        return Days(p.Issued, p.Expires) is { } valid && valid > 0
            ? Math.Min(30, (int)Math.Ceiling(valid / 3.0))
            : 30;
    }

    /// <summary>The warning is only a number of days; the application builds the message text.
    /// The expiry date warns no earlier than <see cref="ExpiryWarnThreshold"/>,
    /// the lease no earlier than <see cref="LeaseWarnDays"/>.</summary>
    public static LicenseWarning? Warning(LicensePayload p, string today)
    {
        if (p.Kind == LicenseKind.Demo)
            return null; // Demo keys never warn.
        // Expiry wins over lease. Zero means the key expires today; past or unparsable dates give
        // no expiry warning.
        if (Days(today, p.Expires) is { } exp && exp >= 0 && exp <= ExpiryWarnThreshold(p))
            return new LicenseWarning(false, exp);
        if (Days(today, p.LeaseUntil) is { } lease && lease >= 0 && lease <= LeaseWarnDays
            // A traveler is for one flight, the lease is formal: a warning - just noise.
            && p.Kind != LicenseKind.Travel
            // A lease ending with the key itself is covered by the expiry warning.
            && string.CompareOrdinal(p.LeaseUntil, p.Expires) < 0)
            return new LicenseWarning(true, lease);
        return null;
    }

    /// <summary>Warn about lease expiry from N days until expiry (21 = 3 weeks).</summary>
    public const int LeaseWarnDays = 21;
}
