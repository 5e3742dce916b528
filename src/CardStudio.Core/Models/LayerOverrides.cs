namespace CardStudio.Core.Models;

/// <summary>Sparse property overrides; a null property means "leave unchanged" during application.</summary>
public sealed class LayerOverrides
{
    /// <summary>
    /// Nullable types separate "not set" from false or zero, so Visible false or Opacity 0 still
    /// counts as an override.
    /// </summary>
    public bool? Visible { get; set; }
    public float? Opacity { get; set; }
    public string? FillHex { get; set; }
    public string? StrokeHex { get; set; }
    public string? TintHex { get; set; }
    public string? TextColorHex { get; set; }
    public float? FontSize { get; set; }
    public string? SourceOverride { get; set; }
}
