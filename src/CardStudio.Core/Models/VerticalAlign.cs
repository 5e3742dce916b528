/*
 * Vertical alignment choices; declared order gives Top 0, Middle 1, Bottom 2.
 */
namespace CardStudio.Core.Models;

public enum VerticalAlign
{
    Top,
    Middle,
    Bottom,
}
