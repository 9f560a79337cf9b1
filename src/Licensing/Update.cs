using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Daltarel.Core.Licensing;

/// <summary>Why the installer could not be delivered and saved.</summary>
public enum DownloadError
{
    /// <summary>The download address of the installer is not an https address.</summary>
    BadUrl,
    /// <summary>The mirror did not take the request.</summary>
    Offline,
    /// <summary>The file on the mirror has not been loaded.</summary>
    NotAvailable,
    /// <summary>The checksum of the downloaded file does not match the catalog: the file is not taken.</summary>
    ChecksumMismatch,
    /// <summary>The file is checked but not saved (the folder is unavailable).</summary>
    CannotSave,
}

/// <summary>The result of downloading the installer: the path to the file, or the reason and the mirror's code.</summary>
public sealed record DownloadOutcome(string? Path, DownloadError? Error, int Code = 0);

/// <summary>The auto-update check of the installer: the catalog knows the current release, and the download is confirmed by comparing the file's checksum with the known one.</summary>
public static class UpdateCheck
{
    /// <summary>The release number is greater than the current one. Incomparable current is not newer: better no button than a wrong one.</summary>
    public static bool IsNewer(int release, string current) =>
        int.TryParse(current.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && release > c;

    /// <summary>The lowercase hexadecimal SHA256 of the content.</summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>The name of the file to save: the name from the mirror address when it is a normal exe name, otherwise the canonical <c>Daltarel-{release}-setup.exe</c>.</summary>
    public static string FileName(UpdateInfo u)
    {
        // AbsolutePath leaves out the query, so ".../Daltarel-3-setup.exe?t=1" yields
        // "Daltarel-3-setup.exe". A name that is empty, is not an exe or has invalid characters falls
        // back to the canonical name.
        if (Uri.TryCreate(u.Url, UriKind.Absolute, out var uri) &&
            Path.GetFileName(uri.AbsolutePath) is var name &&
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            return name;
        return $"Daltarel-{u.Release}-setup.exe";
    }

    /// <summary>An available path: the unchanged one when the file is not there yet, otherwise with the name a number becomes (Daltarel-3-setup.exe, Daltarel-3-setup-2.exe…).</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Only suffixes 2 to 99 are tried.
        for (var i = 2; i <= 99; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // When all of them are taken the original path comes back, so the later File.Move, which
        // does not overwrite, raises an IOException that Save reports as CannotSave.
        return path;
    }

    /// <summary>Checks the content against the catalog's checksum and writes it into the folder (as UniquePath says). The common step of the download and of the file the user selects: nothing is written until the checksum has confirmed it.</summary>
    public static DownloadOutcome Save(byte[] data, UpdateInfo u, string dir)
    {
        // The checksum is checked before any folder is created. Trim and the case-insensitive
        // compare accept catalog values with spaces or uppercase hex.
        if (!string.Equals(Sha256Hex(data), u.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return new DownloadOutcome(null, DownloadError.ChecksumMismatch);
        try
        {
            Directory.CreateDirectory(dir);
            var path = UniquePath(Path.Combine(dir, FileName(u)));
            // The file is written under a temporary name and gets its final name only when it is complete.
            var part = path + ".part";
            File.WriteAllBytes(part, data);
            File.Move(part, path);
            return new(path, null);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return new DownloadOutcome(null, DownloadError.CannotSave);
        }
    }

    /// <summary>Downloads the installer and checks it with the catalog's checksum: only a matching installer is saved into the folder and reported.</summary>
    public static async Task<DownloadOutcome> Download(LicenseClient client, UpdateInfo u, string dir)
    {
        // Plain http and relative addresses are refused before any request is made.
        if (!Uri.TryCreate(u.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return new DownloadOutcome(null, DownloadError.BadUrl);
        // When the client returns no result, the mirror counts as unreachable.
        if (await client.Download(u.Url).ConfigureAwait(false) is not (var data, var code))
            return new DownloadOutcome(null, DownloadError.Offline);
        // Any status other than 200, including other 2xx codes, is NotAvailable, and the code is
        // kept for the message.
        if (code != 200) return new DownloadOutcome(null, DownloadError.NotAvailable, code);
        return Save(data, u, dir);
    }
}
