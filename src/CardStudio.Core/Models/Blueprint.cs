/*
 * Describes one card template: its pixel sizes for the bleed, cut and safe areas, its DPI, a
 * background color and its layers. The size fields start as copies of the MpcPoker300 preset and
 * are replaced together by ApplyPreset.
 */
namespace CardStudio.Core.Models;

/// <summary>
/// A single card template. Canvas dimensions are sourced from a <see cref="PrintPreset"/>.
/// </summary>
public sealed class Blueprint
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Default Card";

    /// <summary>
    /// With these defaults a new blueprint is 822x1122 bleed, 750x1050 cut and 690x990 safe at 300
    /// DPI.
    /// </summary>
    public string PresetId { get; set; } = PrintPreset.MpcPoker300.Id;

    // Widths and Heights for each slice (sourced from PrintPreset).
    public int BleedWidthPx { get; set; } = PrintPreset.MpcPoker300.BleedWidthPx;
    public int BleedHeightPx { get; set; } = PrintPreset.MpcPoker300.BleedHeightPx;
    public int CutWidthPx { get; set; } = PrintPreset.MpcPoker300.CutWidthPx;
    public int CutHeightPx { get; set; } = PrintPreset.MpcPoker300.CutHeightPx;
    public int SafeWidthPx { get; set; } = PrintPreset.MpcPoker300.SafeWidthPx;
    public int SafeHeightPx { get; set; } = PrintPreset.MpcPoker300.SafeHeightPx;
    public int Dpi { get; set; } = PrintPreset.MpcPoker300.Dpi;

    public string BackgroundHex { get; set; } = "#0F172A";

    public List<LayerBase> Layers { get; set; } = new();

    /// <summary>
    /// Copies the id and every size field from the preset, leaving name, background and layers
    /// untouched.
    /// </summary>
    public void ApplyPreset(PrintPreset preset)
    {
        PresetId = preset.Id;
        BleedWidthPx = preset.BleedWidthPx;
        BleedHeightPx = preset.BleedHeightPx;
        CutWidthPx = preset.CutWidthPx;
        CutHeightPx = preset.CutHeightPx;
        SafeWidthPx = preset.SafeWidthPx;
        SafeHeightPx = preset.SafeHeightPx;
        Dpi = preset.Dpi;
    }
}
