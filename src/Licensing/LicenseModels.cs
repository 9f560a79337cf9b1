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
    UnknownCode, SeatsFull, Expired, Revoked, TooManyTransfers, Offline, BadResponse, ServerError,
}


/// <summary>One machine holding a seat of a licence, as the server lists it.</summary>
public sealed record Seat(string Machine, string? Label, string? LastSeen, string? Platform);

/// <summary>Why the server refused; Seats lists the taken seats when they are full.</summary>
public sealed record ActivateFailure(ActivateError Kind, IReadOnlyList<Seat>? Seats = null);

/// <summary>A started trial: its token and dates as the server sent them.</summary>
public sealed record DemoStart(string Token, string Expires, string Started);

/// <summary>The answer of api/check: the licence status, a fresh token, an update.</summary>
public sealed record CheckResponse(string Status, string? Token, UpdateInfo? Update);

/// <summary>A release the server offers, with its notes in Russian and English.</summary>
public sealed record UpdateInfo
{
    public required int Release { get; init; }
    public required string Url { get; init; }
    public required string Sha256 { get; init; }
    public string? Notes { get; init; }
    public string? NotesUrl { get; init; }
    public string? NotesEn { get; init; }
    public string? NotesUrlEn { get; init; }
    public string? MinWindows { get; init; }

    /// <summary>The notes in the language, English falling back to the Russian, as Loc.Pick.</summary>
    public string? ShownNotes(Loc.Lang lang) => lang == Loc.Lang.En ? NotesEn ?? Notes : Notes;
}
