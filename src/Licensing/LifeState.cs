/*
 * Keeps licensing data and derives machine identity. Key-value storage lives in memory or in a
 * line-based file, and LicenseStore keeps a token, a revoked marker and a day mark in it, turning
 * them into LicenseState. LicenseStore touches storage only through ILicenseStorage, so the same
 * rules run over memory or a file. The day mark never shrinks: LicenseStore.Today writes it only
 * upward, and FileStorage also mirrors it into IDefaults and reads back the larger copy. Machine
 * codes are a SHA-256 prefix rendered in a 32-symbol alphabet, and activation codes are normalized
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Daltarel.Core.Licensing;

/// <summary>
/// In-memory settings; setting null removes the key.
/// </summary>
public sealed class MemoryDefaults : IDefaults
{
    public Dictionary<string, string> Items { get; } = new();
    public string? Get(string key) => Items.GetValueOrDefault(key);
    public void Set(string key, string? value)
    {
        if (value == null) Items.Remove(key);
        else Items[key] = value;
    }
}

/// <summary>
/// In-memory license storage with the same null-removes rule.
/// </summary>
public sealed class MemoryStorage : ILicenseStorage
{
    public Dictionary<string, string> Items { get; } = new();

    public string? Read(string key) => Items.GetValueOrDefault(key);
    public void Write(string key, string? value)
    {
        if (value == null) Items.Remove(key);
        else Items[key] = value;
    }
}

public sealed class FileStorage : ILicenseStorage
{
    /// <summary>
    /// Keys also written to the IDefaults mirror: only the day mark.
    /// </summary>
    public static readonly string[] Mirrored = { LicenseStore.MarkKey };

    private readonly string _path;
    private readonly IDefaults? _mirror;

    public FileStorage(string path, IDefaults? mirror)
    {
        _path = path;
        _mirror = mirror;
    }

    public static string DefaultPath => System.IO.Path.Combine(AppSettings.Dir, "state.bin");

    /// <summary>
    /// For a mirrored key the file copy and the mirror copy are compared ordinally and the larger
    /// wins, so losing or rolling back one copy does not lower the mark; null copies are skipped,
    /// and two nulls give null.
    /// </summary>
    public string? Read(string key)
    {
        var copies = new List<string?>();
        copies.Add(All().GetValueOrDefault(key));
        if (_mirror != null && Array.Exists(Mirrored, k => k == key))
            copies.Add(_mirror.Get(key));
        string? best = null;
        foreach (var copy in copies)
            if (copy != null && (best == null || string.CompareOrdinal(copy, best) > 0))
                best = copy;
        return best;
    }

    public void Write(string key, string? value)
    {
        // Each write re-reads the whole file, changes one key and rewrites it all; the mirror is
        // updated after the file.
        var items = All();
        if (value == null) items.Remove(key);
        else items[key] = value;
        Save(items);
        if (_mirror != null && Array.Exists(Mirrored, k => k == key))
            _mirror.Set(key, value);
    }

    /// <summary>
    /// Each line splits at its first '=', so values may contain '='; lines without '=' or with an
    /// empty key are skipped and a trailing '\r' is dropped. A missing or unreadable file yields an
    /// empty map.
    /// </summary>
    public Dictionary<string, string> All()
    {
        var items = new Dictionary<string, string>();
        try
        {
            if (!System.IO.File.Exists(_path)) return items;
            foreach (var raw in System.IO.File.ReadAllText(_path).Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq > 0) items[raw[..eq]] = raw[(eq + 1)..].TrimEnd('\r');
            }
        }
        catch (System.IO.IOException) { /* чтение не удалось — считаем, что записей нет */ }
        return items;
    }

    private void Save(Dictionary<string, string> items)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            // Ordinal sorting gives the same file text for the same entries.
            var text = string.Join("\n",
                items.Select(kv => kv.Key + "=" + kv.Value).Order(StringComparer.Ordinal));
            // The target is replaced only after the full text has been written to the temporary
            // file.
            var temp = _path + ".tmp";
            System.IO.File.WriteAllText(temp, text);
            System.IO.File.Move(temp, _path, true);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            /* Нет диска / нет прав — запись пропускается. */
        }
    }
}

