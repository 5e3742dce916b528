namespace CardStudio.Core.Models;

/// <summary>Optional vector clip applied to artwork, driven by its own fit rect (e.g. portrait on the
/// art panel of a mid-reveal template).</summary>
public enum ImageMaskShape
{
    /// <summary>
    /// None is zero, so a new or unset mask value means no clip.
    /// </summary>
    None,
    /// <summary>Rounded rectangle using the layer's <see cref="ImageLayer.CornerRadius"/>.</summary>
    RoundedRectangle,
    /// <summary>Ellipse inscribed in the rect (square rect ⇒ circle).</summary>
    Circle,
    /// <summary>Pointy-top hexagon (MTG mid-reveal portrait silhouette).</summary>
    Hexagon
}
