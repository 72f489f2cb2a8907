/*
 * Handles the editing commands of the main window: removing categories, assigning tags, adding and
 * removing hosted content, building scenes, scene blocks and decks, removing scene rules, and
 * jumping to a product's details. Most edits follow the same order. The catalog store is written
 * first. The in-memory per-product caches (`_productCategoryIds`, `_productTagIds`) are then
 * updated, the affected tree is reloaded, and the item is reselected by id. Where an edit can be
 * reversed, an `UndoAction` is pushed whose undo and redo closures capture plain ids and names and
 * replay the change through the `...ByIdAndRefresh` helpers. `UndoLastAction` and `RedoLastAction`
 * move actions between `_undoStack` and `_redoStack`, so an action is only ever on one stack at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Models;
using PluginBrowser.Services;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Special nodes are rejected before the selection changes. A real category becomes
    /// `SelectedCategory` as a side effect, so that the command below can act on it.
    /// </summary>
    public void RemoveCategory(CategoryNodeViewModel category)
    {
        if (category.IsSpecialNode)
        {
            return;
        }

        SelectedCategory = category;
        RemoveSelectedCategory();
    }

    [RelayCommand]
    private void RemoveSelectedCategory()
    {
        // The guard is repeated here because the command can also be invoked without going through
        // `RemoveCategory`.
        if (SelectedCategory == null || SelectedCategory.IsSpecialNode)
        {
            return;
        }

        var category = SelectedCategory;
        // The path is read before deletion so the status message can still name the category once
        // it is gone from the store.
        var categoryPath = SelectedCategory.DisplayPath;
        // The ids are materialized once, so the store delete, the cache cleanup and the undo
        // action all use exactly the same set of ids.
        var descendantIds = GetDescendantCategoryIds(category).ToList();
        // The undo action is built before `DeleteCategories` runs, so anything it reads is taken
        // while the categories still exist in the store.
        var undo = CreateDeleteCategoryUndoAction(category, descendantIds);
        _catalogStore.DeleteCategories(descendantIds);

        // Deleted category ids are stripped from every product's cached category set, so no cached
        // assignment points at a category the store no longer has.
        foreach (var productCategorySet in _productCategoryIds.Values)
        {
            productCategorySet.ExceptWith(descendantIds);
        }

        // The undo entry is pushed only after the store delete returns, so a delete that throws
        // leaves no undo entry behind.
        PushUndoAction(undo);
        LoadCategoriesFromStore();
        // The removed category can no longer be selected, so the selection falls back to the first
        // category (or null if there are none). The assignment picker falls back in the same way.
        SelectedCategory = Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault();
        RefreshFilteredPlugins();
        RefreshSelectedPluginCategories();
        StatusText = $"Removed category {categoryPath}. Use Edit > {UndoLastActionText} to restore it.";
    }

    [RelayCommand]
    private void RemoveSelectedPluginFromCategory()
    {
        if (SelectedPlugin == null || RemovalCategory == null)
        {
            return;
        }

        RemovePluginFromCategory(SelectedPlugin, RemovalCategory);
    }

    [RelayCommand(CanExecute = nameof(CanUndoLastAction))]
    private void UndoLastAction()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }

        // The action is popped before `Undo` runs. If `Undo` throws, the action is on neither
        // stack. On success it moves to the redo stack, so `RedoLastAction` can replay it.
        var action = _undoStack.Pop();
        action.Undo();
        _redoStack.Push(action);
        // Runs after both stacks have changed, so anything recomputed from them sees the final
        // counts.
        NotifyUndoRedoChanged();
        StatusText = $"Undid {action.Description}.";
    }

    [RelayCommand(CanExecute = nameof(CanRedoLastAction))]
    private void RedoLastAction()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }

        var action = _redoStack.Pop();
        action.Redo();
        _undoStack.Push(action);
        NotifyUndoRedoChanged();
        StatusText = $"Redid {action.Description}.";
    }

    [RelayCommand(CanExecute = nameof(CanAddTagToSelectedPlugin))]
    private void AddTagToSelectedPlugin()
    {
        if (SelectedPlugin == null)
        {
            return;
        }

        // The store returns the saved tag record. Its id, not the typed text, is what goes into
        // the local cache and the undo closures.
        var tag = _catalogStore.AddTagToProduct(SelectedPlugin.Id, NewTagName);
        // The product id and name are copied into locals so the undo closures do not depend on
        // whichever plugin is selected when they run later.
        var productId = SelectedPlugin.Id;
        var productName = SelectedPlugin.DisplayName;
        GetTagIds(SelectedPlugin.Id).Add(tag.Id);
        NewTagName = "";
        RefreshSelectedPluginTags();
        // The global tag list is reloaded because the name just added may be a tag the list did
        // not contain before.
        LoadTagsFromStore();
        // Reselects the just-assigned tag by id among the product's tags. The result is null if it
        // is not found.
        SelectedTag = SelectedPluginTags.FirstOrDefault(candidate => candidate.Id == tag.Id);
        // Undo removes the assignment by tag id. Redo re-adds it by name, so the store resolves
        // the name to a tag record again.
        PushUndoAction(new UndoAction(
            $"Add tag {tag.Name} to {productName}",
            () => RemoveTagAssignmentAndRefresh(productId, tag.Id),
            () => AddTagAssignmentAndRefresh(productId, tag.Name)));
        StatusText = $"Added tag {tag.Name} to {SelectedPlugin.DisplayName}.";
    }

    [RelayCommand]
    private void RemoveSelectedTag()
    {
        if (SelectedPlugin == null || SelectedTag == null)
        {
            return;
        }

        // Name, ids and product are captured before the store call, because the undo and redo
        // closures run long after the selection may have changed.
        var removedTagName = SelectedTag.Name;
        var removedTagId = SelectedTag.Id;
        var productId = SelectedPlugin.Id;
        var productName = SelectedPlugin.DisplayName;
        // The store is changed first and the cached tag set second, which matches the add path.
        _catalogStore.RemoveTagFromProduct(SelectedPlugin.Id, SelectedTag.Id);
        GetTagIds(SelectedPlugin.Id).Remove(SelectedTag.Id);
        RefreshSelectedPluginTags();
        PushUndoAction(new UndoAction(
            $"Remove tag {removedTagName} from {productName}",
            () => AddTagAssignmentAndRefresh(productId, removedTagName),
            () => RemoveTagAssignmentAndRefresh(productId, removedTagId)));
        StatusText = $"Removed tag {removedTagName} from {SelectedPlugin.DisplayName}.";
    }

    /// <summary>
    /// This overload takes an existing tag. It follows the same flow as the command, but sends only
    /// `tag.Name` to the store and leaves `NewTagName` untouched.
    /// </summary>
    public void AddTagToSelectedPlugin(TagInfo tag)
    {
        if (SelectedPlugin == null)
        {
            return;
        }

        var savedTag = _catalogStore.AddTagToProduct(SelectedPlugin.Id, tag.Name);
        var productId = SelectedPlugin.Id;
        var productName = SelectedPlugin.DisplayName;
        GetTagIds(SelectedPlugin.Id).Add(savedTag.Id);
        RefreshSelectedPluginTags();
        LoadTagsFromStore();
        SelectedTag = SelectedPluginTags.FirstOrDefault(candidate => candidate.Id == savedTag.Id);
        PushUndoAction(new UndoAction(
            $"Add tag {savedTag.Name} to {productName}",
            () => RemoveTagAssignmentAndRefresh(productId, savedTag.Id),
            () => AddTagAssignmentAndRefresh(productId, savedTag.Name)));
        StatusText = $"Added tag {savedTag.Name} to {SelectedPlugin.DisplayName}.";
    }

    [RelayCommand(CanExecute = nameof(CanAddHostedProduct))]
    private void AddHostedProduct()
    {
        var host = SelectedPlugin;
        // Hosted content cannot itself act as a host, so a hosted product selected here is
        // ignored.
        if (host == null || host.IsHostedContent)
        {
            return;
        }

        var hostId = host.Id;
        var hostName = host.DisplayName;
        // Pending edits to the host are saved before the catalog is reloaded below.
        SavePluginDetailsIfDirty(host);
        var hostedProductId = _catalogStore.AddHostedProduct(hostId, NewHostedProductName, NewHostedProductVendor);
        NewHostedProductName = "";
        NewHostedProductVendor = "";
        LoadCatalogFromStore();
        RefreshFilteredPlugins();
        // After the reload the host is found again by id. The new hosted entry is then picked from
        // `HostedProducts` using the id the store returned.
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == hostId);
        SelectedHostedProduct = HostedProducts.FirstOrDefault(product => product.Id == hostedProductId);
        // If the new entry is not found, the message falls back to the word "product".
        StatusText = $"Added hosted content {SelectedHostedProduct?.DisplayName ?? "product"} to {hostName}.";
    }

    /// <summary>
    /// Removes the entry selected in the host's list of hosted content.
    /// </summary>
    public void RemoveSelectedHostedProduct()
    {
        if (SelectedHostedProduct == null)
        {
            return;
        }

        RemoveHostedProduct(SelectedHostedProduct);
    }

    /// <summary>
    /// Removes the product currently being viewed, but only when that product is itself hosted
    /// content.
    /// </summary>
    public void RemoveCurrentHostedProduct()
    {
        var hostedProduct = SelectedPlugin;
        if (hostedProduct == null || !hostedProduct.IsHostedContent)
        {
            return;
        }

        RemoveHostedProduct(hostedProduct);
    }

    private void RemoveHostedProduct(PluginProduct hostedProduct)
    {
        // The host id is read before deletion so the view can return to the host afterwards.
        var hostId = hostedProduct.HostProductId;
        _catalogStore.DeleteHostedProduct(hostedProduct.Id);
        // The deleted product's cached category and tag sets are dropped so the caches match the
        // store.
        _productCategoryIds.Remove(hostedProduct.Id);
        _productTagIds.Remove(hostedProduct.Id);
        LoadCatalogFromStore();
        RefreshFilteredPlugins();
        // The view lands on the host when there is one, otherwise the selection is cleared.
        SelectedPlugin = hostId.HasValue
            ? Plugins.FirstOrDefault(product => product.Id == hostId.Value)
            : null;
        StatusText = $"Removed hosted content {hostedProduct.DisplayName}.";
    }

    [RelayCommand(CanExecute = nameof(CanShowSelectedPluginHost))]
    private void ShowSelectedPluginHost()
    {
        // Returns when there is no selection or when the selected product has no host. Otherwise
        // the pattern unwraps `HostProductId` into `hostId`.
        if (SelectedPlugin?.HostProductId is not { } hostId)
        {
            return;
        }

        NavigateToProductDetails(hostId);
    }

    [RelayCommand(CanExecute = nameof(CanShowSelectedHostedProduct))]
    private void ShowSelectedHostedProduct()
    {
        if (SelectedHostedProduct == null)
        {
            return;
        }

        NavigateToProductDetails(SelectedHostedProduct.Id);
    }

    /// <summary>
    /// Clears every filter that could hide the target: the search text, favorites-only, the
    /// visibility filter (only when the target is hidden), the scene and deck selection, the list
    /// source and the category. The product is then shown in the inspector and a navigation
    /// snapshot is recorded.
    /// </summary>
    private void NavigateToProductDetails(Guid productId)
    {
        var target = Plugins.FirstOrDefault(candidate => candidate.Id == productId);
        // Only products present in `Plugins` can be navigated to; unknown ids are ignored.
        if (target == null)
        {
            return;
        }

        ProductSearchText = "";
        ShowFavoritesOnly = false;
        if (target.IsHidden)
        {
            SelectedProductVisibilityFilter = ProductVisibilityFilter.VisibleAndHidden;
        }

        SelectedSceneNode = null;
        SelectedDeckNode = null;
        _productListSource = ProductListSource.Library;
        var allProductsCategory = Categories.FirstOrDefault(category => category.IsAllProducts);
        // If All Products is already selected, assigning it again would change nothing, so the
        // list is refreshed explicitly. Otherwise the category assignment stands in for that
        // refresh.
        if (ReferenceEquals(SelectedCategory, allProductsCategory))
        {
            RefreshFilteredPlugins();
        }
        else
        {
            SelectedCategory = allProductsCategory;
        }

        _inspectorContext = InspectorContextKind.Product;
        // Prefers the instance from the filtered list and falls back to the catalog instance when
        // the filters still exclude the product.
        RestoreSelectedPlugin(FilteredPlugins.FirstOrDefault(candidate => candidate.Id == productId) ?? target);
        NotifyInspectorContextChanged();
        // The snapshot is recorded after all the state above is set, so going back or forward
        // restores this exact view.
        RecordCurrentNavigationSnapshot();
        NotifyNavigationHistoryChanged();
    }

    /// <summary>
    /// Used by tag undo and redo. It reselects the product by id because a different product may be
    /// selected when the action is replayed.
    /// </summary>
    private void AddTagAssignmentAndRefresh(Guid productId, string tagName)
    {
        var savedTag = _catalogStore.AddTagToProduct(productId, tagName);
        GetTagIds(productId).Add(savedTag.Id);
        LoadTagsFromStore();
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == productId);
        RefreshSelectedPluginTags();
    }

    /// <summary>
    /// Mirror of the helper above: the store first, then the cache, the tag list and the
    /// reselection.
    /// </summary>
    private void RemoveTagAssignmentAndRefresh(Guid productId, Guid tagId)
    {
        _catalogStore.RemoveTagFromProduct(productId, tagId);
        GetTagIds(productId).Remove(tagId);
        LoadTagsFromStore();
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == productId);
        RefreshSelectedPluginTags();
    }

    [RelayCommand(CanExecute = nameof(CanAddScene))]
    private void AddScene()
    {
        AddScene(NewSceneItemName);
    }

    /// <summary>
    /// Blank or whitespace-only names are ignored. The store receives the name untrimmed, while the
    /// undo description and the redo replay use the trimmed form.
    /// </summary>
    public void AddScene(string sceneName)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return;
        }

        // The id is generated here rather than by the store, so redo can re-create the scene with
        // the same id and later undo entries that reference it stay valid.
        var sceneId = Guid.NewGuid();
        _catalogStore.AddScene(sceneId, sceneName);
        NewSceneItemName = "";
        LoadScenesFromStore();
        SelectedSceneNode = Scenes.FirstOrDefault(scene => scene.Id == sceneId);
        PushUndoAction(new UndoAction(
            $"Add scene {sceneName.Trim()}",
            () => DeleteSceneByIdAndRefresh(sceneId),
            () => AddSceneByIdAndRefresh(sceneId, sceneName.Trim())));
        StatusText = "Added scene.";
    }

    public void AddDeck(string deckName)
    {
        // The name is trimmed first, so input such as "  " counts as empty and nothing is added.
        var trimmedName = deckName.Trim();
        if (trimmedName.Length == 0)
        {
            return;
        }

        var deckId = Guid.NewGuid();
        _catalogStore.AddDeck(deckId, trimmedName);
        LoadDecksFromStore();
        SelectedDeckNode = FindDeckNodeById(deckId);
        PushUndoAction(new UndoAction(
            $"Add deck {trimmedName}",
            () => DeleteDeckByIdAndRefresh(deckId),
            () => AddDeckByIdAndRefresh(deckId, trimmedName)));
        StatusText = "Added deck.";
    }

    public void AddSceneToDeck(SceneNodeViewModel sceneNode, DeckNodeViewModel deckNode)
    {
        // Only a real scene can be dropped onto a real deck; any other pairing of node kinds is
        // ignored.
        if (sceneNode.Kind != SceneNodeKind.Scene || deckNode.Kind != DeckNodeKind.Deck)
        {
            return;
        }

        // The store returns the id of the new deck entry. Undo and redo use that id to delete and
        // re-create the same reference.
        var deckSceneId = _catalogStore.AddSceneToDeck(deckNode.Id, sceneNode.Id);
        LoadDecksFromStore(deckNode.Id);
        SelectedDeckNode = FindDeckNodeById(deckNode.Id);
        RefreshFilteredPlugins();
        PushUndoAction(new UndoAction(
            $"Add {sceneNode.Name} to {deckNode.Name}",
            () => DeleteDeckSceneByIdAndRefresh(deckSceneId, deckNode.Id),
            () => AddSceneToDeckByIdAndRefresh(deckSceneId, deckNode.Id, sceneNode.Id)));
        StatusText = $"Added {sceneNode.Name} to {deckNode.Name}.";
    }

    [RelayCommand(CanExecute = nameof(CanAddSceneBlock))]
    private void AddSceneBlock()
    {
        if (SelectedSceneNode == null)
        {
            return;
        }

        AddSceneBlock(SelectedSceneNode, NewSceneItemName);
    }

    /// <summary>
    /// An empty name is checked before the parent's kind, so a blank name returns silently. A
    /// non-scene parent produces a hint in the status text instead.
    /// </summary>
    public void AddSceneBlock(SceneNodeViewModel parentNode, string blockName)
    {
        var trimmedName = blockName.Trim();
        if (trimmedName.Length == 0)
        {
            return;
        }

        if (parentNode.Kind != SceneNodeKind.Scene)
        {
            StatusText = "Select a scene to add a block.";
            return;
        }

        var blockId = Guid.NewGuid();
        var sceneId = parentNode.Id;
        // Blocks created here are top-level within the scene (no parent block) and start with
        // match mode All.
        var blockNode = new SceneNodeViewModel(
            blockId,
            SceneNodeKind.Block,
            trimmedName,
            sceneId,
            null,
            SceneBlockMatchMode.All);
        _catalogStore.AddSceneBlock(blockId, sceneId, null, trimmedName);
        // The new node is added straight to the parent's children and selected, without reloading
        // the scene tree.
        parentNode.Children.Add(blockNode);
        NewSceneItemName = "";
        SelectedSceneNode = blockNode;
        RefreshFilteredPlugins();
        PushUndoAction(new UndoAction(
            $"Add scene block {trimmedName}",
            () => DeleteSceneBlockByIdAndRefresh(blockId, sceneId),
            () => AddSceneBlockByIdAndRefresh(blockId, sceneId, null, trimmedName)));
        StatusText = "Added scene block.";
    }

    private void AddSceneBlockByIdAndRefresh(Guid blockId, Guid sceneId, Guid? parentBlockId, string name)
    {
        _catalogStore.AddSceneBlock(blockId, sceneId, parentBlockId, name);
        LoadScenesFromStore();
        SelectedSceneNode = FindSceneNodeById(blockId);
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins();
    }

    private void DeleteSceneBlockByIdAndRefresh(Guid blockId, Guid sceneId)
    {
        // `DeleteSceneNode` takes a node, so a placeholder is built carrying only the id, the kind
        // and the scene id; the name is left empty.
        _catalogStore.DeleteSceneNode(new SceneNodeViewModel(blockId, SceneNodeKind.Block, "", sceneId, null, SceneBlockMatchMode.All));
        LoadScenesFromStore();
        // After deletion the selection falls back to the owning scene, or to the first scene if
        // that scene is gone.
        SelectedSceneNode = FindSceneNodeById(sceneId) ?? Scenes.FirstOrDefault();
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins();
    }

    /// <summary>
    /// Selects the node and reuses the removal command.
    /// </summary>
    public void RemoveSceneNode(SceneNodeViewModel node)
    {
        SelectedSceneNode = node;
        RemoveSelectedSceneNode();
    }

    private void AddSceneByIdAndRefresh(Guid sceneId, string sceneName)
    {
        _catalogStore.AddScene(sceneId, sceneName);
        LoadScenesFromStore();
        SelectedSceneNode = FindSceneNodeById(sceneId);
        RefreshFilteredPlugins();
    }

    private void DeleteSceneByIdAndRefresh(Guid sceneId)
    {
        // For a scene, the placeholder's scene id is the scene's own id.
        _catalogStore.DeleteSceneNode(new SceneNodeViewModel(sceneId, SceneNodeKind.Scene, "", sceneId, null, SceneBlockMatchMode.All));
        LoadScenesFromStore();
        SelectedSceneNode = Scenes.FirstOrDefault();
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins();
    }

    private void AddDeckByIdAndRefresh(Guid deckId, string deckName)
    {
        _catalogStore.AddDeck(deckId, deckName);
        LoadDecksFromStore();
        SelectedDeckNode = FindDeckNodeById(deckId);
        RefreshFilteredPlugins();
    }

    private void DeleteDeckByIdAndRefresh(Guid deckId)
    {
        // The placeholder deck node likewise uses its own id as its deck id.
        _catalogStore.DeleteDeckNode(new DeckNodeViewModel(deckId, DeckNodeKind.Deck, "", deckId, null, null));
        LoadDecksFromStore();
        SelectedDeckNode = Decks.FirstOrDefault();
        RefreshFilteredPlugins();
    }

    private void AddSceneToDeckByIdAndRefresh(Guid deckSceneId, Guid deckId, Guid sceneId)
    {
        _catalogStore.AddSceneToDeck(deckSceneId, deckId, sceneId);
        LoadDecksFromStore(deckId);
        SelectedDeckNode = FindDeckNodeById(deckId);
        RefreshFilteredPlugins();
    }

    private void DeleteDeckSceneByIdAndRefresh(Guid deckSceneId, Guid deckId)
    {
        // A deck-scene reference is removed through a placeholder of kind `SceneReference` that
        // belongs to the given deck.
        _catalogStore.DeleteDeckNode(new DeckNodeViewModel(deckSceneId, DeckNodeKind.SceneReference, "", deckId, null, null));
        LoadDecksFromStore(deckId);
        SelectedDeckNode = FindDeckNodeById(deckId);
        RefreshFilteredPlugins();
    }

    [RelayCommand]
    private void RemoveSelectedSceneNode()
    {
        if (SelectedSceneNode == null)
        {
            return;
        }

        // The node is deleted as given, whether it is a scene or a block, and the selection falls
        // back to the first scene.
        _catalogStore.DeleteSceneNode(SelectedSceneNode);
        LoadScenesFromStore();
        SelectedSceneNode = Scenes.FirstOrDefault();
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins();
    }

    [RelayCommand]
    private void AddSelectedCategoryToSceneBlock()
    {
        // Needs a block in the scene tree and a real (not special) category. The property pattern
        // also rejects a null category.
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedCategory is not { IsSpecialNode: false })
        {
            return;
        }

        AddCategoryRuleToSelectedSceneBlock(SelectedCategory);
    }

    [RelayCommand]
    private void AddSelectedProductToSceneBlock()
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedPlugin == null)
        {
            return;
        }

        AddProductRuleToSelectedSceneBlock(SelectedPlugin);
    }

    [RelayCommand]
    private void ExcludeSelectedProductFromSceneBlock()
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedPlugin == null)
        {
            return;
        }

        ExcludeProductFromSelectedSceneBlock(SelectedPlugin);
    }

    [RelayCommand]
    private void RemoveSelectedSceneRule()
    {
        if (SelectedSceneRule == null)
        {
            return;
        }

        // The rule is captured before deletion because the undo closure needs its id, block, kind
        // and target.
        var removedRule = SelectedSceneRule;
        _catalogStore.DeleteSceneRule(SelectedSceneRule.Id);
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins();
        // Rules with a `PresetId` are removed without an undo entry.
        if (!removedRule.PresetId.HasValue)
        {
            PushUndoAction(new UndoAction(
                $"Remove rule {removedRule.DisplayText}",
                () => AddSceneRuleByIdAndRefresh(removedRule.Id, removedRule.SceneBlockId, removedRule.Kind, removedRule.TargetId),
                () => DeleteSceneRuleByIdAndRefresh(removedRule.Id, removedRule.SceneBlockId)));
        }
    }

    /// <summary>
    /// Checks run in priority order. In the block inspector, a selected rule is removed before the
    /// block itself. In the product inspector, removal from a category comes before tag removal.
    /// Returns true when one action ran, and false when nothing applied.
    /// </summary>
    public bool DeleteSelectedItem()
    {
        if (ShowSceneBlockInspector && CanRemoveSelectedSceneRule)
        {
            RemoveSelectedSceneRule();
            return true;
        }

        if ((ShowDeckInspector || ShowDeckSceneInspector) && CanRemoveSelectedDeckNode)
        {
            RemoveSelectedDeckNode();
            return true;
        }

        if ((ShowSceneInspector || ShowSceneBlockInspector) && HasSelectedSceneNode)
        {
            RemoveSelectedSceneNode();
            return true;
        }

        if (ShowCategoryInspector && CanRemoveSelectedCategory)
        {
            RemoveSelectedCategory();
            return true;
        }

        if (ShowProductInspector && CanRemoveSelectedPluginFromCategory)
        {
            RemoveSelectedPluginFromCategory();
            return true;
        }

        if (ShowProductInspector && CanRemoveSelectedTag)
        {
            RemoveSelectedTag();
            return true;
        }

        return false;
    }

    [RelayCommand(CanExecute = nameof(CanSaveSelectedSceneNode))]
    private void SaveSelectedSceneNode()
    {
        if (SelectedSceneNode == null)
        {
            return;
        }

        // Blank names are ignored without a message.
        var trimmedName = SelectedSceneNodeName.Trim();
        if (trimmedName.Length == 0)
        {
            return;
        }

        var selectedId = SelectedSceneNode.Id;
        // A scene saves both its name and its description; a block saves only its name.
        if (SelectedSceneNode.Kind == SceneNodeKind.Scene)
        {
            _catalogStore.SaveScene(SelectedSceneNode.Id, trimmedName, SelectedSceneDescription);
            StatusText = $"Saved scene {trimmedName}.";
        }
        else
        {
            _catalogStore.SaveSceneBlockName(SelectedSceneNode.Id, trimmedName);
            StatusText = $"Saved scene block {trimmedName}.";
        }

        LoadScenesFromStore();
        // Reselects by the id captured before the reload.
        SelectedSceneNode = FindSceneNodeById(selectedId);
        RefreshFilteredPlugins();
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectedDeck))]
    private void SaveSelectedDeck()
    {
        // Only deck nodes are saved here; scene references inside a deck are skipped.
        if (SelectedDeckNode is not { Kind: DeckNodeKind.Deck })
        {
            return;
        }

        var trimmedName = SelectedDeckName.Trim();
        if (trimmedName.Length == 0)
        {
            return;
        }

        var selectedId = SelectedDeckNode.Id;
        _catalogStore.SaveDeck(selectedId, trimmedName, SelectedDeckDescription);
        LoadDecksFromStore();
        SelectedDeckNode = FindDeckNodeById(selectedId);
        StatusText = $"Saved deck {trimmedName}.";
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedDeckNode))]
    private void RemoveSelectedDeckNode()
    {
        if (SelectedDeckNode == null)
        {
            return;
        }

        var removedName = SelectedDeckNode.Name;
        var removedNode = SelectedDeckNode;
        _catalogStore.DeleteDeckNode(SelectedDeckNode);
        LoadDecksFromStore();
        SelectedDeckNode = Decks.FirstOrDefault();
        RefreshFilteredPlugins();
        // Undo is offered only for removing a scene reference whose scene id is known. Removing a
        // whole deck pushes no undo entry.
        if (removedNode.Kind == DeckNodeKind.SceneReference && removedNode.SceneId is { } sceneId)
        {
            PushUndoAction(new UndoAction(
                $"Remove {removedName} from deck",
                () => AddSceneToDeckByIdAndRefresh(removedNode.Id, removedNode.DeckId, sceneId),
                () => DeleteDeckSceneByIdAndRefresh(removedNode.Id, removedNode.DeckId)));
        }
        StatusText = $"Removed {removedName}.";
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelectedDeckScene))]
    private void MoveSelectedDeckSceneUp()
    {
        MoveSelectedDeckScene(-1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelectedDeckScene))]
    private void MoveSelectedDeckSceneDown()
    {
        MoveSelectedDeckScene(1);
    }

    /// <summary>
    /// The direction is -1 for up and +1 for down. Undo replays the move with the opposite sign, so
    /// a move up (-1) is undone by a move down (+1).
    /// </summary>
    private void MoveSelectedDeckScene(int direction)
    {
        if (SelectedDeckNode?.Kind != DeckNodeKind.SceneReference)
        {
            return;
        }

        // The id and deck are captured before the reload, because the selected node is replaced
        // afterwards.
        var selectedId = SelectedDeckNode.Id;
        var deckId = SelectedDeckNode.DeckId;
        _catalogStore.MoveDeckScene(selectedId, deckId, direction);
        LoadDecksFromStore(deckId);
        SelectedDeckNode = FindDeckNodeById(selectedId);
        PushUndoAction(new UndoAction(
            "Move deck scene",
            () => MoveDeckSceneByIdAndRefresh(selectedId, deckId, -direction),
            () => MoveDeckSceneByIdAndRefresh(selectedId, deckId, direction)));
        StatusText = "Moved deck scene.";
    }

    /// <summary>
    /// Used by the move undo and redo. It reloads the owning deck, reselects the moved entry and
    /// refreshes the product list.
    /// </summary>
    private void MoveDeckSceneByIdAndRefresh(Guid deckSceneId, Guid deckId, int direction)
    {
        _catalogStore.MoveDeckScene(deckSceneId, deckId, direction);
        LoadDecksFromStore(deckId);
        SelectedDeckNode = FindDeckNodeById(deckSceneId);
        RefreshFilteredPlugins();
    }
}