public sealed class LicenseStore
{
    public const string TokenKey = "license.token";
    public const string MarkKey = "license.mark";
    /// <summary>
    /// Holds a revoked license id or "unknown"; its presence without a token means Revoked.
    /// </summary>
    public const string RevokedKey = "license.revoked";

    private readonly ILicenseStorage _storage;
    private readonly string _machine;
    private readonly byte[]? _publicKey;

    public LicenseStore(ILicenseStorage storage, string machine, byte[]? publicKey = null)
    {
        _storage = storage;
        _machine = machine;
        _publicKey = publicKey;
        State = LicenseState.NoLicense;
    }

    public string Machine => _machine;
    public LicenseState State { get; private set; }

    public string? Token => _storage.Read(TokenKey);

    /// <summary>Больший из сегодняшнего дня, уже виденного дня и <paramref name="floor"/>:
    /// перевод часов назад срок не возвращает. Новый максимум сохраняется.</summary>
    public string Today(DateTime? now = null, string? floor = null)
    {
        // Days are compared as strings ordinally. With the clock set back, the stored mark beats
        // today and is returned unchanged; a floor later than both becomes the new mark.
        var today = License.Day(now ?? DateTime.UtcNow);
        var mark = _storage.Read(MarkKey);
        var value = Max(today, mark ?? today);
        if (floor != null) value = Max(value, floor);
        // Written only when nothing is stored or the value grew.
        if (mark == null || string.CompareOrdinal(value, mark) > 0) _storage.Write(MarkKey, value);
        return value;
    }

    private static string Max(string a, string b) => string.CompareOrdinal(a, b) < 0 ? b : a;

    public LicenseState Refresh(DateTime? now = null)
    {
        var token = _storage.Read(TokenKey);
        if (token == null)
        {
            // Called even without a token so the day mark still advances.
            Today(now);
            return State = _storage.Read(RevokedKey) != null
                ? new LicenseState(LicenseStatus.Revoked)
                : LicenseState.NoLicense;
        }
        // A token that fails verification counts the same as none.
        var payload = License.Verify(token, _publicKey).Payload;
        if (payload == null)
        {
            Today(now);
            return State = LicenseState.NoLicense;
        }
        // The signing day acts as a floor, so a clock set before the token was signed counts as
        // that day.
        var effectiveToday = Today(now, payload.Signed);
        // Revoked only when the marker matches this token's id; a marker for another id is
        // ignored.
        return State = _storage.Read(RevokedKey) == payload.Id
            ? new LicenseState(LicenseStatus.Revoked, payload)
            : License.StateOf(payload, _machine, effectiveToday);
    }

    public (LicenseState? State, LicenseParseError? Error) Apply(string text, DateTime? now = null)
    {
        var (payload, error) = License.Read(text, _publicKey);
        // On failure nothing is stored and the error is returned.
        if (payload == null) return (null, error);

        _storage.Write(TokenKey, License.ExtractToken(text));
        // A valid new token clears any revoked marker.
        if (_storage.Read(RevokedKey) != null) _storage.Write(RevokedKey, null);
        return (Refresh(now), null);
    }

    public void MarkRevoked(string? id, DateTime? now = null)
    {
        // Without an id the marker holds "unknown", still non-null, so Refresh reports Revoked.
        _storage.Write(RevokedKey, id ?? "unknown");
        _storage.Write(TokenKey, null);
        Refresh(now);
    }

    public void Clear(DateTime? now = null)
    {
        _storage.Write(TokenKey, null);
        _storage.Write(RevokedKey, null);
        Refresh(now);
    }

    public LicenseState ApplyCheck(CheckResponse r, DateTime? now = null)
    {
        switch (r.Status)
        {
            case "revoked":
                MarkRevoked(State.Payload?.Id, now);
                break;
            case "ok":
                var token = r.Token;
                // A new token from the server replaces the stored one; the same or no token just
                // re-evaluates.
                if (token != null && token != _storage.Read(TokenKey)) Apply(token, now);
                else Refresh(now);
                break;
        }
        // Other statuses change nothing and return the current state.
        return State;
    }

    public LicenseWarning? Warning(DateTime? now = null)
    {
        // Warnings only for an Ok state with a payload.
        if (State.Status != LicenseStatus.Ok || State.Payload is not { } payload) return null;
        return License.Warning(payload, Today(now));
    }
}

