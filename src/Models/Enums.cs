namespace PluginBrowser.Models;

/// <summary>
/// Which operating system's default plug-in folders a scan reads; CurrentOS follows the running system.
/// </summary>
public enum ScanProfile
{
    CurrentOS,
    Windows,
    MacOS,
    Linux
}

public enum ProductVisibilityFilter
{
    Visible,
    VisibleAndHidden,
    HiddenOnly
}

/// <summary>
/// What feeds the product list: the whole library, the category tree, a scene or a deck.
/// </summary>
public enum ProductListSource
{
    All,
    Library,
    Scene,
    Deck
}

public enum InspectorContextKind
{
    None,
    Product,
    Category,
    Scene,
    SceneBlock,
    Deck,
    DeckScene,
    BatchSuggestions
}

/// <summary>
/// All: a product must match every selecting rule of the block; Or: any one of them.
/// </summary>
public enum SceneBlockMatchMode
{
    All,
    Or
}

public enum SceneRuleKind
{
    IncludeCategory,
    IncludeTag,
    IncludeProduct,
    ExcludeProduct
}

/// <summary>
/// Block rules select products (category, tag, product, preset); Exclude rules remove them.
/// </summary>
public enum SceneRuleBlockKind
{
    Block,
    Exclude,
    Include
}
