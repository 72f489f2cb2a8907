/*
 * Keeps plugin-to-category assignments, scene-block rules, product merges and splits, batch
 * category suggestions, and the undo history in step between in-memory state, the catalog store
 * and the bound lists. Most edits follow one pattern: update the in-memory category set, write the
 * same change to _catalogStore, push an UndoAction whose closures repeat that pair in reverse,
 * then refresh the filtered list and selection. Undo closures capture ids rather than view-model
 * objects, so they still work after a reload replaces those objects. Merges, splits and category
 * deletion reload whole lists from the store instead of patching them in place.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Data;
using PluginBrowser.Models;
using PluginBrowser.Services;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilds HostedProducts as the products whose HostProductId points at the selected plugin,
    /// sorted by display name ignoring case. If nothing is selected, or the selection is itself
    /// hosted content, the list stays empty and the hosted selection becomes null.
    /// </summary>
    private void RefreshHostedProducts()
    {
        HostedProducts.Clear();

        var host = SelectedPlugin;
        if (host is not null && !host.IsHostedContent)
        {
            foreach (var child in Plugins
                         .Where(product => product.HostProductId == host.Id)
                         .OrderBy(product => product.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                // The category summary is recomputed for each child as it is listed.
                child.CategorySummary = BuildProductCategorySummary(child);
                HostedProducts.Add(child);
            }
        }

        // Selects the first hosted product, or null when the list is empty, and then raises the
        // visibility property, which may depend on the list's contents.
        SelectedHostedProduct = HostedProducts.FirstOrDefault();
        OnPropertyChanged(nameof(ShowHostedProductManager));
    }
    /// <summary>
    /// Special nodes such as "All" and "Inbox / Unsorted" are never assignment targets. The index
    /// is read before the refresh so selection can fall back near the plugin's old row if the new
    /// filter hides it.
    /// </summary>
    public void AssignPluginToCategory(PluginProduct plugin, CategoryNodeViewModel category)
    {
        if (category.IsSpecialNode)
        {
            return;
        }

        var previousListIndex = FilteredPlugins.IndexOf(plugin);
        SelectedPlugin = plugin;
        // Add returns false when the plugin already had this category. The store write still
        // happens, but no undo entry is pushed, so undo never removes an assignment this call did
        // not create.
        var added = GetCategoryIds(plugin.Id).Add(category.Id);
        _catalogStore.SaveCategoryAssignment(plugin.Id, category.Id);
        if (added)
        {
            PushUndoAction(new UndoAction(
                $"Assign {plugin.DisplayName} to {category.DisplayPath}",
                () => RemoveCategoryAssignmentAndRefresh(plugin.Id, category.Id),
                () => AddCategoryAssignmentAndRefresh(plugin.Id, category.Id)));
        }
        RefreshFilteredPlugins(false);
        SelectedPlugin = GetVisiblePluginNearPreviousIndex(plugin, previousListIndex);
        RefreshSelectedPluginCategories();
        StatusText = added
            ? $"Assigned {plugin.DisplayName} to {category.DisplayPath}."
            : $"{plugin.DisplayName} was already assigned to {category.DisplayPath}.";
    }

    /// <summary>
    /// Unlike assignment, this pushes an undo entry whether or not the category was in the set, and
    /// undo then adds the category back.
    /// </summary>
    public void RemovePluginFromCategory(PluginProduct plugin, CategoryNodeViewModel category)
    {
        var previousListIndex = FilteredPlugins.IndexOf(plugin);
        SelectedPlugin = plugin;
        GetCategoryIds(plugin.Id).Remove(category.Id);
        _catalogStore.DeleteCategoryAssignment(plugin.Id, category.Id);
        PushUndoAction(new UndoAction(
            $"Remove {plugin.DisplayName} from {category.DisplayPath}",
            () => AddCategoryAssignmentAndRefresh(plugin.Id, category.Id),
            () => RemoveCategoryAssignmentAndRefresh(plugin.Id, category.Id)));
        RefreshFilteredPlugins(false);
        SelectedPlugin = GetVisiblePluginNearPreviousIndex(plugin, previousListIndex);
        RefreshSelectedPluginCategories();
        StatusText = $"Removed {plugin.DisplayName} from {category.DisplayPath}.";
    }

    /// <summary>
    /// Picks the category a drag should move the plugin out of. The selected category wins if the
    /// plugin is in it; otherwise a source is returned only when exactly one assigned category
    /// appears in CategoryOptions. For example, a plugin in two categories, neither of them
    /// selected, gets null, and the move then only adds the target.
    /// </summary>
    public CategoryNodeViewModel? GetPluginMoveSourceCategory(PluginProduct plugin)
    {
        var assignedCategoryIds = GetCategoryIds(plugin.Id);
        if (assignedCategoryIds.Count == 0)
        {
            return null;
        }

        if (SelectedCategory is { IsSpecialNode: false } selectedCategory &&
            assignedCategoryIds.Contains(selectedCategory.Id))
        {
            return selectedCategory;
        }

        var matchingCategories = CategoryOptions
            .Where(category => assignedCategoryIds.Contains(category.Id))
            .ToList();

        return matchingCategories.Count == 1
            ? matchingCategories[0]
            : null;
    }

    public void MovePluginToCategory(
        PluginProduct plugin,
        CategoryNodeViewModel? sourceCategory,
        CategoryNodeViewModel targetCategory)
    {
        // A move onto its own source, or from or to a special node, does nothing.
        if (targetCategory.IsSpecialNode || sourceCategory?.IsSpecialNode == true || sourceCategory?.Id == targetCategory.Id)
        {
            return;
        }

        var previousListIndex = FilteredPlugins.IndexOf(plugin);
        SelectedPlugin = plugin;
        if (sourceCategory is not null)
        {
            GetCategoryIds(plugin.Id).Remove(sourceCategory.Id);
            _catalogStore.DeleteCategoryAssignment(plugin.Id, sourceCategory.Id);
        }

        // targetAdded records whether the plugin lacked the target before the move, and the undo
        // closure relies on it.
        var targetAdded = GetCategoryIds(plugin.Id).Add(targetCategory.Id);
        _catalogStore.SaveCategoryAssignment(plugin.Id, targetCategory.Id);
        // Undo removes the target before restoring the source, and redo mirrors that order. A
        // target the plugin already had before the move is kept. With a null source, undo only
        // drops the target, leaving the plugin with whatever other categories it had.
        PushUndoAction(new UndoAction(
            $"Move {plugin.DisplayName}",
            () =>
            {
                if (targetAdded)
                {
                    RemoveCategoryAssignmentAndRefresh(plugin.Id, targetCategory.Id);
                }

                if (sourceCategory is not null)
                {
                    AddCategoryAssignmentAndRefresh(plugin.Id, sourceCategory.Id);
                }
            },
            () =>
            {
                if (sourceCategory is not null)
                {
                    RemoveCategoryAssignmentAndRefresh(plugin.Id, sourceCategory.Id);
                }

                AddCategoryAssignmentAndRefresh(plugin.Id, targetCategory.Id);
            }));
        RefreshFilteredPlugins(false);
        SelectedPlugin = GetVisiblePluginNearPreviousIndex(plugin, previousListIndex);
        RefreshSelectedPluginCategories();
        StatusText = sourceCategory is null
            ? $"Moved {plugin.DisplayName} to {targetCategory.DisplayPath}."
            : $"Moved {plugin.DisplayName} from {sourceCategory.DisplayPath} to {targetCategory.DisplayPath}.";
    }

    /// <summary>
    /// Keeps the same plugin selected when it is still visible, matched by Id because the refresh
    /// may have produced new instances. Otherwise it picks the row at the old index, clamped to the
    /// list: an old index of 5 in a list of 3 selects index 2, and an index of -1 (not previously
    /// visible) selects index 0.
    /// </summary>
    private PluginProduct? GetVisiblePluginNearPreviousIndex(PluginProduct preferredPlugin, int previousListIndex)
    {
        var preferredVisiblePlugin = FilteredPlugins.FirstOrDefault(candidate => candidate.Id == preferredPlugin.Id);
        if (preferredVisiblePlugin is not null)
        {
            return preferredVisiblePlugin;
        }

        if (FilteredPlugins.Count == 0)
        {
            return null;
        }

        var nextIndex = previousListIndex < 0
            ? 0
            : Math.Clamp(previousListIndex, 0, FilteredPlugins.Count - 1);
        return FilteredPlugins[nextIndex];
    }

    /// <summary>
    /// Used by undo and redo. Unlike the public methods, it selects the product from the full
    /// Plugins list, so the selection can be a plugin the current filter hides.
    /// </summary>
    private void AddCategoryAssignmentAndRefresh(Guid productId, Guid categoryId)
    {
        GetCategoryIds(productId).Add(categoryId);
        _catalogStore.SaveCategoryAssignment(productId, categoryId);
        RefreshFilteredPlugins(false);
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == productId);
        RefreshSelectedPluginCategories();
    }

    /// <summary>
    /// Mirror of AddCategoryAssignmentAndRefresh for undo and redo.
    /// </summary>
    private void RemoveCategoryAssignmentAndRefresh(Guid productId, Guid categoryId)
    {
        GetCategoryIds(productId).Remove(categoryId);
        _catalogStore.DeleteCategoryAssignment(productId, categoryId);
        RefreshFilteredPlugins(false);
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == productId);
        RefreshSelectedPluginCategories();
    }

    /// <summary>
    /// Names and the target id are captured before the store merge and reload, because the reload
    /// replaces the product objects and SelectedPlugin changes. The target is reselected by id,
    /// falling back to the first visible plugin.
    /// </summary>
    public void MergeSelectedProductInto(PluginProduct targetProduct)
    {
        if (SelectedPlugin is null || SelectedPlugin.Id == targetProduct.Id)
        {
            return;
        }

        var sourceName = SelectedPlugin.DisplayName;
        var targetId = targetProduct.Id;
        var targetName = targetProduct.DisplayName;
        FlushPendingPluginDetails();
        _catalogStore.MergeProducts(SelectedPlugin.Id, targetId);
        LoadCatalogFromStore();
        RefreshFilteredPlugins(true);
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == targetId)
            ?? FilteredPlugins.FirstOrDefault();
        StatusText = $"Merged {sourceName} into {targetName}.";
    }

    /// <summary>
    /// A product needs at least two installations to split, so splitting never leaves a product
    /// with no installations.
    /// </summary>
    public void SplitInstallationFromSelectedProduct(PluginInstallation installation)
    {
        if (SelectedPlugin is null || SelectedPlugin.Installations.Count <= 1)
        {
            return;
        }

        var sourceName = SelectedPlugin.DisplayName;
        var installationName = installation.Name;
        FlushPendingPluginDetails();
        var newProductId = _catalogStore.SplitInstallationToNewProduct(SelectedPlugin.Id, installation.Id);
        // A null id from the store means the split did not happen; the catalog is not reloaded and
        // only the status text reports it.
        if (newProductId is null)
        {
            StatusText = $"Could not split {installationName}.";
            return;
        }

        LoadCatalogFromStore();
        RefreshFilteredPlugins(true);
        // After the reload, the newly created product is selected by its returned id.
        SelectedPlugin = Plugins.FirstOrDefault(product => product.Id == newProductId.Value)
            ?? FilteredPlugins.FirstOrDefault();
        StatusText = $"Split {installationName} from {sourceName}.";
    }

    /// <summary>
    /// Command form of the split, acting on the currently selected installation.
    /// </summary>
    [RelayCommand]
    private void SplitSelectedInstallation()
    {
        if (SelectedInstallation is not null)
        {
            SplitInstallationFromSelectedProduct(SelectedInstallation);
        }
    }

    /// <summary>
    /// Rules can only be added to block nodes, not to scene nodes; the same check is repeated in
    /// the method this delegates to.
    /// </summary>
    public void AddCategoryRuleToSelectedSceneBlock(CategoryNodeViewModel category)
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block || category.IsSpecialNode)
        {
            return;
        }

        AddCategoryRuleToSceneBlock(category, SelectedSceneNode);
    }

    public void AddCategoryRuleToSceneBlock(CategoryNodeViewModel category, SceneNodeViewModel sceneBlock)
    {
        if (sceneBlock.Kind != SceneNodeKind.Block || category.IsSpecialNode)
        {
            return;
        }

        // The store returns the new rule's id. Redo re-adds the rule under that same id, so an
        // undo after a redo still deletes the correct rule.
        var ruleId = _catalogStore.AddSceneRule(
            sceneBlock.Id,
            SceneRuleKind.IncludeCategory,
            category.Id);
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(true);

        PushUndoAction(new UndoAction(
            $"Add category rule {category.DisplayPath}",
            () => DeleteSceneRuleByIdAndRefresh(ruleId, sceneBlock.Id),
            () => AddSceneRuleByIdAndRefresh(
                ruleId,
                sceneBlock.Id,
                SceneRuleKind.IncludeCategory,
                category.Id)));
        StatusText = $"Added {category.DisplayPath} to {sceneBlock.Name}.";
    }

    public void AddTagRuleToSelectedSceneBlock(TagInfo tag)
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block)
        {
            return;
        }

        // The block id is captured now so that the undo closures keep targeting this block even
        // after SelectedSceneNode changes.
        var blockId = SelectedSceneNode.Id;
        var ruleId = _catalogStore.AddSceneRule(
            blockId,
            SceneRuleKind.IncludeTag,
            tag.Id);
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(true);
        PushUndoAction(new UndoAction(
            $"Add tag rule {tag.Name}",
            () => DeleteSceneRuleByIdAndRefresh(ruleId, blockId),
            () => AddSceneRuleByIdAndRefresh(
                ruleId,
                blockId,
                SceneRuleKind.IncludeTag,
                tag.Id)));
        StatusText = $"Added tag rule for {tag.Name}.";
    }

    public void AddProductRuleToSelectedSceneBlock(PluginProduct plugin)
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block)
        {
            return;
        }

        AddProductRuleToSceneBlock(plugin, SelectedSceneNode);
    }

    public void AddProductRuleToSceneBlock(PluginProduct plugin, SceneNodeViewModel sceneBlock)
    {
        if (sceneBlock.Kind != SceneNodeKind.Block)
        {
            return;
        }

        var ruleId = _catalogStore.AddSceneRule(
            sceneBlock.Id,
            SceneRuleKind.IncludeProduct,
            plugin.Id);
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(true);
        PushUndoAction(new UndoAction(
            $"Add product rule {plugin.DisplayName}",
            () => DeleteSceneRuleByIdAndRefresh(ruleId, sceneBlock.Id),
            () => AddSceneRuleByIdAndRefresh(
                ruleId,
                sceneBlock.Id,
                SceneRuleKind.IncludeProduct,
                plugin.Id)));
        StatusText = $"Added {plugin.DisplayName} to {sceneBlock.Name}.";
    }

    /// <summary>
    /// A blank or whitespace-only preset name is ignored. The name goes to the store as given and
    /// is trimmed only for the status text. No undo entry is pushed here, and the pending preset
    /// name field is cleared after the rule is saved.
    /// </summary>
    public void AddProductPresetRuleToSelectedSceneBlock(PluginProduct plugin, string presetName)
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block || string.IsNullOrWhiteSpace(presetName))
        {
            return;
        }

        _catalogStore.AddSceneProductPresetRule(
            SelectedSceneNode.Id,
            plugin.Id,
            presetName);
        NewScenePresetName = "";
        RefreshSelectedPluginPresets();
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(true);
        StatusText = $"Set {plugin.DisplayName} preset to {presetName.Trim()}.";
    }

    /// <summary>
    /// Same pattern as the include rules, but with the ExcludeProduct rule kind.
    /// </summary>
    public void ExcludeProductFromSelectedSceneBlock(PluginProduct plugin)
    {
        if (SelectedSceneNode?.Kind != SceneNodeKind.Block)
        {
            return;
        }

        var blockId = SelectedSceneNode.Id;
        var ruleId = _catalogStore.AddSceneRule(
            blockId,
            SceneRuleKind.ExcludeProduct,
            plugin.Id);
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(true);
        PushUndoAction(new UndoAction(
            $"Add exclusion rule {plugin.DisplayName}",
            () => DeleteSceneRuleByIdAndRefresh(ruleId, blockId),
            () => AddSceneRuleByIdAndRefresh(
                ruleId,
                blockId,
                SceneRuleKind.ExcludeProduct,
                plugin.Id)));
        StatusText = $"Added product exclusion for {plugin.DisplayName}.";
    }

    /// <summary>
    /// Re-adds a rule under a known id. The block is then reselected by id so the rules panel shows
    /// the affected block, and the current selection is kept if the block is not found.
    /// </summary>
    private void AddSceneRuleByIdAndRefresh(
        Guid ruleId,
        Guid sceneBlockId,
        SceneRuleKind kind,
        Guid targetId)
    {
        _catalogStore.AddSceneRule(ruleId, sceneBlockId, kind, targetId);
        SelectedSceneNode = FindSceneNodeById(sceneBlockId) ?? SelectedSceneNode;
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(false);
    }

    private void DeleteSceneRuleByIdAndRefresh(Guid ruleId, Guid sceneBlockId)
    {
        _catalogStore.DeleteSceneRule(ruleId);
        SelectedSceneNode = FindSceneNodeById(sceneBlockId) ?? SelectedSceneNode;
        RefreshSelectedSceneRules();
        RefreshFilteredPlugins(false);
    }

    public bool ProductIsAssignedToCategory(PluginProduct plugin, CategoryNodeViewModel category)
    {
        return GetCategoryIds(plugin.Id).Contains(category.Id);
    }

    /// <summary>
    /// Goes through AssignPluginToCategory, so applying one suggestion gets the same undo entry,
    /// selection handling and status text as a manual assignment.
    /// </summary>
    public void ApplyCategorySuggestion(CategorySuggestionViewModel suggestion)
    {
        if (SelectedPlugin is null)
        {
            return;
        }

        AssignPluginToCategory(SelectedPlugin, suggestion.Category);
    }

    public void GenerateBatchCategorySuggestions()
    {
        FlushPendingPluginDetails();
        BatchCategorySuggestions.Clear();
        // The default string comparer is used here, unlike the case-insensitive ordering used
        // for hosted products. ToList takes a snapshot of each product's suggestions before any
        // are added to the batch list.
        foreach (var plugin in Plugins.OrderBy(product => product.DisplayName))
        {
            foreach (var suggestion in GetCategorySuggestionsForProduct(plugin).ToList())
            {
                BatchCategorySuggestions.Add(new BatchCategorySuggestionViewModel(
                    plugin,
                    suggestion.Category,
                    suggestion.Reason,
                    suggestion.Confidence));
            }
        }

        // Switches the inspector to the batch view, whether or not any suggestions were found.
        _inspectorContext = InspectorContextKind.BatchSuggestions;
        NotifyInspectorContextChanged();
        OnPropertyChanged(nameof(HasBatchCategorySuggestions));
        StatusText = BatchCategorySuggestions.Count == 0
            ? "No batch category suggestions found."
            : $"Found {BatchCategorySuggestions.Count} category suggestion(s).";
    }

    public void ApplySelectedBatchCategorySuggestions()
    {
        // The selected items are copied to a list first because the loop removes them from
        // BatchCategorySuggestions, and removing from a collection while enumerating it throws.
        var selectedSuggestions = BatchCategorySuggestions
            .Where(suggestion => suggestion.IsSelected)
            .ToList();
        if (selectedSuggestions.Count == 0)
        {
            StatusText = "No batch suggestions selected.";
            return;
        }

        // Each suggestion is applied directly rather than through AssignPluginToCategory, so no
        // undo entries are pushed. The count in the status text includes suggestions whose
        // category the product already had.
        foreach (var suggestion in selectedSuggestions)
        {
            GetCategoryIds(suggestion.Product.Id).Add(suggestion.Category.Id);
            _catalogStore.SaveCategoryAssignment(suggestion.Product.Id, suggestion.Category.Id);
            BatchCategorySuggestions.Remove(suggestion);
        }

        RefreshFilteredPlugins(true);
        RefreshSelectedPluginCategories();
        OnPropertyChanged(nameof(HasBatchCategorySuggestions));
        NotifyInspectorContextChanged();
        StatusText = $"Applied {selectedSuggestions.Count} category suggestion(s).";
    }

    public void SelectAllBatchCategorySuggestions(bool isSelected)
    {
        foreach (var suggestion in BatchCategorySuggestions)
        {
            suggestion.IsSelected = isSelected;
        }
    }

    /// <summary>
    /// Must be built before the deletion, since it reads the live category tree and
    /// _productCategoryIds. deletedCategoryIds should contain the category and all its descendants
    /// so that their assignments are captured as well.
    /// </summary>
    private UndoAction CreateDeleteCategoryUndoAction(
        CategoryNodeViewModel category,
        IReadOnlyCollection<Guid> deletedCategoryIds)
    {
        var categorySnapshots = new List<DeletedCategorySnapshot>();
        CaptureCategorySnapshots(category, category.Parent?.Id, categorySnapshots);

        // Flattens every product's category set into one product-category pair for each assignment
        // that points at a deleted category.
        var removedAssignments = _productCategoryIds
            .SelectMany(pair => pair.Value
                .Where(deletedCategoryIds.Contains)
                .Select(categoryId => new RemovedCategoryAssignmentSnapshot(pair.Key, categoryId)))
            .ToList();

        return new UndoAction(
            $"Delete Category {category.DisplayPath}",
            () => RestoreDeletedCategories(categorySnapshots, removedAssignments, category.Id),
            () => DeleteRestoredCategories(categorySnapshots, category.Id));
    }

    /// <summary>
    /// Records the category and then its children depth-first, each child with its parent's id. For
    /// a root A with child B and grandchild C, the list is A (with A's own parent), then B under A,
    /// then C under B, so replaying it in order always adds a parent before its children.
    /// </summary>
    private static void CaptureCategorySnapshots(
        CategoryNodeViewModel category,
        Guid? parentId,
        ICollection<DeletedCategorySnapshot> snapshots)
    {
        snapshots.Add(new DeletedCategorySnapshot(category.Id, parentId, category.Name));
        foreach (var child in category.Children)
        {
            CaptureCategorySnapshots(child, category.Id, snapshots);
        }
    }

    /// <summary>
    /// Categories are added in snapshot order before the assignments are written, so every
    /// assignment refers to a category that exists again. Categories are reloaded before the
    /// catalog, and then the restored root is selected, falling back to the first category.
    /// </summary>
    private void RestoreDeletedCategories(
        IReadOnlyList<DeletedCategorySnapshot> categorySnapshots,
        IReadOnlyList<RemovedCategoryAssignmentSnapshot> removedAssignments,
        Guid restoredRootCategoryId)
    {
        foreach (var category in categorySnapshots)
        {
            _catalogStore.AddCategory(category.Id, category.ParentId, category.Name);
        }

        foreach (var assignment in removedAssignments)
        {
            _catalogStore.SaveCategoryAssignment(assignment.ProductId, assignment.CategoryId);
        }

        LoadCategoriesFromStore();
        LoadCatalogFromStore();
        SelectedCategory = FindCategoryById(restoredRootCategoryId)
            ?? Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault();
        RefreshFilteredPlugins(false);
        RefreshSelectedPluginCategories();
    }

    /// <summary>
    /// Redo of a category delete: removes the whole captured subtree by id and resets both category
    /// selections to the first entries.
    /// </summary>
    private void DeleteRestoredCategories(
        IReadOnlyList<DeletedCategorySnapshot> categorySnapshots,
        Guid restoredRootCategoryId)
    {
        var restoredCategoryIds = categorySnapshots
            .Select(category => category.Id)
            .ToList();
        _catalogStore.DeleteCategories(restoredCategoryIds);

        // The in-memory assignment sets are pruned here too; LoadCatalogFromStore below then
        // reloads them from the store.
        foreach (var categoryIds in _productCategoryIds.Values)
        {
            categoryIds.ExceptWith(restoredCategoryIds);
        }

        LoadCategoriesFromStore();
        LoadCatalogFromStore();
        SelectedCategory = Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault();
        RefreshFilteredPlugins(false);
        RefreshSelectedPluginCategories();
    }

    /// <summary>
    /// Any new action clears the redo stack, because redo entries only make sense directly after
    /// the undos that produced them.
    /// </summary>
    private void PushUndoAction(UndoAction undoAction)
    {
        _undoStack.Push(undoAction);
        _redoStack.Clear();
        NotifyUndoRedoChanged();
    }

    /// <summary>
    /// Refreshes the undo and redo commands' CanExecute state and the bound availability and label
    /// properties after either stack changes.
    /// </summary>
    private void NotifyUndoRedoChanged()
    {
        UndoLastActionCommand.NotifyCanExecuteChanged();
        RedoLastActionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanUndoLastAction));
        OnPropertyChanged(nameof(CanRedoLastAction));
        OnPropertyChanged(nameof(UndoLastActionText));
        OnPropertyChanged(nameof(RedoLastActionText));
    }

    /// <summary>
    /// The two built-in nodes are always inserted ahead of the stored categories. Only stored
    /// categories are passed to AddCategoryOption, so CategoryOptions never contains the built-in
    /// nodes.
    /// </summary>
    private void LoadCategoriesFromStore()
    {
        Categories.Clear();
        CategoryOptions.Clear();
        Categories.Add(new CategoryNodeViewModel("All", false, true));
        Categories.Add(new CategoryNodeViewModel("Inbox / Unsorted", true, false));

        foreach (var category in _catalogStore.LoadCategories())
        {
            Categories.Add(category);
            AddCategoryOption(category);
        }
    }

    private void LoadScenesFromStore()
    {
        // Scenes and blocks are both read before the bound collections are cleared.
        var scenes = _catalogStore.LoadScenes();
        var sceneBlocks = _catalogStore.LoadSceneBlocks();
        Scenes.Clear();
        _sceneDescriptions.Clear();
        foreach (var scene in scenes)
        {
            _sceneDescriptions[scene.Id] = scene.Description;
            // A scene node uses its own id as both the node id and the scene id, has no parent
            // block, and uses the All match mode.
            var sceneNode = new SceneNodeViewModel(
                scene.Id,
                SceneNodeKind.Scene,
                scene.Name,
                scene.Id,
                null,
                SceneBlockMatchMode.All);
            Scenes.Add(sceneNode);
            var blocksForScene = sceneBlocks
                .Where(block => block.SceneId == scene.Id)
                .ToList();
            // Each scene's blocks are handed over as a flat list with a null parent, to be
            // arranged under the scene node.
            AddSceneBlockNodes(sceneNode, blocksForScene, null);
        }
    }

    private void LoadDecksFromStore(Guid? forceExpandedDeckId = null)
    {
        // Expanded decks are recorded by id before the list is rebuilt, because every deck node is
        // recreated and would otherwise come back collapsed.
        var expandedDeckIds = Decks
            .Where(deck => deck.IsExpanded)
            .Select(deck => deck.Id)
            .ToHashSet();
        // A deck passed in, such as the one a scene was just added to, is shown expanded even
        // though it was not expanded before.
        if (forceExpandedDeckId is Guid deckIdToExpand)
        {
            expandedDeckIds.Add(deckIdToExpand);
        }

        var decks = _catalogStore.LoadDecks();
        var deckScenes = _catalogStore.LoadDeckScenes();
        Decks.Clear();
        foreach (var deck in decks)
        {
            var deckNode = new DeckNodeViewModel(
                deck.Id,
                DeckNodeKind.Deck,
                deck.Name,
                deck.Id,
                null,
                deck.Description)
            {
                IsExpanded = expandedDeckIds.Contains(deck.Id)
            };
            foreach (var deckScene in deckScenes.Where(item => item.DeckId == deck.Id))
            {
                // A scene reference node takes the deck-scene link id as its own id, along with
                // the owning deck's id and the referenced scene's id.
                deckNode.Children.Add(new DeckNodeViewModel(
                    deckScene.Id,
                    DeckNodeKind.SceneReference,
                    deckScene.SceneName,
                    deck.Id,
                    deckScene.SceneId,
                    null));
            }
            Decks.Add(deckNode);
        }
    }
}