public static class MachineCode
{
    /// <summary>
    /// 32 symbols, so 5 bits per symbol; I, L, O and U are absent.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public static readonly string[] Placeholders =
    {
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
        "00000000-0000-0000-0000-000000000000",
        "03000200-0400-0500-0006-000700080009",
    };

    public static string CodeFor(string source)
    {
        // Only the first 5 hash bytes are used: 40 bits, 8 symbols.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source));
        int bits = 0, value = 0;
        var buf = new System.Text.StringBuilder();
        for (int i = 0; i < 5; i++)
        {
            // bits counts unconsumed bits, and each symbol takes the top 5: byte 0 gives 1 symbol
            // leaving 3 bits, byte 1 (11 bits) gives 2 leaving 1, byte 2 gives 1 leaving 4, bytes
            // 3 and 4 give 2 each, ending at 8 symbols and 0 bits.
            value = (value << 8) | hash[i];
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                buf.Append(Alphabet[(value >> bits) & 31]);
            }
        }
        var all = buf.ToString();
        return "ZR-" + all[..4] + "-" + all[4..8];
    }

    public static bool IsPlaceholder(string? uuid)
    {
        // A blank value counts as a placeholder.
        if (string.IsNullOrWhiteSpace(uuid)) return true;
        var t = uuid.Trim();
        if (Placeholders.Any(p => string.Equals(p, t, StringComparison.OrdinalIgnoreCase))) return true;
        var hex = t.Replace("-", "");
        // 32 hex-цифры из одной повторяющейся пары: «0000…», «FFFF…», «ABAB…».
        return hex.Length == 32 && hex.All(Uri.IsHexDigit)
               && Enumerable.Range(1, 15).All(i => hex.Substring(i * 2, 2).Equals(hex[..2], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Placeholders give null so Choose moves on to the next source.
    /// </summary>
    public static string? FromSmbios(string? uuid) => IsPlaceholder(uuid) ? null : CodeFor(uuid!);

    /// <summary>SMBIOS → MachineGuid Windows → запасной источник.</summary>
    public static string Choose(string? smbios, string? machineGuid, Func<string> fallback) =>
        FromSmbios(smbios) ?? (!string.IsNullOrWhiteSpace(machineGuid)
            ? CodeFor(machineGuid) : CodeFor(fallback()));

    /// <summary>Верхний регистр без пробелов и дефисов; I и L → 1, O → 0.</summary>
    public static string NormalizeCrockford(string s)
    {
        var buf = new System.Text.StringBuilder();
        // Upper-casing first lets lower-case i, l and o map too.
        var t = s.ToUpperInvariant();
        foreach (var r in t)
        {
            if (char.IsWhiteSpace(r) || r == '-') continue;
            buf.Append(r switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => r,
            });
        }
        return buf.ToString();
    }

    public static string? Canonical(string s)
    {
        var all = NormalizeCrockford(s);
        // A machine code normalizes to "ZR" plus 8 symbols, with hyphens anywhere or absent:
        // "zr-abcd efgh" becomes "ZRABCDEFGH" and returns "ZR-ABCD-EFGH".
        if (!all.StartsWith("ZR", StringComparison.Ordinal) || all.Length != 10) return null;
        var body = all[2..];
        if (!body.All(Alphabet.Contains)) return null;
        return "ZR-" + body[..4] + "-" + body[4..8];
    }
}

/// <summary>Код активации: ввод в любом виде приводится к форме ZRN-XXXX-XXXX-XXXX,
/// иначе null.</summary>
public static class ActivationCode
{
    public static string? Parse(string s)
    {
        var all = MachineCode.NormalizeCrockford(s);
        // "zrn abcd-efgh-jkmo" normalizes to "ZRNABCDEFGHJKM0" and returns "ZRN-ABCD-EFGH-JKM0".
        if (!all.StartsWith("ZRN", StringComparison.Ordinal)) return null;
        var body = all[3..];
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // Same symbol set as MachineCode.Alphabet; the body must be exactly 12 symbols.
        if (body.Length != 12 || !body.All(alphabet.Contains)) return null;
        return $"ZRN-{body[..4]}-{body[4..8]}-{body[8..]}";
    }
}
