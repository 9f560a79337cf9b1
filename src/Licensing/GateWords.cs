/*
 * Turns license state and licensing failures into localized text for the license gate screen.
 * Status reads the seat-loss flag, the license status and the payload kind, and returns a
 * GateStatus that holds a title, a detail, whether an input field shows, its prompt, an action
 * label and an optional buy label. All text comes from Loc.T, with named arguments built by A.
 * SeatLabel makes a short device label from a hardware model and falls back to the computer name
 * when the model is a placeholder.
 */
namespace Daltarel.Core.Licensing;

/// <summary>
/// Buy is null when no purchase label is offered. In every case Status builds, InputPrompt is empty
/// when ShowsInput is false.
/// </summary>
public sealed record GateStatus(string Title, string Detail, bool ShowsInput, string InputPrompt, string Action, string? Buy);

public static class GateWords
{
    /// <summary>
    /// Builds the named-argument map that Loc.T takes. ToDictionary throws on duplicate names, so
    /// each call must pass distinct names.
    /// </summary>
    private static Dictionary<string, object> A(params (string Name, object Value)[] kv) =>
        kv.ToDictionary(x => x.Name, x => x.Value);

    public static string Price => Loc.T("gate.price");

    /// <summary>
    /// Re-reads Price on every access and passes it in as the "price" argument, so both values
    /// follow the current localization.
    /// </summary>
    public static string PriceFull => Loc.T("gate.priceFull", A(("price", Price)));

    /// <summary>
    /// Any kind other than Beta, Travel or Demo gets the annual title, including kinds added later.
    /// </summary>
    public static string KindTitle(LicenseKind k) => k switch
    {
        LicenseKind.Beta => Loc.T("gate.kind.beta"),
        LicenseKind.Travel => Loc.T("gate.kind.travel"),
        LicenseKind.Demo => Loc.T("gate.kind.demo"),
        _ => Loc.T("gate.kind.annual"),
    };

    /// <summary>
    /// Seat loss is checked before the payload is touched, so it wins over any license status. The
    /// machine argument is used only in the WrongMachine text.
    /// </summary>
    public static GateStatus Status(LicenseState state, bool seatLost, string machine)
    {
        if (seatLost)
            return new GateStatus(Loc.T("gate.seatLost.title"), Loc.T("gate.seatLost.detail"),
                ShowsInput: true, InputPrompt: Loc.T("gate.prompt.activationCode"),
                Action: Loc.T("gate.action.activate"), Buy: null);

        // p may be null here. It is dereferenced only inside branches that read it, so Revoked and
        // unlisted statuses work without a payload.
        var p = state.Payload!;
        var apply = Loc.T("gate.action.apply");
        switch (state.Status)
        {
            case LicenseStatus.Ok:
                // A running demo shows its end date and still offers code entry and a buy label,
                // unlike paid kinds.
                if (p.Kind == LicenseKind.Demo)
                    return new GateStatus(
                        Loc.T("gate.trial.until", A(("date", License.Shown(p.Expires)))),
                        Loc.T("gate.trial.detail", A(("price", PriceFull))),
                        ShowsInput: true, InputPrompt: Loc.T("gate.prompt.code"), Action: apply, Buy: Loc.T("gate.buy"));
                // An active paid license gets only a title naming the kind and date, with an empty
                // detail and no input.
                return new GateStatus(
                    Loc.T("gate.ok.until", A(("kind", KindTitle(p.Kind)), ("date", License.Shown(p.Expires)))),
                    "", ShowsInput: false, InputPrompt: "", Action: apply, Buy: null);

            case LicenseStatus.Expired:
                if (p.Kind == LicenseKind.Demo)
                    return new GateStatus(
                        Loc.T("gate.trial.over.title", A(("date", License.Shown(p.Expires)))),
                        Loc.T("gate.trial.over.detail", A(("price", PriceFull))),
                        ShowsInput: true, InputPrompt: Loc.T("gate.prompt.code"), Action: apply, Buy: Loc.T("gate.buy"));
                // An expired beta offers neither input nor a buy label, so the user can't renew it
                // from this screen.
                if (p.Kind == LicenseKind.Beta)
                    return new GateStatus(
                        Loc.T("gate.beta.over.title", A(("date", License.Shown(p.Expires)))),
                        Loc.T("gate.beta.over.detail"),
                        ShowsInput: false, InputPrompt: "", Action: apply, Buy: null);
                // Other expired kinds switch the action to renew, and their detail uses the bare
                // Price rather than PriceFull.
                return new GateStatus(
                    Loc.T("gate.expired.title", A(("date", License.Shown(p.Expires)))),
                    Loc.T("gate.expired.detail", A(("price", Price))),
                    ShowsInput: true, InputPrompt: Loc.T("gate.prompt.codeOrFile"),
                    Action: Loc.T("gate.action.renew"), Buy: Loc.T("gate.buy.renew"));

            // This guarded case must stay above the unguarded NeedNetwork case, or it would be
            // unreachable.
            case LicenseStatus.NeedNetwork when p.Kind == LicenseKind.Demo:
                return new GateStatus(
                    Loc.T("gate.trial.network.title"),
                    Loc.T("gate.trial.network.detail", A(("date", License.Shown(p.Expires)))),
                    ShowsInput: true, InputPrompt: Loc.T("gate.prompt.orFile"), Action: apply, Buy: null);

            case LicenseStatus.NeedNetwork:
                return new GateStatus(
                    Loc.T("gate.network.title"),
                    Loc.T("gate.network.detail", A(("date", License.Shown(p.Expires)))),
                    ShowsInput: true, InputPrompt: Loc.T("gate.prompt.freshFile"), Action: apply, Buy: null);

            case LicenseStatus.Revoked:
                return new GateStatus(
                    Loc.T("gate.revoked.title"),
                    Loc.T("gate.revoked.detail"),
                    ShowsInput: true, InputPrompt: Loc.T("gate.prompt.newFile"), Action: apply, Buy: null);

            // The detail shows the machine recorded in the license file next to the current
            // machine, so the user can compare them.
            case LicenseStatus.WrongMachine:
                return new GateStatus(
                    Loc.T("gate.wrongMachine.title"),
                    Loc.T("gate.wrongMachine.detail", A(("inFile", p.Machine), ("current", machine))),
                    ShowsInput: true, InputPrompt: Loc.T("gate.prompt.default"), Action: apply, Buy: null);

            // Covers every other status, such as having no license at all, and offers code entry
            // plus a buy label.
            default:
                return new GateStatus(
                    Loc.T("gate.none.title"),
                    Loc.T("gate.none.detail", A(("price", PriceFull))),
                    ShowsInput: true, InputPrompt: Loc.T("gate.prompt.code"), Action: apply, Buy: Loc.T("gate.buy"));
        }
    }

