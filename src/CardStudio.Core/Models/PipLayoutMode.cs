namespace CardStudio.Core.Models;

/// <summary>How a <see cref="PipRepeaterLayer"/>'s per-card pips are laid out inside its box.</summary>
public enum PipLayoutMode
{
    /// <summary>Straight horizontal row, left-aligned (Lord of the Rings boards).</summary>
    Row,
    /// <summary>Even spread along a downward-facing arc, centered (One Piece leader DON!! pool).</summary>
    Arc,
}
