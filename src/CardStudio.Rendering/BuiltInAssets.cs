namespace CardStudio.Rendering;

/// <summary>
/// The icons that text ([tag]) and pips can name without importing one. Their artwork is missing:
/// every tag shares one plain placeholder shape, drawn in the tint of its use.
/// </summary>
public static class BuiltInIcons
{
    private const string PlaceholderSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" viewBox=\"0 0 64 64\"><circle cx=\"32\" cy=\"32\" r=\"28\" fill=\"#FFFFFF\"/></svg>";

    public static IReadOnlyDictionary<string, string> All { get; } = new[]
    {
        "star", "crown", "gem", "fire", "shield", "book", "bolt", "poison", "eye",
        "mana", "clock", "arrow", "sword", "heart", "coin", "leaf", "skull", "gear",
    }.ToDictionary(tag => tag, _ => PlaceholderSvg, StringComparer.OrdinalIgnoreCase);

    public static string? Resolve(string tag) => All.GetValueOrDefault(tag);
}

/// <summary>
/// The frames a frame layer can name as "builtin://name". Their artwork is missing: every key shares
/// one plain placeholder outline.
/// </summary>
public static class BuiltInFrames
{
    private const string PlaceholderSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"750\" height=\"1050\" viewBox=\"0 0 750 1050\"><rect x=\"12\" y=\"12\" width=\"726\" height=\"1026\" rx=\"36\" fill=\"none\" stroke=\"#FFFFFF\" stroke-width=\"24\"/></svg>";

    public static IReadOnlyDictionary<string, string> All { get; } = new[]
    {
        "builtin://scifi_cyber", "builtin://cyber_hud", "builtin://rpg_parchment", "builtin://square_tile",
    }.ToDictionary(key => key, _ => PlaceholderSvg, StringComparer.OrdinalIgnoreCase);

    public static string? Resolve(string source) => All.GetValueOrDefault(source);
}