    /// <summary>Описание отказа разбора файла лицензии.</summary>
    public static string ParseError(LicenseParseError e) => e switch
    {
        LicenseParseError.NotFound => Loc.T("gate.parse.notFound"),
        LicenseParseError.Malformed => Loc.T("gate.parse.malformed"),
        LicenseParseError.BadSignature => Loc.T("gate.parse.badSignature"),
        LicenseParseError.BadPayload => Loc.T("gate.parse.badPayload"),
        _ => Loc.T("gate.parse.wrongProduct"),
    };

    /// <summary>Описание отказа активации экрана лицензии: сервер дал
    /// код отказа - текст подбирается по коду.</summary>
    public static string ActivateError(ActivateFailure e) => e.Kind switch
    {
        Daltarel.Core.Licensing.ActivateError.UnknownCode => Loc.T("gate.error.unknownCode"),
        Daltarel.Core.Licensing.ActivateError.SeatsFull => e.Seats is { Count: > 0 } ? Loc.T("gate.error.seatsFullCount", A(("n", e.Seats.Count))) : Loc.T("gate.error.seatsFull"),
        Daltarel.Core.Licensing.ActivateError.Expired => Loc.T("gate.error.expired"),
        Daltarel.Core.Licensing.ActivateError.Revoked => Loc.T("gate.error.revoked"),
        Daltarel.Core.Licensing.ActivateError.TooManyTransfers => Loc.T("gate.error.tooManyTransfers"),
        Daltarel.Core.Licensing.ActivateError.Offline => Loc.T("gate.error.offline"),
        _ => Loc.T("gate.error.badResponse"),
    };

    /// <summary>
    /// Placeholder model strings that SeatLabel matches as case-insensitive substrings anywhere in
    /// the model.
    /// </summary>
    public static readonly string[] FacelessModels =
    { "System Product Name", "To be filled by O.E.M.", "To Be Filled By O.E.M.",
      "Default string", "System Version", "All Series", "Not Applicable" };

    public static string SeatLabel(string model, string computerName)
    {
        // A null model gives a null m, which the IsNullOrEmpty check below catches.
        var m = model?.Trim();
        // For example, "  All Series  " trims to "All Series", which matches a placeholder, so the
        // computer name is used, while "Model X1" is kept as it is.
        var label = string.IsNullOrEmpty(m) || FacelessModels.Any(f => m.Contains(f, StringComparison.OrdinalIgnoreCase))
                      ? computerName : m;
        // Caps the label at 80 characters; a 100-character name keeps only its first 80.
        return label.Length <= 80 ? label : label[..80];
    }

    /// <summary>Ошибка запуска пробного периода.</summary>
    public static string DemoStartError(ActivateFailure e) => e.Kind switch
    {
        Daltarel.Core.Licensing.ActivateError.TooManyTransfers => Loc.T("gate.error.tooManyRequests"),
        Daltarel.Core.Licensing.ActivateError.Offline => Loc.T("gate.error.trialOffline"),
        _ => Loc.T("gate.error.trialFailed"),
    };
}
