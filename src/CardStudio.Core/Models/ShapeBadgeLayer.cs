using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

/// <summary>A filled vector shape with an optional outline.</summary>
public sealed class ShapeBadgeLayer : LayerBase
{
    [JsonIgnore]
    public override LayerType LayerType => LayerType.ShapeBadge;

    public ShapeKind Shape { get; set; }
    public float CornerRadius { get; set; }
    public string FillHex { get; set; } = "#334155";
    public string? StrokeHex { get; set; }
    public float StrokeWidth { get; set; }
}
