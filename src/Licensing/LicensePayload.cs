namespace Daltarel.Core.Licensing;

/// <summary>License keys are a frozen format (Daltarel-License-Format.md §1).</summary>
public sealed record LicensePayload
{
    /// <summary>Version of the token format. 1 - current.</summary>
    public required int V { get; init; }
    /// <summary>Key ID - matches the field in License-Log.csv.</summary>
    public required string Id { get; init; }
    public string? Name { get; init; }
    public string? Email { get; init; }
    /// <summary>Product - "daltarel" for us.</summary>
    public required string Product { get; init; }
    /// <summary>Key type.</summary>
    public required LicenseKind Kind { get; init; }
    /// <summary>How many seats.</summary>
    public int? Seats { get; init; }
    /// <summary>Device fingerprint to be licensed.</summary>
    public required string Machine { get; init; }
    /// <summary>
    /// Issued is kept as "yyyy-MM-dd" text; it is only parsed when the warning threshold is
    /// computed.
    /// </summary>
    public required string Issued { get; init; }
    /// <summary>
    /// Expires is compared ordinally as text against today, so it must keep this fixed-width
    /// format.
    /// </summary>
    public required string Expires { get; init; }
    /// <summary>A formal deadline is the online check interval.</summary>
    public required string LeaseUntil { get; init; }
    public string? Signed { get; init; }
    /// <summary>Recording channel: issue | site | crypt-pro | recover.</summary>
    public string? Source { get; init; }
}
