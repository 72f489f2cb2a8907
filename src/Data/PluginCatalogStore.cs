using Microsoft.Data.Sqlite;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Data;

/// <summary>
/// The library, kept in one SQLite file under LocalApplicationData/SceneDeck.
/// </summary>
public sealed class PluginCatalogStore
{
    public string DatabasePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SceneDeck",
        "SceneDeck.db");

    public void Initialize() => throw new NotImplementedException();
    public void ResetDatabase() => throw new NotImplementedException();

    public IReadOnlyList<PluginProduct> LoadProducts() => throw new NotImplementedException();
    public Dictionary<Guid, HashSet<Guid>> LoadCategoryAssignments() => throw new NotImplementedException();
    public void UpsertScanResults(IReadOnlyList<PluginInstallation> installations) => throw new NotImplementedException();
    public void SavePluginMetadata(PluginProduct product) => throw new NotImplementedException();
    public Guid AddHostedProduct(Guid hostProductId, string name, string vendor) => throw new NotImplementedException();
    public void DeleteHostedProduct(Guid hostedProductId) => throw new NotImplementedException();
    public void MergeProducts(Guid sourceProductId, Guid targetProductId) => throw new NotImplementedException();
    public Guid? SplitInstallationToNewProduct(Guid productId, Guid installationId) => throw new NotImplementedException();

    public IReadOnlyList<CategoryNodeViewModel> LoadCategories() => throw new NotImplementedException();
    public void AddCategory(Guid id, Guid? parentId, string name) => throw new NotImplementedException();
    public void DeleteCategories(IReadOnlyCollection<Guid> categoryIds) => throw new NotImplementedException();
    public void SaveCategoryAssignment(Guid productId, Guid categoryId) => throw new NotImplementedException();
    public void DeleteCategoryAssignment(Guid productId, Guid categoryId) => throw new NotImplementedException();

    public IReadOnlyList<TagInfo> LoadTags() => throw new NotImplementedException();
    public IReadOnlyList<TagInfo> LoadProductTags(Guid productId) => throw new NotImplementedException();
    public TagInfo AddTagToProduct(Guid productId, string tagName) => throw new NotImplementedException();
    public void RemoveTagFromProduct(Guid productId, Guid tagId) => throw new NotImplementedException();

    public IReadOnlyList<PluginPresetInfo> LoadProductPresets(Guid productId) => throw new NotImplementedException();

    public IReadOnlyList<SceneInfo> LoadScenes() => throw new NotImplementedException();
    public IReadOnlyList<SceneBlockInfo> LoadSceneBlocks() => throw new NotImplementedException();
    public void AddScene(Guid sceneId, string name) => throw new NotImplementedException();
    public void SaveScene(Guid sceneId, string name, string description) => throw new NotImplementedException();
    public void AddSceneBlock(Guid blockId, Guid sceneId, Guid? parentBlockId, string name) => throw new NotImplementedException();
    public void SaveSceneBlockName(Guid blockId, string name) => throw new NotImplementedException();
    public void SaveSceneBlockMatchMode(Guid blockId, SceneBlockMatchMode matchMode) => throw new NotImplementedException();
    public void DeleteSceneNode(SceneNodeViewModel node) => throw new NotImplementedException();

    public IReadOnlyList<SceneRuleInfo> LoadSceneRules(Guid sceneBlockId) => throw new NotImplementedException();
    public Guid AddSceneRule(Guid sceneBlockId, SceneRuleKind kind, Guid targetId) => throw new NotImplementedException();
    public void AddSceneRule(Guid ruleId, Guid sceneBlockId, SceneRuleKind kind, Guid targetId) => throw new NotImplementedException();
    public void AddSceneProductPresetRule(Guid sceneBlockId, Guid productId, string presetName) => throw new NotImplementedException();
    public void DeleteSceneRule(Guid ruleId) => throw new NotImplementedException();

    public IReadOnlyList<DeckInfo> LoadDecks() => throw new NotImplementedException();
    public IReadOnlyList<DeckSceneInfo> LoadDeckScenes() => throw new NotImplementedException();
    public void AddDeck(Guid deckId, string name) => throw new NotImplementedException();
    public void SaveDeck(Guid deckId, string name, string description) => throw new NotImplementedException();
    public Guid AddSceneToDeck(Guid deckId, Guid sceneId) => throw new NotImplementedException();
    public void AddSceneToDeck(Guid deckSceneId, Guid deckId, Guid sceneId) => throw new NotImplementedException();
    public void MoveDeckScene(Guid deckSceneId, Guid deckId, int direction) => throw new NotImplementedException();
    public void DeleteDeckNode(DeckNodeViewModel node) => throw new NotImplementedException();

    public LibraryImportPreview PreviewLibraryImport(string filePath) => throw new NotImplementedException();
    public LibraryImportPreview ImportLibraryBackup(string filePath) => throw new NotImplementedException();
}
