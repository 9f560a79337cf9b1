namespace Daltarel.Core.Licensing;

/// Lease or expiry warning with the days left; demo keys never get one.
public readonly record struct LicenseWarning(bool Lease, int DaysLeft);

/// License state on this machine: status plus the verified payload, if any.
public sealed record LicenseState(LicenseStatus Status, LicensePayload? Payload = null)
{
    /// <summary>True only when the status is Ok.</summary>
    public bool IsWorking => Status is LicenseStatus.Ok;

    /// <summary>No license installed. By design not Ok.</summary>
    public static readonly LicenseState NoLicense = new(LicenseStatus.None);
}
