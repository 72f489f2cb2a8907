/*
 * Describes one node of a deck tree: its kind, the deck it belongs to, and an optional scene id
 * and description. Apart from IsExpanded and the Children collection, every value is fixed at
 * construction.
 */
using System.Collections.ObjectModel;

namespace PluginBrowser.ViewModels;

public sealed class DeckNodeViewModel
{
    public DeckNodeViewModel(Guid id, DeckNodeKind kind, string name, Guid deckId, Guid? sceneId = null, string? description = null)
    {
        Id = id;
        Kind = kind;
        Name = name;
        DeckId = deckId;
        SceneId = sceneId;
        Description = description;
    }

    public Guid Id { get; }
    public DeckNodeKind Kind { get; }
    public string Name { get; }
    public Guid DeckId { get; }
    public Guid? SceneId { get; }
    public string? Description { get; }
    public bool IsExpanded { get; set; }
    public ObservableCollection<DeckNodeViewModel> Children { get; } = new();

    public override string ToString() => Name;
}
