using System.Runtime.InteropServices;

namespace Daltarel.Core;

/// Итог пробы графики: годен, нет устройства, DirectX 12 слишком старый или не собрались шейдеры
/// (Error досказывает почему).
public abstract record GraphicsOutcome
{
    public bool IsOk => this is Ok;

    public sealed record Ok(string Device) : GraphicsOutcome;

    public sealed record NoDevice : GraphicsOutcome;

    public sealed record TooOld(IReadOnlyList<string> Names) : GraphicsOutcome;

    public sealed record CompilerFailed(string Error) : GraphicsOutcome;
}

/// Проба графики и тексты о её результате.
public static class GraphicsProbe
{
    /// Чистое решение без процесса: нет устройств — NoDevice, нет годных — TooOld, есть ошибка
    /// сборки шейдеров — CompilerFailed, иначе Ok с первым годным устройством.
    public static GraphicsOutcome Decide(IReadOnlyList<string> devices, IReadOnlyList<string> capable, string buildError) =>
        devices.Count == 0 ? new GraphicsOutcome.NoDevice() :
        capable.Count == 0 ? new GraphicsOutcome.TooOld(devices) :
        !string.IsNullOrEmpty(buildError) ? new GraphicsOutcome.CompilerFailed(buildError) :
        new GraphicsOutcome.Ok(capable[0]);

    /// Подставить строку устройств без живой пробы.
    public static void PretendDevices(string devices) => DevicesLine = devices;

    /// Живая проба через Native.GpuProbe; код 0 — годен, 1 — нет устройства, 2 — слишком старый,
    /// прочее — ошибка сборки шейдеров.
    public static GraphicsOutcome Run()
    {
        // The device line is recorded before the outcome is classified, so Diagnostics shows it
        // whatever the outcome.
        var (value, name, devLine, sample) = Native.GpuProbe();
        DevicesLine = devLine;
        // For example, "A; B" gives ["A", "B"]. An empty line gives no names, so TooOld can carry
        // an empty list.
        string[] devices = devLine.Split("; ", StringSplitOptions.RemoveEmptyEntries);
        // Any other code, including negative ones, is treated as a shader build failure carrying
        // the sample text.
        return value switch
        {
            0 => new GraphicsOutcome.Ok(name),
            1 => new GraphicsOutcome.NoDevice(),
            2 => new GraphicsOutcome.TooOld(devices),
            _ => new GraphicsOutcome.CompilerFailed(sample),
        };
    }

    /// Заголовок окна о проблеме; для годного итога — пусто.
    public static string Title(GraphicsOutcome o) => o is GraphicsOutcome.Ok ? ""
        : o is GraphicsOutcome.CompilerFailed ? Loc.T("graphics.buildFailed.title") : Loc.T("graphics.title");
    /// <summary>
    /// The singular key is used only for exactly one name. Names are joined with ", ", so ["A",
    /// "B"] gives "A, B".
    /// </summary>
    public static string Reason(GraphicsOutcome o) =>
        o is GraphicsOutcome.Ok ? ""
        : o is GraphicsOutcome.NoDevice ? Loc.T("graphics.win.noDevices")
        : o is GraphicsOutcome.TooOld t ? Loc.T(t.Names.Count == 1 ? "graphics.win.dx12.one" : "graphics.win.dx12.many",
              new Dictionary<string, object> { ["names"] = string.Join(", ", t.Names) })
        : Loc.T("graphics.win.buildFailed");

    /// Что нужно машине: при ошибке сборки шейдеров — совет с адресом для обратной связи.
    public static string Requirement(GraphicsOutcome o) => o is GraphicsOutcome.CompilerFailed
        ? Loc.T("graphics.buildFailed.advice", new Dictionary<string, object> { ["email"] = "feedback@app.example" })
        : Loc.T("graphics.win.requirement");

    /// Текст диагностики для копирования: версия, система, модель, устройства и ошибка шейдеров.
    public static string Diagnostics(GraphicsOutcome o, string? release, string? build, string windows, string? model)
    {
        // Before any probe or override, DevicesLine is empty and the no-DirectX-12 text is shown
        // instead.
        List<string> lines = new()
        {
            Loc.T("graphics.diag.version", new Dictionary<string, object> { ["release"] = release!, ["build"] = build! }),
            windows,
            Loc.T("graphics.diag.model", new Dictionary<string, object> { ["model"] = model ?? Loc.T("graphics.unknown") }),
            Loc.T("graphics.diag.graphics", new Dictionary<string, object> { ["names"] = DevicesLine.Length > 0 ? DevicesLine : Loc.T("graphics.win.noDx12") }),
        };
        // The shader error line is added only for CompilerFailed, and always last.
        if (o is GraphicsOutcome.CompilerFailed t) lines.Add(Loc.T("graphics.diag.shaders", new Dictionary<string, object> { ["error"] = t.Error }));
        // Lines are joined with "\n" on every platform.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Every outcome except Ok gets the same no-DirectX-12 text.
    /// </summary>
    public static string DeviceLine(GraphicsOutcome o) =>
        o is GraphicsOutcome.Ok ok ? ok.Device + " · DirectX 12" : Loc.T("graphics.win.noDx12");

    /// Строка о драйвере в «О программе»; без версии драйвера строки нет.
    public static string? DriverLine(string driver) =>
        string.IsNullOrEmpty(driver) ? null : Loc.T("about.win.driver", new Dictionary<string, object> { ["version"] = driver });

    /// <summary>
    /// This is shared static state. It starts empty, and the most recent Run or PretendDevices
    /// overwrites it.
    /// </summary>
    public static string DevicesLine { get; private set; } = "";
}
