/*
 * Enumerations naming the kinds of card layer and their image fit, mask shape, badge shape, pip
 * layout and text alignment choices.
 */
namespace CardStudio.Core.Models;

public enum LayerType
{
    Image,
    NineSliceFrame,
    ShapeBadge,
    DynamicText,
    BarcodeQr,
    PipRepeater
}

public enum ImageFitMode { Cover, Contain, Stretch }
public enum ImageMaskShape { None, RoundedRectangle, Circle, Hexagon }
public enum ShapeKind { Rectangle, RoundedRectangle, Ellipse, Hexagon }

public enum PipLayoutMode { Row, Arc }

public enum HorizontalAlign { Left, Center, Right }
public enum VerticalAlign { Top, Middle, Bottom }
