/*
 * Holds one node of the scene tree, either a whole scene or a block inside one. It carries its own
 * id, the id of its scene, an optional parent block id and a match mode that defaults to All.
 * Every value is set once in the constructor, and only the Children collection can change.
 * ToString returns Name.
 */
using System.Collections.ObjectModel;
using PluginBrowser.Models;

namespace PluginBrowser.ViewModels;

public sealed class SceneNodeViewModel
{
    /// <summary>
    /// The scene tree's FuncTreeDataTemplate in MainWindow reads this collection as the node's
    /// children, so adding to it grows the tree.
    /// </summary>
    public ObservableCollection<SceneNodeViewModel> Children { get; } = new();

    public SceneNodeViewModel(
        Guid id,
        SceneNodeKind kind,
        string name,
        Guid sceneId,
        Guid? parentBlockId = null,
        SceneBlockMatchMode matchMode = SceneBlockMatchMode.All)
    {
        Id = id;
        Kind = kind;
        Name = name;
        SceneId = sceneId;
        ParentBlockId = parentBlockId;
        MatchMode = matchMode;
    }

    public Guid Id { get; }
    public SceneNodeKind Kind { get; }
    public string Name { get; }
    public Guid SceneId { get; }
    public Guid? ParentBlockId { get; }
    public SceneBlockMatchMode MatchMode { get; }

    public override string ToString() => Name;
}
