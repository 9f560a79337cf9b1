/*
 * Gathers the interface colours as packed 24-bit constants, one per role. They cover backgrounds
 * for title bar, toolbar, tables, cells, panels, cards and pills, plus selection and cursor fills,
 * lines, text levels and status colours.
 */
namespace Daltarel.Core;

/// <summary>Interface colours as 0xRRGGBB.</summary>
public static class Theme
{
    public const uint Bg = 0x151311u;
    public const uint Titlebar = 0x191714u;
    /// <summary>
    /// Toolbar and Panel share one value but stay separate constants, so either can change alone.
    /// </summary>
    public const uint Toolbar = 0x171512u;
    public const uint Table = 0x100F0Du;
    public const uint TableDeep = 0x0B0A09u;
    /// <summary>
    /// GridCell repeats Table's value.
    /// </summary>
    public const uint GridCell = 0x100F0Du;
    public const uint SelectionFill = 0x2B2824u;
    public const uint CursorFill = 0x3A3630u;
    public const uint Panel = 0x171512u;
    public const uint Card = 0x1C1916u;
    public const uint CardActive = 0x1E1A15u;
    public const uint Pill = 0x211E1Bu;
    public const uint PillActive = 0x322D28u;
    public const uint Line = 0x262220u;
    public const uint LineStrong = 0x2A2622u;
    public const uint Text = 0xECE7DFu;
    public const uint Cursor = 0xECE7DFu;
    public const uint TextSoft = 0xC9C2B6u;
    public const uint Label = 0xA79E92u;
    public const uint Muted = 0x8B857Cu;
    public const uint Dim = 0x6E675Cu;
    public const uint WarnText = 0xE5D9B8u;
    public const uint Reject = 0xCF4B3Du;
    public const uint Ok = 0x5E9E63u;
    public const uint Warn = 0xD8A03Au;
    public const uint DiagBox = 0x141110u;
}
