namespace CardStudio.Core.Models;

/// <summary>
/// Physical specifications for a Blueprint's widths and heights.
/// Common card sizes at print resolutions (e.g. 822x1122 at 300 DPI).
/// </summary>
public sealed record PrintPreset(
    string Id,
    string Name,
    int BleedWidthPx,
    int BleedHeightPx,
    int CutWidthPx,
    int CutHeightPx,
    int SafeWidthPx,
    int SafeHeightPx,
    int Dpi)
{
    // MakePlayingCards (MPC)
    public static readonly PrintPreset MpcPoker300 = new PrintPreset("MPC_POKER_300", "Poker (2.5\" × 3.5\", 300 DPI)", 822, 1122, 750, 1050, 690, 990, 300);
    /// <summary>
    /// Every dimension is exactly double MpcPoker300 (822 → 1644, 750 → 1500), so the physical card
    /// size stays the same at 600 DPI.
    /// </summary>
    public static readonly PrintPreset MpcPoker600 = new PrintPreset("MPC_POKER_600", "Poker (2.5\" × 3.5\", 600 DPI)", 1644, 2244, 1500, 2100, 1380, 1980, 600);

    // The Game Crafter (TGC)
    public static readonly PrintPreset TgcPoker300 = new PrintPreset("TGC_POKER_300", "The Game Crafter Poker (300 DPI)", 825, 1125, 750, 1050, 690, 990, 300);

    // Bridge (57mm × 88.9mm) at 300 DPI
    public static readonly PrintPreset Bridge300 = new PrintPreset("BRIDGE_300", "Bridge (57 × 88.9 mm, 300 DPI)", 747, 1122, 675, 1050, 615, 990, 300);

    // Tarot (70mm × 120mm) at 300 DPI
    public static readonly PrintPreset MpcTarot300 = new PrintPreset("MPC_TAROT_300", "Tarot (70 × 120 mm, 300 DPI)", 897, 1497, 825, 1425, 765, 1365, 300);

    // Mini Cards (44mm × 63mm) at 300 DPI
    public static readonly PrintPreset MpcMini300 = new PrintPreset("MPC_MINI_300", "Mini US / Euro (44 × 63 mm, 300 DPI)", 597, 822, 525, 750, 465, 690, 300);

    // Square Tiles (70mm × 70mm) at 300 DPI
    public static readonly PrintPreset SquareTile70 = new PrintPreset("TILE_70MM_300", "Square Tile (70 × 70 mm, 300 DPI)", 897, 897, 827, 827, 767, 767, 300);
    /// <summary>
    /// Square tiles use a bleed of 70 px over cut (661 − 591) instead of the poker presets' 72 (822
    /// − 750). Safe is still 60 px under cut.
    /// </summary>
    public static readonly PrintPreset SquareTile50 = new PrintPreset("TILE_50MM_300", "Square Token (50 × 50 mm, 300 DPI)", 661, 661, 591, 591, 531, 531, 300);

    /// <summary>
    /// Only presets listed here can be found by GetById. A preset declared above but left out of
    /// this list falls back to MpcPoker300.
    /// </summary>
    public static IReadOnlyList<PrintPreset> All { get; } = [
        MpcPoker300,
        MpcPoker600,
        TgcPoker300,
        Bridge300,
        MpcTarot300,
        MpcMini300,
        SquareTile70,
        SquareTile50
    ];

    /// <summary>
    /// Matching ignores case. An unknown or null id returns MpcPoker300 instead of throwing, so
    /// callers cannot tell a miss from a real match.
    /// </summary>
    public static PrintPreset GetById(string id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) ?? MpcPoker300;
}
