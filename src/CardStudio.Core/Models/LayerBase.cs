using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

/// <summary>
/// Base of every card layer. Written and read as LayerBase, the "$type" discriminator brings back
/// the concrete class.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(ImageLayer), "image")]
[JsonDerivedType(typeof(NineSliceFrameLayer), "frame")]
[JsonDerivedType(typeof(ShapeBadgeLayer), "shape")]
[JsonDerivedType(typeof(DynamicTextLayer), "text")]
[JsonDerivedType(typeof(BarcodeQrLayer), "qr")]
[JsonDerivedType(typeof(PipRepeaterLayer), "pips")]
public abstract class LayerBase
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Layer";
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; } = 100;
    public float Height { get; set; } = 100;
    public float RotationDegrees { get; set; }
    public float Opacity { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public bool IsLocked { get; set; }
    public int ZIndex { get; set; }

    /// <summary>Layer property name → dataset column whose value sets it for each card. Read back
    /// into this dictionary, so its lookups keep ignoring case.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> DataBindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<StyleRule> Rules { get; set; } = new();

    [JsonIgnore]
    public abstract LayerType LayerType { get; }
}
