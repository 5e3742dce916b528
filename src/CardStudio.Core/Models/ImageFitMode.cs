namespace CardStudio.Core.Models;

/// <summary>How artwork is scaled to fit the layer's bounding rectangle.</summary>
public enum ImageFitMode
{
    /// <summary>Scale to cover the full rect, cropping overflow.</summary>
    Cover,
    /// <summary>Scale to fit entirely inside the rect (may leave transparent bars).</summary>
    Contain,
    /// <summary>Stretch to fill the rect, ignoring aspect ratio.</summary>
    Stretch
}
