/*
 * Horizontal alignment choices; declared order gives Left 0, Center 1, Right 2.
 */
namespace CardStudio.Core.Models;

public enum HorizontalAlign
{
    Left,
    Center,
    Right,
}
