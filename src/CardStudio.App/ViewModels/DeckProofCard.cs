using Avalonia.Media.Imaging;

namespace CardStudio.App.ViewModels;

/// <summary>
/// One cell of the Deck Proof thumbnail grid: the card's row, a
/// raster snapshot of its front, the title shown under it, and whether the
/// card has a data problem worth flagging.
/// </summary>
public sealed record DeckProofCard(
    EditableCardRow Row,
    Bitmap Thumbnail,
    string Title,
    bool HasProblem);
