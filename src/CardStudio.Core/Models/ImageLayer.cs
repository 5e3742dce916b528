using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

/// <summary>A picture whose path comes from SourceTemplate filled from a dataset row.</summary>
public sealed class ImageLayer : LayerBase
{
    [JsonIgnore]
    public override LayerType LayerType => LayerType.Image;

    public string SourceTemplate { get; set; } = string.Empty;
    public ImageFitMode FitMode { get; set; }
    public ImageMaskShape MaskShape { get; set; }
    public float CornerRadius { get; set; }
    public string? TintHex { get; set; }

    /// <summary>Draws generated placeholder art while the picture is missing.</summary>
    public bool ShowPlaceholder { get; set; } = true;
}
