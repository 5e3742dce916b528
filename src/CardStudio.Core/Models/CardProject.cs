/*
 * Groups a deck's blueprints, datasets and icon assets under one id and name; each list starts
 * empty.
 */
namespace CardStudio.Core.Models;

public sealed class CardProject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Untitled Deck";
    public List<Blueprint> Blueprints { get; set; } = new();
    public List<Dataset> Datasets { get; set; } = new();
    public List<IconAsset> Icons { get; set; } = new();
}
