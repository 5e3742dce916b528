namespace CardStudio.Core.Models;

/// <summary>Vector primitive geometry used for stat badges and icons.</summary>
public enum ShapeKind
{
    /// <summary>
    /// Rectangle is zero, so an unset shape kind defaults to it.
    /// </summary>
    Rectangle,
    RoundedRectangle,
    Ellipse,
    /// <summary>Pointy-top regular hexagon filling the layer rect.</summary>
    Hexagon,
    /// <summary>Five-pointed star filling the layer rect.</summary>
    Star
}
