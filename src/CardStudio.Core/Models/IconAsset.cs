namespace CardStudio.Core.Models;

/// <summary>An icon asset identified by a tag.</summary>
public sealed class IconAsset
{
    /// <summary>Tag matched by <see cref="PipRepeaterLayer.IconTag"/>, e.g. "star" or "crown".</summary>
    public string Tag { get; set; } = string.Empty;

    /// <summary>
    /// Nothing here keeps Tag unique across a project's Icons or checks that FilePath exists.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>Optional default tint.</summary>
    public string? DefaultTintHex { get; set; }
}
