namespace Daltarel.Core;

/// <summary>
/// Токены дизайна Daltarel — единственный источник цветов для UI.
/// </summary>
public sealed record AccentPalette(string Id, string NameKey,
    uint Accent, uint AccentSoft, uint AccentInk, uint PillAccent, uint LineAccent)
{
    /// <summary>Палитра по умолчанию — амбер.</summary>
    public static AccentPalette Amber => All[0];

    /// <summary>Все палитры акцента.</summary>
    public static readonly IReadOnlyList<AccentPalette> All = new AccentPalette[]
    {
        new("amber",    "accent.amber",    0xE8A33D, 0xB4813C, 0x201808, 0x322A1E, 0x6E5A33),
        new("tiffany",  "accent.tiffany",  0x0ABAB5, 0x0C9591, 0x011A19, 0x1F2C29, 0x105956),
        new("patina",   "accent.patina",   0x6CAFA6, 0x598D85, 0x0F1817, 0x282B28, 0x3A5550),
        new("heather",  "accent.heather",  0xA392CF, 0x8476A5, 0x17141D, 0x2D282B, 0x514861),
        new("chalk",    "accent.chalk",    0xD8D1C5, 0xADA79D, 0x1E1D1C, 0x312E2A, 0x67635D),
        new("grey",     "accent.grey",     0x9DA3A1, 0x7F8381, 0x161717, 0x2C2A27, 0x4E4F4D),
        new("graphite", "accent.graphite", 0x7A8280, 0x646A68, 0x111212, 0x2A2724, 0x3F4240),
    };

    /// <summary>Палитра по id; неизвестный id не валит интерфейс — возвращается амбер.</summary>
    public static AccentPalette Named(string id) =>
        All.FirstOrDefault(p => p.Id == id) ?? Amber;

    /// <summary>Название для пользователя — локализованное.</summary>
    public string Name => Loc.T(NameKey);

    /// <summary>Название и код палитры.</summary>
    public string Label => $"{Name} · #{Accent:X6}";
}
