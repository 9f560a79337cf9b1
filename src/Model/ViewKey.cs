using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Model;

/// <summary>The key of a rendered view: a digest of everything that changes its pixels.</summary>
public static class ViewKey
{
    /// <summary>The source by content and decode white balance.</summary>
    public static string Source(Fingerprint fp, string wb) => "fp:" + fp.ContentKey + "|" + wb;

    public sealed record Inputs(string Source, Crop? Crop, int Degrees, bool Mirror, uint Seed,
        JsonObject? Process, string SrcExposure, string CropGate, int Build, string? Extra);

    /// <summary>Hex SHA-256 of the inputs written culture-invariantly; safe as a file stem.</summary>
    public static string Of(Inputs i)
    {
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{i.Source}\n{i.Crop?.ToJson().ToJsonString()}\n{i.Degrees}\n{i.Mirror}\n{i.Seed}\n{i.Process?.ToJsonString()}\n{i.SrcExposure}\n{i.CropGate}\n{i.Build}\n{i.Extra}");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
