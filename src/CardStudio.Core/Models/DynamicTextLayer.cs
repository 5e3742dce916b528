using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

/// <summary>
/// Text comes from TextTemplate filled from a dataset row. LayerType is fixed per class, so a
/// layer's kind never depends on stored JSON.
/// </summary>
public sealed class DynamicTextLayer : LayerBase
{
    // JsonIgnore: derived behavioral property, not a stored field — must not be deserialized.
    [JsonIgnore]
    public override LayerType LayerType => LayerType.DynamicText;

    /// <summary>Text template supporting <c>{ColumnName}</c> tokens.</summary>
    public string TextTemplate { get; set; } = "{Name}";

    public string FontFamily { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 36;
    /// <summary>
    /// Both sizes are floats. The defaults give AutoFit a range from 36 down to 16.
    /// </summary>
    public float MinFontSize { get; set; } = 16;
    public bool AutoFit { get; set; } = true;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public HorizontalAlign HorizontalAlign { get; set; }
    public VerticalAlign VerticalAlign { get; set; }
    public string TextColorHex { get; set; } = "#FFFFFF";
    public float LineHeightMultiplier { get; set; } = 1.2f;

    /// <summary>Optional text outline color (hex).</summary>
    public string? OutlineHex { get; set; }

    /// <summary>Outline stroke width.</summary>
    public float OutlineWidth { get; set; }

    /// <summary>Optional drop-shadow color (hex).</summary>
    public string? ShadowHex { get; set; }

    /// <summary>
    /// Offsets default to 2 even while ShadowHex is null.
    /// </summary>
    public float ShadowOffsetX { get; set; } = 2;
    public float ShadowOffsetY { get; set; } = 2;
}
