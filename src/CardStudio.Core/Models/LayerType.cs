namespace CardStudio.Core.Models;

/// <summary>
/// Discriminant for the concrete <see cref="LayerBase"/> subclass.
/// </summary>
public enum LayerType
{
    /// <summary>
    /// Values are positional, so reordering them changes the number each one maps to.
    /// </summary>
    Image,
    NineSliceFrame,
    ShapeBadge,
    DynamicText,
    BarcodeQr,
    PipRepeater
}
