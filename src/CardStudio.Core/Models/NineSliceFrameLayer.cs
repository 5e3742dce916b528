using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

/// <summary>A frame stretched by its nine slices; FrameSource is a file path or a builtin:// key.</summary>
public sealed class NineSliceFrameLayer : LayerBase
{
    [JsonIgnore]
    public override LayerType LayerType => LayerType.NineSliceFrame;

    public string FrameSource { get; set; } = "builtin://scifi_cyber";
    public string? TintHex { get; set; }
    public float SliceLeft { get; set; } = 48;
    public float SliceTop { get; set; } = 48;
    public float SliceRight { get; set; } = 48;
    public float SliceBottom { get; set; } = 48;
}
