namespace PluginBrowser.Models;

public sealed record TagInfo(Guid Id, string Name)
{
    public override string ToString() => Name;
}

public sealed record PluginPresetInfo(Guid Id, Guid ProductId, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// A rule of a scene block. A preset rule is a product rule that also names a preset.
/// </summary>
public sealed record SceneRuleInfo(Guid Id, Guid SceneBlockId, SceneRuleKind Kind, Guid TargetId, Guid? PresetId, string DisplayText)
{
    public SceneRuleBlockKind BlockKind => Kind == SceneRuleKind.ExcludeProduct ? SceneRuleBlockKind.Exclude : SceneRuleBlockKind.Block;

    public override string ToString() => DisplayText;
}

public sealed record SceneInfo(Guid Id, string Name, string Description);

public sealed record SceneBlockInfo(Guid Id, Guid SceneId, Guid? ParentBlockId, string Name, int SortOrder, SceneBlockMatchMode MatchMode);

public sealed record DeckInfo(Guid Id, string Name, string Description);

public sealed record DeckSceneInfo(Guid Id, Guid DeckId, Guid SceneId, string SceneName, int Position);

/// <summary>
/// Counts read from a library backup before it is imported (and what an import added).
/// </summary>
public sealed record LibraryImportPreview(
    int ProductCount,
    int MatchingProductCount,
    int NewProductCount,
    int InstallationCount,
    int CategoryCount,
    int TagCount,
    int SceneCount,
    int DeckCount);
