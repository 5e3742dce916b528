using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

/// <summary>
/// The pip count comes from CountTemplate, capped by MaxPips. The default template expects a Stars
/// column.
/// </summary>
public sealed class PipRepeaterLayer : LayerBase
{
    [JsonIgnore]
    public override LayerType LayerType => LayerType.PipRepeater;

    public string IconTag { get; set; } = "star";

    /// <summary>Template driving how many pips are drawn.</summary>
    public string CountTemplate { get; set; } = "{Stars}";

    /// <summary>Maximum number of pips to draw.</summary>
    public int MaxPips { get; set; } = 8;

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public PipLayoutMode LayoutMode { get; set; }
    public float PipSize { get; set; } = 32;
    public float PipSpacing { get; set; } = 6;
    public string TintHex { get; set; } = "#FACC15";
}
