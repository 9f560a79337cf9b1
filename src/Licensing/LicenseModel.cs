/*
 * Drives the licensing screens: it holds the license state, the demo session and update notices,
 * and raises Changed after each change so the view can redraw. Persisted state lives in
 * LicenseStore, network calls go through LicenseClient, and timestamps and release numbers go to
 * IDefaults. Actions usually follow one pattern: guard on Busy, set Busy and a progress Message,
 * notify, await the client, clear Busy, apply the answer through the store, then notify again.
 * Launch reads the stored token first and then checks online, every time for a demo and at most
 * daily otherwise. Update answers from checks feed NoteUpdate, which sets Pending and, at most
 * once a day, Banner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Daltarel.Core.Licensing;

/// <summary>
/// Состояние и действия лицензии, демо-режима и обновлений для интерфейса.
/// </summary>
public sealed class LicenseModel
{
    /// <summary>
    /// Keys in IDefaults; timestamps are written as round-trip "O" strings and read back with
    /// RoundtripKind.
    /// </summary>
    public const string LastCheckKey = "license.lastCheck";
    public const string DismissedKey = "update.dismissed";
    public const string BannerShownKey = "update.bannerShown";
    public const string SeenReleaseKey = "release.seen";

    public LicenseModel(LicenseStore store, LicenseClient client, UsageCounters usage,
        IDefaults defaults, string release, Func<DateTime>? clock = null)
    {
        _defaults = defaults;
        _now = clock;
        Store = store;
        Client = client;
        Usage = usage;
        Release = release;
        // Until Refresh, Launch or an apply runs, the state stays NoLicense and Checked stays
        // false.
        State = LicenseState.NoLicense;
        Input = "";
        Seats = Array.Empty<Seat>();
        DemoEmail = "";
    }

    public LicenseStore Store { get; }
    public LicenseClient Client { get; }
    public UsageCounters Usage { get; }
    public string Release { get; }

    private readonly IDefaults _defaults;
    private readonly Func<DateTime>? _now;
    /// <summary>
    /// Every time check and every stored timestamp goes through this, so an injected clock replaces
    /// UtcNow throughout the model.
    /// </summary>
    private DateTime Now => _now?.Invoke() ?? DateTime.UtcNow;

    /// <summary>Состояние изменилось: вью подписывается.</summary>
    public event Action? Changed;
    private void Notify() => Changed?.Invoke();

    /// <summary>Код этой машины.</summary>
    public string MachineCode => Store.Machine;

    public LicenseState State { get; private set; }
    /// <summary>Состояние уже хотя бы раз определено.</summary>
    public bool Checked { get; private set; }
    public bool Busy { get; private set; }
    public string? Message { get; set; }
    public string Input { get; set; }
    public IReadOnlyList<Seat> Seats { get; private set; }
    public bool SeatLost { get; private set; }
    public bool DemoSessionOk { get; private set; }
    public string DemoEmail { get; set; }
    public bool DemoConsent { get; set; }

    public bool IsDemo => State.Payload?.Kind == LicenseKind.Demo;
    /// <summary>Демо блокируется без подтверждённой сессии, остальное — без рабочей лицензии.</summary>
    public bool IsLocked => IsDemo ? !DemoSessionOk : !State.IsWorking;

    /// <summary>
    /// Recomputed on every read from State, SeatLost and the machine code.
    /// </summary>
    public GateStatus Status => GateWords.Status(State, SeatLost, MachineCode);

    public int? DemoDaysLeft
    {
        get
        {
            // Reading this calls Store.Today, which may move the stored day mark forward, so the
            // count follows the highest day seen rather than a clock set back; null when not a
            // demo or when License.Days gives no value.
            if (!IsDemo ||
                License.Days(Store.Today(Now), State.Payload!.Expires) is not { } days)
                return null;
            // An expired demo shows 0, never a negative count.
            return Math.Max(days, 0);
        }
    }

    /// <summary>
    /// No day count maps to 99, so it never counts as ending; 2 days or fewer does.
    /// </summary>
    public bool DemoEnding => (DemoDaysLeft ?? 99) <= 2;

    public string DemoBadge => DemoDaysLeft is { } d ? Loc.T("trial.badge.days", d) : Loc.T("trial.badge.short");

    /// <summary>
    /// ApplyDemoCheck assigns State directly in some branches and sets Checked itself there.
    /// </summary>
    private void Set(LicenseState s) { State = s; Checked = true; }

    public void Refresh()
    {
        Set(Store.Refresh(Now));
        Notify();
    }

    public async Task Launch()
    {
        // The stored token is re-read and re-verified first, so the view has a state before any
        // network call.
        Set(Store.Refresh(Now));
        Notify();
        // A demo is checked online at every launch; other licenses at most once per 24 hours, and
        // that check is started but not awaited.
        if (IsDemo) await DemoCheckOnLaunch();
        else MaybeCheckDaily();
    }

    public async Task ApplyText(string raw, string label, Loc.Lang lang)
    {
        var text = raw.Trim();
        // Blank input just clears the message.
        if (text.Length == 0)
        {
            Message = null;
            Notify();
            return;
        }
        // Код активации — не путать с ключом лицензии (оба «из букв и цифр»).
        if (License.ExtractToken(text) == null && ActivationCode.Parse(text) is { } code)
        {
            await Activate(code, label, lang);
            return;
        }
        var (st, err) = Store.Apply(text, Now);
        if (st != null)
        {
            Set(st);
            Input = "";
            // A token that parses but is not working, such as an expired one, is stored anyway and
            // its status title is shown.
            Message = st.IsWorking ? null : GateWords.Status(st, false, MachineCode).Title;
        }
        else
        {
            Message = GateWords.ParseError(err!.Value);
        }
        Notify();
    }

    public async Task Activate(string code, string label, Loc.Lang lang)
    {
        // A second call while a request runs returns without effect.
        if (Busy) return;
        Busy = true;
        Message = Loc.T("license.checkingCode");
        // Cleared up front so a seat list from an earlier SeatsFull answer is not shown during
        // this request.
        Seats = Array.Empty<Seat>();
        Notify();
        var (token, failure) = await Client.Activate(code, MachineCode, label, lang);
        // Cleared before applying, so the view is unblocked whichever branch follows.
        Busy = false;
        if (token is { } t)
        {
            var (st, err) = Store.Apply(t, Now);
            if (st != null)
            {
                Set(st);
                // A successful activation means this machine holds a seat again.
                SeatLost = false;
                Input = "";
                Message = st.IsWorking ? null : GateWords.Status(st, false, MachineCode).Title;
            }
            else
                Message = GateWords.ParseError(err!.Value);
        }
        else
        {
            if (failure!.Kind == ActivateError.SeatsFull)
                Seats = failure.Seats ?? Array.Empty<Seat>();
            Message = GateWords.ActivateError(failure);
        }
        Notify();
    }

    public async Task DeactivateThisMachine()
    {
        // Needs the id from the current payload; without one, or while busy, nothing happens.
        if (State.Payload?.Id is not { } id || Busy) return;
        Busy = true;
        Message = Loc.T("license.unlinking");
        Notify();
        var f = await Client.Deactivate(id, MachineCode);
        Busy = false;
        if (f == null)
        {
            // Clear removes both the token and any revoked marker, so the state falls back to
            // NoLicense, and the demo session flag is dropped with it.
            Store.Clear(Now);
            Set(Store.State);
            Seats = Array.Empty<Seat>();
            SeatLost = false;
            DemoSessionOk = false;
            Message = Loc.T("license.unlinked");
        }
        else
            Message = f.Kind == ActivateError.TooManyTransfers ? Loc.T("license.tooManyTransfers") : Loc.T("license.unlinkOffline");
        Notify();
    }

    public async Task DeactivateSeat(Seat seat, string code, string label, Loc.Lang lang)
    {
        if (Busy) return;
        Busy = true;
        Notify();
        // Frees another machine's seat under the current license id, or an empty id when there is
        // no payload.
        var f = await Client.Deactivate(State.Payload?.Id ?? "", seat.Machine);
        // Reset before calling Activate, whose own Busy guard would otherwise return at once.
        Busy = false;
        if (f != null)
        {
            Message = Loc.T("license.unlinkFailed");
            Notify();
            return;
        }
        Seats = Array.Empty<Seat>();
        // Once the seat is freed, activation is retried with the code; an unparseable code just
        // redraws with the cleared seat list.
        if (ActivationCode.Parse(code) is { } norm) await Activate(norm, label, lang);
        else Notify();
    }

    public bool CheckDue(bool force = false)
    {
        // Without a payload there is nothing to check, even when forced.
        if (State.Payload == null) return false;
        if (force) return true;
        if (DateTime.TryParse(_defaults.Get(LastCheckKey), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var last))
            return !((Now - last.ToUniversalTime()).TotalHours < 24);
        return true;
    }

    public void MaybeCheckDaily(bool force = false)
    {
        if (!CheckDue(force)) return;
        // Запоминаем саму попытку, а не ответ: отказавшей сети надо дать и новый срок.
        _defaults.Set(LastCheckKey, Now.ToString("O", CultureInfo.InvariantCulture));
        // Not awaited, so MaybeCheckDaily returns before the answer arrives.
        _ = RunCheck();
    }

    public async Task RunCheck()
    {
        if (State.Payload?.Id is not { } id) return;
        // Captured before the await, since the answer changes State and ApplyCheck needs the
        // status from before the check.
        var heldBack = State.Status == LicenseStatus.NeedNetwork;
        var r = await Client.Check(id, MachineCode, Release, Usage.QueryItems);
        // No answer leaves State and SeatLost as they were.
        if (r == null) return;
        ApplyCheck(r, heldBack);
    }

    /// <summary>Применяет ответ проверки лицензии. Ответ «unknown» после блокировки
    /// из-за сети означает, что место этой машины потеряно.</summary>
    public void ApplyCheck(CheckResponse r, bool wasBlockedByNetwork)
    {
        // Store.ApplyCheck acts on "ok" and "revoked"; for other statuses it returns the current
        // state unchanged.
        Set(Store.ApplyCheck(r, Now));
        // SeatLost is cleared by ok and set only by unknown after a network block; other answers
        // leave it as it was.
        if (r.Status == "ok") SeatLost = false;
        if (r.Status == "unknown" && wasBlockedByNetwork) SeatLost = true;
        // Update info in the answer may set Pending and Banner before the single Notify.
        NoteUpdate(r.Update);
        Notify();
    }

    /// <summary>Проверка демо-лицензии при запуске.</summary>
    public async Task DemoCheckOnLaunch()
    {
        // No payload id means no demo session.
        if (State.Payload?.Id is not { } id) { DemoSessionOk = false; Notify(); return; }
        ApplyDemoCheck(await Client.Check(id, MachineCode, Release, Usage.QueryItems));
    }

    /// <summary>Применяет ответ демо-проверки.</summary>
    /// <remarks>ok ⇒ сессия разрешена, если лицензия рабочая; нет ответа ⇒ рабочее демо
    /// становится NeedNetwork; expired ⇒ Expired; unknown ⇒ демо-лицензия удаляется.</remarks>
    public void ApplyDemoCheck(CheckResponse? r)
    {
        // Everything but "ok", including no answer, closes the demo session; other statuses such
        // as revoked do nothing more.
        if (r?.Status != "ok")
        {
            DemoSessionOk = false;
            // State changes in these branches are made only in memory; the next Refresh recomputes
            // them from storage.
            if (r?.Status == "expired" && State.Payload is { } p)
                State = new LicenseState(LicenseStatus.Expired, p);
            // A working demo with no answer becomes NeedNetwork; a demo that is not working keeps
            // its status.
            if (r == null && State is { Status: LicenseStatus.Ok } &&
                State.Payload is { Kind: LicenseKind.Demo } okP)
                State = new LicenseState(LicenseStatus.NeedNetwork, okP);
            if (r?.Status == "unknown" && IsDemo)
            {
                // The demo token is removed from storage, so the state falls back to NoLicense.
                Store.Clear(Now);
                State = Store.State;
                Message = Loc.T("trial.notFound");
            }
            // Set directly because State was assigned without Set above.
            Checked = true;
            Notify();
            return;
        }

        Set(Store.ApplyCheck(r, Now));
        // An ok answer allows the session only if the refreshed state is working, so ok for an
        // expired token still locks.
        DemoSessionOk = State.IsWorking;
        NoteUpdate(r.Update);
        Notify();
    }

    public async Task RetryDemo()
    {
        if (Busy || !IsDemo) return;
        Busy = true; Message = null; Notify();
        await DemoCheckOnLaunch();
        Busy = false;
        // The offline message appears only when the retry left the demo waiting for network; other
        // outcomes keep the message set by the check.
        if (!DemoSessionOk && State.Status == LicenseStatus.NeedNetwork)
            Message = Loc.T("gate.error.trialOffline");
        Notify();
    }

    public async Task StartDemo(Func<Task<string?>> graphicsRefusal, Loc.Lang lang)
    {
        if (Busy) return;
        Busy = true; Message = null; Notify();
        // Локальный отказ — демо не запрашиваем, показываем причину.
        if (await graphicsRefusal() is { } brakeReply)
        {
            // The callback returns a reason text to refuse locally, or null to go on; on refusal
            // no request is sent.
            Busy = false;
            Message = brakeReply;
            Notify();
            return;
        }
        var em = DemoEmail.Trim();
        // The email is sent only when non-blank, and consent is sent as true only together with an
        // email.
        var (start, failure) = await Client.StartDemo(MachineCode, Release,
            em.Length == 0 ? null : em, DemoConsent && em.Length > 0, lang);
        Busy = false;
        if (start == null)
        {
            Message = GateWords.DemoStartError(failure);
            Notify();
            return;
        }
        // The returned token is stored and verified like pasted text.
        var (st, err) = Store.Apply(start.Token, Now);
        if (st == null)
        {
            Message = GateWords.ParseError(err!.Value);
            Notify();
            return;
        }
        Set(st);
        Notify();
        // A fresh demo is confirmed online at once; DemoSessionOk decides whether it unlocks.
        await DemoCheckOnLaunch();
        // A generic message only when the check set none of its own.
        if (!DemoSessionOk && Message == null)
        {
            Message = Loc.T("trial.noLaunch");
            Notify();
        }
    }

    /// <summary>Диалог демо-режима уже показан в этом запуске (в памяти).</summary>
    public bool DemoSheetShown { get; set; }

    /// <summary>Пора показать диалог демо-режима.</summary>
    public bool DemoSheetDue => IsDemo && DemoSessionOk && !IsLocked && !DemoSheetShown;

    /// <summary>Известное более новое обновление.</summary>
    public UpdateInfo? Pending { get; private set; }
    /// <summary>Обновление, показываемое баннером.</summary>
    public UpdateInfo? Banner { get; private set; }
    public string? UpdateStatus { get; private set; }
    public bool UpdateBusy { get; private set; }
    /// <summary>
    /// Path from the last download result, set whatever its outcome.
    /// </summary>
    public string? Downloaded { get; private set; }

    /// <summary>Номер выпуска, уже закрытого пользователем (или 0).</summary>
    public int DismissedRelease
    {
        // A missing or unparseable value reads as 0.
        get => int.TryParse(_defaults.Get(DismissedKey), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) ? v : 0;
        set => _defaults.Set(DismissedKey, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Запоминает более новый выпуск; баннер — если выпуск не закрыт
    /// и баннер не показывался последние сутки.</summary>
    public void NoteUpdate(UpdateInfo? u)
    {
        // Only releases newer than the running one are noted; older or absent info leaves Pending
        // and Banner as they are.
        if (u == null || !UpdateCheck.IsNewer(u.Release, Release)) return;
        Pending = u;
        // A dismissed release stays Pending but gets no banner.
        if (u.Release == DismissedRelease) return;
        // The banner is held back for 24 hours after MarkBannerShown stored its time; a missing or
        // unparseable time allows it. An existing Banner is never cleared here, and callers raise
        // Changed.
        if (DateTime.TryParse(_defaults.Get(BannerShownKey), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var shown) &&
            (Now - shown.ToUniversalTime()).TotalHours < 24) return;
        Banner = u;
    }

    public void MarkBannerShown()
    {
        // Starts the 24-hour window that NoteUpdate checks.
        _defaults.Set(BannerShownKey, Now.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>Скрыть баннер, не закрывая выпуск навсегда.</summary>
    public void DismissBannerForNow()
    {
        // Keeps the update available for a manual download; raises no Changed, so the caller must
        // redraw.
        if (Banner is { } u) Pending = u;
        Banner = null;
    }

    public void DismissBanner()
    {
        // The stored number keeps NoteUpdate from showing a banner for that release again; a newer
        // release still shows.
        if (Banner is { } u) DismissedRelease = u.Release;
        Banner = null;
        Notify();
    }

    public async Task CheckUpdatesNow(Loc.Lang lang)
    {
        if (UpdateBusy) return;
        UpdateBusy = true;
        UpdateStatus = Loc.T("update.checking");
        Notify();
        var (kind, info) = await Client.Latest();
        UpdateBusy = false;
        // Failed means no answer; an answer without a newer release counts as up to date.
        if (kind == LatestKind.Failed)
            UpdateStatus = Loc.T("update.noAnswer");
        else if (info is not { } u || !UpdateCheck.IsNewer(u.Release, Release))
            UpdateStatus = Loc.T("update.latest");
        else
        {
            // A manual check sets Pending only; Banner is left untouched.
            Pending = u;
            // Notes are appended after a separator only when ShownNotes gives text for the
            // language.
            UpdateStatus = Loc.T("update.available", new Dictionary<string, object> { ["n"] = u.Release })
                           + (u.ShownNotes(lang) is { } n ? $" · {n}" : "");
        }
        Notify();
    }

    /// <summary>
    /// Скачивает обновление в указанный каталог.
    /// Возвращает путь к файлу или <c>null</c> при отказе.
    /// </summary>
    public async Task<string?> DownloadUpdate(string dir)
    {
        // Needs a pending update and no running check or download; otherwise returns null without
        // touching the status.
        if (Pending is not { } u || UpdateBusy) return null;
        UpdateBusy = true;
        UpdateStatus = Loc.T("update.downloading", new Dictionary<string, object> { ["n"] = u.Release });
        Notify();
        var r = await UpdateCheck.Download(Client, u, dir);
        UpdateBusy = false;
        // No error is success, a checksum mismatch is corruption, BadUrl and Offline share one
        // message, NotAvailable includes the server code, and any other error is a save failure.
        string message = r.Error switch
        {
            null => Loc.T("update.downloaded.win"),
            DownloadError.ChecksumMismatch => Loc.T("update.corrupt"),
            DownloadError.BadUrl or DownloadError.Offline => Loc.T("update.downloadFailed"),
            DownloadError.NotAvailable => Loc.T("update.missingOnServer",
                new Dictionary<string, object> { ["n"] = u.Release, ["code"] = r.Code }),
            _ => Loc.T("update.saveFailed"),
        };
        UpdateStatus = message;
        // Downloaded and the return value both take the result path, so view and caller see the
        // same path.
        Downloaded = r.Path;
        Notify();
        return r.Path;
    }

    /// <summary>Последний просмотренный номер выпуска (или 0).</summary>
    public int SeenRelease
    {
        // A missing or unparseable value reads as 0.
        get => int.TryParse(_defaults.Get(SeenReleaseKey), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) ? v : 0;
        set => _defaults.Set(SeenReleaseKey, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Решение о «Что нового» при запуске.
    /// </summary>
    public enum FirstRun { Nothing, MarkSilently, Show }

    /// <summary>
    /// Решение «что нового» по текущему и просмотренному выпускам и список промежуточных выпусков.
    /// </summary>
    public static (FirstRun Action, int[] Items) FirstRunWhatsNew(int current, int seen)
    {
        // No known current release: nothing to show.
        if (current <= 0) return (FirstRun.Nothing, Array.Empty<int>());
        // With nothing seen yet, the current release is recorded without showing notes.
        if (seen <= 0) return (FirstRun.MarkSilently, Array.Empty<int>());
        // Show lists only releases strictly between seen and current: seen 3, current 7 gives
        // Range(4, 3) = 4, 5, 6; seen 6, current 7 gives Show with an empty list.
        return current <= seen
            ? (FirstRun.Nothing, Array.Empty<int>())
            : (FirstRun.Show, Enumerable.Range(seen + 1, current - seen - 1).ToArray());
    }
}
