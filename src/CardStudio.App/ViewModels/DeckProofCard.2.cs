using Avalonia.Media.Imaging;
using CardStudio.Data.Editing;

namespace CardStudio.App.ViewModels;

/// <summary>One card in the deck proof.</summary>
/// <param name="Row">The card's source record.</param>
/// <param name="Thumbnail">The card's artwork, or <see langword="null"/> when there is none.</param>
/// <param name="Title">The card's name for display.</param>
public sealed record DeckProofCard(EditableCardRow Row, Bitmap? Thumbnail, string Title);
