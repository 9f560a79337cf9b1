/*
 * Wraps the license site's HTTP API: license checks, latest-release lookup, activation,
 * deactivation, demo start, plus fetching release notes text and update downloads. Each network
 * method builds a request and passes it to Send, either directly or through Post for JSON bodies.
 * Send returns null on connection-level failures and otherwise returns the body with the status
 * for any status code. The static Parse* methods turn that body and status into a result or an
 * ActivateFailure, and each caller maps a null from Send to Offline, Failed or null. One
 * HttpClient with a 12-second timeout serves every call except Download.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Daltarel.Core.Licensing;

/// Daltarel License API client. All calls go directly to the site's /api/* endpoints.
/// Activation and demo POST bodies also carry the system fields (platform, os).
public sealed class LicenseClient
{
    /// <summary>
    /// Used as the default API base and as the prefix for every SiteUrl link, so links ignore any
    /// baseUri given to the constructor.
    /// </summary>
    public const string SiteRoot = "https://daltarel.example";
    private readonly HttpClient _http;
    private readonly Uri _base;

    public LicenseClient(Uri? baseUri = null, HttpMessageHandler? handler = null)
    {
        _base = baseUri ?? new Uri(SiteRoot + "/");
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        // A timeout surfaces as TaskCanceledException, which Send catches and turns into null, so
        // a slow server looks like being offline.
        _http.Timeout = TimeSpan.FromSeconds(12);
    }

    /// Language-matched site URL for purchase, deactivation, and releases links.
    public static string SiteUrl(string path, Loc.Lang lang) =>
        SiteRoot + (lang == Loc.Lang.En ? "/en/" : "/") + path.TrimStart('/');

    /// Current OS version for the system fields as Major.Minor.Build ("10.0.22631").
    public static string OsVersion
    {
        get
        {
            var v = Environment.OSVersion.Version;
            // Revision is dropped, so the result always has exactly three parts.
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// The client's system fields. Platform is always "windows".
    public static IEnumerable<(string, string)> SystemFields =>
    [
        ("platform", "windows"),
        ("os", OsVersion),
    ];

    /// <summary>
    /// Returns null both for invalid JSON and for valid JSON whose root is not an object, such as
    /// an array or a bare number.
    /// </summary>
    private static JsonObject? Obj(string body)
    {
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Yields only JSON strings: a number or boolean under the key, a missing key or a null node
    /// all give null.
    /// </summary>
    private static string? Str(JsonNode? n, string key) =>
        n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// The `update` block (see UpdateInfo) from /api/check (nested under "update") and /api/latest
    /// (top level). Null when any min_* key other than min_windows is present.
    public static UpdateInfo? ParseUpdate(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        // Besides the min_* rule, an update needs an integer release and string url and sha256.
        // For example, {"release":42,"url":"u","sha256":"h"} passes with all notes fields null,
        // while "release":"42" as a string is rejected.
        if (o.Any(kv => kv.Key.StartsWith("min_", StringComparison.Ordinal) && kv.Key != "min_windows")
            || o["release"] is not JsonValue r || !r.TryGetValue<int>(out var release)
            || Str(o, "url") is not string url || Str(o, "sha256") is not { } sha) return null;
        return new UpdateInfo
        {
            Release = release, Url = url, Sha256 = sha,
            Notes = Str(o, "notes"), NotesUrl = Str(o, "notes_url"),
            NotesEn = Str(o, "notes_en"), NotesUrlEn = Str(o, "notes_url_en"),
            MinWindows = Str(o, "min_windows"),
        };
    }

    public static CheckResponse? ParseCheck(string body, int status)
    {
        // A non-200 status, an unparsable body or a missing license.status all give null, which
        // Check's caller cannot tell apart from being offline.
        if (status != 200 || Obj(body) is not { } o || Str(o["license"], "status") is not { } licenseStatus) return null;
        return new CheckResponse(licenseStatus, Str(o["license"], "token"), ParseUpdate(o["update"]));
    }

    public static (LatestKind Kind, UpdateInfo? Info) ParseLatest(string body, int status)
    {
        if (status != 200) return (LatestKind.Failed, null);
        var o = Obj(body);
        // Top-level fields are tried first, then the nested "update" block. A 200 with an
        // unparsable body or no valid update is reported as UpToDate, not Failed.
        var u = ParseUpdate(o) ?? ParseUpdate(o?["update"]);
        return u is { } ? (LatestKind.Update, u) : (LatestKind.UpToDate, null);
    }

    public static (string? Token, ActivateFailure? Failure) ParseActivate(string body, int status)
    {
        var o = Obj(body);
        if (status == 200)
        {
            // A 200 counts as success only with a non-empty string token; an empty token becomes
            // BadResponse.
            return Str(o, "token") is { Length: > 0 } tok ? (tok, null) : (null, new ActivateFailure(ActivateError.BadResponse));
        }
        // Only seats_full carries extra data. Unrecognised or missing codes fall back on the
        // status: 503 with no body gives ServerError, and 404 with "error":"other" gives
        // BadResponse.
        var failure = Str(o, "error") switch
        {
            "unknown_code" => new ActivateFailure(ActivateError.UnknownCode),
            "expired" => new ActivateFailure(ActivateError.Expired),
            "revoked" => new ActivateFailure(ActivateError.Revoked),
            "too_many_transfers" => new ActivateFailure(ActivateError.TooManyTransfers),
            "seats_full" => new ActivateFailure(ActivateError.SeatsFull, ParseSeats(o?["machines"])),
            _ => new ActivateFailure(status >= 500 ? ActivateError.ServerError : ActivateError.BadResponse),
        };
        return (null, failure);
    }

    /// <summary>
    /// Anything that is not an array gives an empty list. Entries that are not objects or lack a
    /// string machine are skipped, and the other seat fields may be null.
    /// </summary>
    private static List<Seat> ParseSeats(JsonNode? n) => n is not JsonArray seats ? [] :
        [.. seats.OfType<JsonObject>().Where(o => Str(o, "machine") != null)
            .Select(o => new Seat(Str(o, "machine")!, Str(o, "label"), Str(o, "last_seen"), Str(o, "platform")))];

    public static (DemoStart? Result, ActivateFailure? Failure) ParseDemoStart(string body, int status)
    {
        var o = Obj(body);
        if (status == 200)
            return Str(o, "token") is { Length: > 0 } tok
                ? (new DemoStart(tok, Str(o, "expires") ?? "", Str(o, "started") ?? ""), null)
                : (null, new ActivateFailure(ActivateError.BadResponse));
        // Any 429 maps to TooManyTransfers, whatever the body says.
        if (status == 429) return (null, new ActivateFailure(ActivateError.TooManyTransfers));
        return (null, new ActivateFailure(status >= 500 ? ActivateError.ServerError : ActivateError.BadResponse));
    }

    public static ActivateFailure? ParseDeactivate(string body, int status)
    {
        var o = Obj(body);
        // Null means success and requires "ok" to be the JSON boolean true; a missing key or
        // "ok":"true" as a string gives BadResponse.
        if (status == 200)
            return o?["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok ? null : new ActivateFailure(ActivateError.BadResponse);
        return Str(o, "error") == "too_many_transfers" ? new ActivateFailure(ActivateError.TooManyTransfers)
            : new ActivateFailure(status >= 500 ? ActivateError.ServerError : ActivateError.BadResponse);
    }

    /// <summary>
    /// Both sides are percent-encoded, so ("a b","x&amp;y") becomes "a%20b=x%26y". The result has
    /// no leading '?', and empty input gives "".
    /// </summary>
    public static string Query(IEnumerable<(string Name, string Value)> items) => string.Join("&",
        items.Select(i => Uri.EscapeDataString(i.Name) + "=" + Uri.EscapeDataString(i.Value)));

    private async Task<(string Body, int Status)?> Send(HttpRequestMessage req)
    {
        // Only the listed exception types become null; any other exception propagates to the
        // caller.
        try
        {
            using var r = await _http.SendAsync(req).ConfigureAwait(false);
            // The response is disposed after its body is read; non-success statuses are returned
            // rather than thrown.
            return (await r.Content.ReadAsStringAsync().ConfigureAwait(false), (int)r.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException)
        {
            return null;  // offline / connection failure
        }
    }

    private Task<(string Body, int Status)?> Post(string path, JsonObject body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, path))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8),
        };
        // Replaces the text/plain type that StringContent sets by default.
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return Send(req);
    }

    /// <summary>
    /// Usage pairs are appended after id, machine and release, in the order given.
    /// </summary>
    public async Task<CheckResponse?> Check(string id, string machine, string release,
        IEnumerable<(string Name, string Value)> usage) =>
        (await Send(new HttpRequestMessage(HttpMethod.Get,
            new Uri(_base, "api/check?" + Query([("id", id), ("machine", machine), ("release", release), .. usage]))))
            .ConfigureAwait(false)) is var r && r is { } x ? ParseCheck(x.Body, x.Status) : null;

    public async Task<(LatestKind Kind, UpdateInfo? Info)> Latest() =>
        (await Send(new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "api/latest?platform=windows")))
            .ConfigureAwait(false)) is var r && r is { } x ? ParseLatest(x.Body, x.Status) : (LatestKind.Failed, null);

    /// The system fields (platform, os) added to a POST body.
    private static JsonObject WithSystem(JsonObject o)
    {
        // Mutates and returns the same object, overwriting any platform or os keys it already
        // holds.
        foreach (var (k, v) in SystemFields) o[k] = v;
        return o;
    }

    /// <summary>
    /// Carries the language code and the system fields; a null from Send becomes an Offline
    /// failure.
    /// </summary>
    public async Task<(string? Token, ActivateFailure? Failure)> Activate(string code, string machine, string label, Loc.Lang lang) =>
        (await Post("api/activate", WithSystem(new JsonObject
        {
            ["code"] = code, ["machine"] = machine, ["label"] = label, ["lang"] = Loc.Code(lang),
        })).ConfigureAwait(false)) is var r && r is { } x ? ParseActivate(x.Body, x.Status) : (null, new ActivateFailure(ActivateError.Offline));

    /// <summary>
    /// Unlike activation and demo start, this body has no system fields. A null result means the
    /// machine was released.
    /// </summary>
    public async Task<ActivateFailure?> Deactivate(string id, string machine) =>
        (await Post("api/deactivate", new JsonObject { ["id"] = id, ["machine"] = machine }).ConfigureAwait(false))
            is var r && r is { } x ? ParseDeactivate(x.Body, x.Status) : new ActivateFailure(ActivateError.Offline);

    public static JsonObject DemoBody(string machine, string release, string email, bool consent, Loc.Lang lang)
    {
        var o = WithSystem(new JsonObject { ["machine"] = machine, ["release"] = release, ["lang"] = Loc.Code(lang) });
        // Email and consent are sent together or not at all: consent without an email, or an email
        // without consent, sends neither key.
        if (consent && !string.IsNullOrEmpty(email)) { o["email"] = email; o["consent"] = true; }
        return o;
    }

    /// <summary>
    /// A null from Send becomes an Offline failure; otherwise ParseDemoStart handles the status and
    /// body.
    /// </summary>
    public async Task<(DemoStart? Result, ActivateFailure? Failure)> StartDemo(string machine, string release, string email, bool consent, Loc.Lang lang) =>
        (await Post("api/demo/start", DemoBody(machine, release, email, consent, lang)).ConfigureAwait(false))
            is var r && r is { } x ? ParseDemoStart(x.Body, x.Status) : (null, new ActivateFailure(ActivateError.Offline));

    /// <summary>
    /// Only a 200 yields text. Other statuses and network failures give null, and the URL is used
    /// as given rather than resolved against the base.
    /// </summary>
    public async Task<string?> FetchText(string url) =>
        (await Send(new HttpRequestMessage(HttpMethod.Get, url)).ConfigureAwait(false)) is { Status: 200 } r ? r.Body : null;

    /// <summary>
    /// SiteUrl trims the leading slash, so release 42 in English gives SiteRoot +
    /// "/en/releases/windows/42.md".
    /// </summary>
    public static string NotesMdUrl(int release, Loc.Lang lang) => SiteUrl($"/releases/windows/{release}.md", lang);
    public static string NotesPageUrl(int release, Loc.Lang lang) => SiteUrl($"/releases/windows/{release}", lang);

    /// Update asset download with a 10-minute timeout so large installers finish.
    /// Null on network failure.
    public async Task<(byte[] Bytes, int Status)?> Download(string url)
    {
        // UriFormatException is also caught because GetAsync parses the url string, so a malformed
        // URL gives null like a network failure.
        try
        {
            // A fresh client is created and disposed per call and does not use the handler passed
            // to the constructor.
            using var fileClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var r = await fileClient.GetAsync(url).ConfigureAwait(false);
            // Non-success statuses still return their bytes with the status, so callers must check
            // the status before using the file.
            return (await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false), (int)r.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }
}
