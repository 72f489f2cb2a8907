/*
 * Represents one node of a category tree whose links run both ways. AddChild sets the child's
 * parent and then appends it, which lets DisplayPath walk up the chain. The inbox and all-products
 * flags mark special nodes.
 */
using System.Collections.ObjectModel;

namespace PluginBrowser.ViewModels;

public sealed class CategoryNodeViewModel
{
    /// <summary>
    /// Gives the node a new random Guid; the other constructor keeps an existing identity.
    /// </summary>
    public CategoryNodeViewModel(string name, bool isInbox = false, bool isAllProducts = false)
        : this(Guid.NewGuid(), name, isInbox, isAllProducts)
    {
    }
    public CategoryNodeViewModel(Guid id, string name, bool isInbox = false, bool isAllProducts = false)
    {
        Id = id;
        Name = name;
        IsInbox = isInbox;
        IsAllProducts = isAllProducts;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsInbox { get; }
    public bool IsAllProducts { get; }
    public bool IsSpecialNode => IsInbox || IsAllProducts;
    public CategoryNodeViewModel? Parent { get; private set; }
    public ObservableCollection<CategoryNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Joins ancestor names from the root down; for example, a child "Reverb" under a root
    /// "Effects" gives "Effects / Reverb".
    /// </summary>
    public string DisplayPath => Parent is null ? Name : $"{Parent.DisplayPath} / {Name}";

    public void AddChild(CategoryNodeViewModel child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    public override string ToString() => Name;
}
