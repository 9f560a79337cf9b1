namespace Daltarel.Core.Licensing;

public enum LicenseKind { Annual, Beta, Travel, Demo }

/// <summary>
/// None is the last member, so default(LicenseStatus) is Ok, not None.
/// </summary>
public enum LicenseStatus { Ok, NeedNetwork, Expired, Revoked, WrongMachine, None }

/// <summary>Where a license lives: whole-value reads and writes by key.</summary>
public interface ILicenseStorage
{
    string Read(string key);
    void Write(string key, string value);
}

public interface IDefaults
{
    string? Get(string key);
    void Set(string key, string value);
}

/// <summary>What a Latest check can come back with: an update, up to date, or a failed check.</summary>
public enum LatestKind { Update, UpToDate, Failed }

/// <summary>
/// There is no "no error" member. default(ActivateError) is UnknownCode.
/// </summary>
public enum ActivateError
{
    UnknownCode, SeatsFull, Expired, Revoked, TooManyTransfers, Offline, BadResponse,
}

/// <summary>What a release download failed by.</summary>
public enum DownloadError { BadUrl, Offline, NotAvailable, ChecksumMismatch, CannotSave }
