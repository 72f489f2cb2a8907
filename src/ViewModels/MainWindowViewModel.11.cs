using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Models;
using PluginBrowser.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace PluginBrowser.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool _pluginDetailsAreDirty;

        /// <summary>
        /// The dirty flag drives the status text and whether saving is allowed, so both are
        /// re-evaluated here.
        /// </summary>
        partial void OnPluginDetailsAreDirtyChanged(bool value)
        {
            OnPropertyChanged(nameof(PluginDetailsDirtyText));
            OnPropertyChanged(nameof(CanSaveSelectedPluginMetadata));
            SaveSelectedPluginMetadataCommand.NotifyCanExecuteChanged();
        }

        [ObservableProperty]
        private bool _pluginIsFavorite;

        partial void OnPluginIsFavoriteChanged(bool value) => MarkPluginDetailsDirty();

        [ObservableProperty]
        private bool _pluginIsHidden;

        partial void OnPluginIsHiddenChanged(bool value) => MarkPluginDetailsDirty();

        /// <summary>
        /// Changing any format, visibility, favourites or search filter rebuilds the list and keeps
        /// the current product selected when it still matches.
        /// </summary>
        [ObservableProperty]
        private bool _showVst3 = true;

        partial void OnShowVst3Changed(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private bool _showVst2 = true;

        partial void OnShowVst2Changed(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private bool _showClap = true;

        partial void OnShowClapChanged(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private bool _showAudioUnit = true;

        partial void OnShowAudioUnitChanged(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private bool _showLv2 = true;

        partial void OnShowLv2Changed(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        /// <summary>
        /// AAX and unknown formats start hidden, while the other formats start shown.
        /// </summary>
        [ObservableProperty]
        private bool _showAax;

        partial void OnShowAaxChanged(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private bool _showUnknown;

        partial void OnShowUnknownChanged(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private ProductVisibilityFilter _selectedProductVisibilityFilter = ProductVisibilityFilter.VisibleOnly;

        partial void OnSelectedProductVisibilityFilterChanged(ProductVisibilityFilter value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private bool _showFavoritesOnly;

        partial void OnShowFavoritesOnlyChanged(bool value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private string _productSearchText = "";

        partial void OnProductSearchTextChanged(string value) => RefreshFilteredPlugins(preserveSelection: true);

        [ObservableProperty]
        private CategoryNodeViewModel? _selectedCategory;

        partial void OnSelectedCategoryChanging(CategoryNodeViewModel? oldValue, CategoryNodeViewModel? newValue)
        {
        }

        /// <summary>
        /// Category, scene and deck selections exclude one another, so choosing one clears the
        /// other two. Clearing assigns null, and the null branch below never clears anything, so
        /// the handlers cannot bounce back and forth. The null-valued handlers still refresh the
        /// list and record navigation, which is why the list source is switched before the other
        /// selections are cleared.
        /// </summary>
        partial void OnSelectedCategoryChanged(CategoryNodeViewModel? value)
        {
            if (value is not null)
            {
                _productListSource = ProductListSource.Library;
                SelectedSceneNode = null;
                SelectedDeckNode = null;
                _inspectorContext = InspectorContextKind.Category;
                ClearProductSelectionForNavigation();
                NotifyInspectorContextChanged();
            }

            RefreshFilteredPlugins(preserveSelection: false);
            AddChildCategoryCommand.NotifyCanExecuteChanged();
            RecordCurrentNavigationSnapshot();
            NotifyNavigationHistoryChanged();
        }

        [ObservableProperty]
        private SceneNodeViewModel? _selectedSceneNode;

        partial void OnSelectedSceneNodeChanging(SceneNodeViewModel? oldValue, SceneNodeViewModel? newValue)
        {
        }

        /// <summary>
        /// This follows the same exclusive-selection pattern as categories. A non-null scene or
        /// block clears the category and deck selections, while null only resets the scene fields.
        /// </summary>
        partial void OnSelectedSceneNodeChanged(SceneNodeViewModel? value)
        {
            if (value is not null)
            {
                _productListSource = ProductListSource.Scene;
                SelectedCategory = null;
                SelectedDeckNode = null;
                _inspectorContext = value.Kind == SceneNodeKind.Block ? InspectorContextKind.SceneBlock : InspectorContextKind.Scene;
                ClearProductSelectionForNavigation();
                NotifyInspectorContextChanged();
            }

            SelectedSceneNodeName = value?.Name ?? "";
            // Only scenes carry a description, and it is read from the _sceneDescriptions cache.
            // Blocks, and scenes without an entry, show an empty string.
            SelectedSceneDescription = value?.Kind == SceneNodeKind.Scene && _sceneDescriptions.TryGetValue(value.Id, out string? description)
                ? description ?? ""
                : "";
            // Scenes and an empty selection fall back to All. Assigning this runs
            // OnSelectedSceneBlockMatchModeChanged, which writes to the store only when a block is
            // selected.
            SelectedSceneBlockMatchMode = value?.Kind == SceneNodeKind.Block ? value.MatchMode : SceneBlockMatchMode.All;
            RefreshSelectedSceneRules();
            RefreshFilteredPlugins(preserveSelection: false);
            AddSceneBlockCommand.NotifyCanExecuteChanged();
            SaveSelectedSceneNodeCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanEditSelectedSceneBlock));
            OnPropertyChanged(nameof(CanAddSelectedProductPresetRule));
            OnPropertyChanged(nameof(PresetRuleHelpText));
            OnPropertyChanged(nameof(CanEditSelectedSceneNode));
            OnPropertyChanged(nameof(CanEditSelectedSceneDescription));
            RecordCurrentNavigationSnapshot();
            NotifyNavigationHistoryChanged();
        }

        [ObservableProperty]
        private DeckNodeViewModel? _selectedDeckNode;

        partial void OnSelectedDeckNodeChanging(DeckNodeViewModel? oldValue, DeckNodeViewModel? newValue)
        {
        }

        /// <summary>
        /// This follows the same exclusive-selection pattern for decks. A deck and a scene listed
        /// under a deck open different inspector contexts.
        /// </summary>
        partial void OnSelectedDeckNodeChanged(DeckNodeViewModel? value)
        {
            if (value is not null)
            {
                _productListSource = ProductListSource.Deck;
                SelectedCategory = null;
                SelectedSceneNode = null;
                _inspectorContext = value.Kind == DeckNodeKind.Deck ? InspectorContextKind.Deck : InspectorContextKind.DeckScene;
                ClearProductSelectionForNavigation();
                NotifyInspectorContextChanged();
            }

            SelectedDeckName = value?.Kind == DeckNodeKind.Deck ? value.Name : "";
            SelectedDeckDescription = value?.Kind == DeckNodeKind.Deck ? value.Description ?? "" : "";
            RefreshFilteredPlugins(preserveSelection: false);
            SaveSelectedDeckCommand.NotifyCanExecuteChanged();
            RemoveSelectedDeckNodeCommand.NotifyCanExecuteChanged();
            MoveSelectedDeckSceneUpCommand.NotifyCanExecuteChanged();
            MoveSelectedDeckSceneDownCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanEditSelectedDeck));
            OnPropertyChanged(nameof(CanRemoveSelectedDeckNode));
            OnPropertyChanged(nameof(CanMoveSelectedDeckScene));
            RecordCurrentNavigationSnapshot();
            NotifyNavigationHistoryChanged();
        }

        [ObservableProperty]
        private SceneBlockMatchMode _selectedSceneBlockMatchMode = SceneBlockMatchMode.All;

        partial void OnSelectedSceneBlockMatchModeChanged(SceneBlockMatchMode value)
        {
            // This guard stops the All fallback, set while a scene or nothing is selected, from
            // being written to the store.
            if (SelectedSceneNode?.Kind != SceneNodeKind.Block)
                return;

            // The id is captured before the reload so the block can be found again in the rebuilt
            // scene tree. Reassigning SelectedSceneNode then rereads the saved mode.
            Guid blockId = SelectedSceneNode.Id;
            _catalogStore.SaveSceneBlockMatchMode(blockId, value);
            LoadScenesFromStore();
            SelectedSceneNode = FindSceneNodeById(blockId);
            RefreshFilteredPlugins(preserveSelection: true);
        }

        [ObservableProperty]
        private string _selectedSceneNodeName = "";

        partial void OnSelectedSceneNodeNameChanged(string value) => SaveSelectedSceneNodeCommand.NotifyCanExecuteChanged();

        [ObservableProperty]
        private string _newCategoryName = "";

        partial void OnNewCategoryNameChanged(string value)
        {
            AddRootCategoryCommand.NotifyCanExecuteChanged();
            AddChildCategoryCommand.NotifyCanExecuteChanged();
        }

        [ObservableProperty]
        private string _newTagName = "";

        partial void OnNewTagNameChanged(string value) => AddTagToSelectedPluginCommand.NotifyCanExecuteChanged();

        [ObservableProperty]
        private string _newHostedProductName = "";

        partial void OnNewHostedProductNameChanged(string value)
        {
            OnPropertyChanged(nameof(CanAddHostedProduct));
            AddHostedProductCommand.NotifyCanExecuteChanged();
        }

        [ObservableProperty]
        private string _newSceneItemName = "";

        partial void OnNewSceneItemNameChanged(string value)
        {
            AddSceneCommand.NotifyCanExecuteChanged();
            AddSceneBlockCommand.NotifyCanExecuteChanged();
        }

        [ObservableProperty]
        private SceneRuleInfo? _selectedSceneRule;

        partial void OnSelectedSceneRuleChanged(SceneRuleInfo? value)
        {
            // Selecting an include-product rule also selects the product it names.
            if (value?.Kind == SceneRuleKind.IncludeProduct)
                SelectPluginForSceneRule(value.TargetId);
        }

        [ObservableProperty]
        private ScanProfile _selectedScanProfile = ScanProfile.DiscoveredOnly;

        partial void OnSelectedScanProfileChanged(ScanProfile value) => RefreshScanLocations();

        [RelayCommand]
        private async Task ScanKnownLocationsAsync()
        {
            string scanLocation = RequireSelectedScanLocation();
            string scanLocationLabel = GetScanLocationLabel(scanLocation);
            PluginScanResult result = await ScanAndSaveAsync(scanLocation, scanLocationLabel, "scan");
            // Plugins.Count of 0 means the scan found nothing at all in that location.
            if (result.Plugins.Count == 0)
            {
                StatusText = $"Finished scan of {scanLocationLabel}. No new plugins were added to the library.";
            }
            else
            {
                // Skipped is the number found minus the number new. For example, 12 found and 5
                // new reports 7 skipped.
                StatusText = $"Finished scan of {scanLocationLabel}. Added {result.NewPlugins.Count} plugins to the library, skipped {result.Plugins.Count - result.NewPlugins.Count} already in the library.";
            }
        }

        [RelayCommand]
        private void AssignSelectedPluginToCategory()
        {
            // The category membership is changed through SelectedPlugin, while messages use
            // SelectedProduct's name. All three must be set.
            if (SelectedCategory is null || SelectedProduct is null || SelectedPlugin is null)
            {
                return;
            }

            // AddPlugin returns false for a product already in the category. In that case nothing
            // is saved or recorded.
            if (!SelectedCategory.AddPlugin(SelectedPlugin))
            {
                StatusText = $"{SelectedProduct.Name} is already in {SelectedCategory.Name}.";
                return;
            }

            _catalogStore.SaveProductCategories(SelectedPlugin);
            SelectedProduct.RaiseCategoryViewsChanged();
            StatusText = $"Added {SelectedProduct.Name} to {SelectedCategory.Name}.";
            // Undo is recorded only after the change has been saved, and only for the plugin whose
            // categories changed.
            RecordCategoriesUndo([SelectedPlugin]);
        }

        [RelayCommand(CanExecute = nameof(CanAddCategory))]
        private void AddRootCategory()
        {
            string name = NormalizeCategoryName(NewCategoryName);
            CategoryNodeViewModel category = Categories.GetOrCreateCategory(name);
            // This ensures the new category has a store id before product categories are synced
            // against it.
            _catalogStore.GetOrCreateCategoryId(category);
            _catalogStore.SyncProductCategories(Plugins);
            SelectedCategory = category;
            NewCategoryName = "";
            StatusText = $"Added {name}.";
            // An empty list is passed because adding a category changes no product's membership.
            RecordCategoriesUndo([]);
        }

        [RelayCommand(CanExecute = nameof(CanAddChildCategoryWithName))]
        private void AddChildCategory()
        {
            if (SelectedCategory is null)
            {
                return;
            }

            string name = NormalizeCategoryName(NewCategoryName);
            CategoryNodeViewModel child = SelectedCategory.GetOrAddChild(name);
            _catalogStore.GetOrCreateCategoryId(child);
            // The parent's tree display is refreshed so the new child appears under it.
            SelectedCategory.RefreshTreeDisplay();
            _catalogStore.SyncProductCategories(Plugins);
            SelectedCategory = child;
            NewCategoryName = "";
            StatusText = $"Added {name}.";
            RecordCategoriesUndo([]);
        }

        [RelayCommand]
        private void RemoveSelectedCategory()
        {
            if (SelectedCategory is null)
            {
                return;
            }

            // Affected plugins are collected before removal, because the subtree is gone
            // afterwards and undo needs them.
            IReadOnlyList<PluginInfo> affectedPlugins = GetPluginsInCategorySubtree(SelectedCategory);
            bool removed = Categories.RemoveCategory(SelectedCategory);
            _catalogStore.SyncProductCategories(Plugins);
            SelectedCategory = null;
            // RemoveCategory returns false for default categories. In that case nothing is
            // recorded for undo.
            StatusText = removed ? "Removed selected category." : "Default categories cannot be removed.";
            if (removed)
            {
                RecordCategoriesUndo(affectedPlugins);
            }
        }

        [RelayCommand]
        private void RemoveSelectedPluginFromCategory()
        {
            if (SelectedCategory is null || SelectedProduct is null)
            {
                return;
            }

            // If no matching entry is found in Plugins, SelectedProduct itself is saved and
            // recorded.
            PluginInfo? plugin = Plugins.FirstOrDefault(p => p == SelectedProduct);
            bool removed = SelectedCategory.RemovePlugin(SelectedProduct);
            if (removed)
            {
                _catalogStore.SaveProductCategories(plugin ?? SelectedProduct);
                SelectedProduct.RaiseCategoryViewsChanged();
                StatusText = "Removed selected plugin from category.";
                RecordCategoriesUndo([plugin ?? SelectedProduct]);
            }
        }

        [RelayCommand(CanExecute = nameof(CanUndoLastAction))]
        private void UndoLastAction()
        {
            if (_undoStack.Count == 0)
            {
                return;
            }

            // Undo pops the action, reverts it and moves it to the redo stack. The selection is
            // restored from the action when it still exists; otherwise the current selection is
            // kept.
            IUndoableAction action = _undoStack.Pop();
            action.Undo();
            action.RefreshUi();
            _redoStack.Push(action);
            SelectedCategory = FindCategoryNode(action.SelectedCategory) ?? SelectedCategory;
            SelectedPlugin = action.SelectedPlugins.FirstOrDefault() ?? SelectedPlugin;
            StatusText = $"Undid {action.Description}.";
            RefreshUndoCommands();
        }

        [RelayCommand(CanExecute = nameof(CanRedoLastAction))]
        private void RedoLastAction()
        {
            if (_redoStack.Count == 0)
            {
                return;
            }

            // Redo mirrors undo by reapplying the action and moving it back onto the undo stack.
            IUndoableAction action = _redoStack.Pop();
            action.Redo();
            action.RefreshUi();
            _undoStack.Push(action);
            SelectedCategory = FindCategoryNode(action.SelectedCategory) ?? SelectedCategory;
            SelectedPlugin = action.SelectedPlugins.FirstOrDefault() ?? SelectedPlugin;
            StatusText = $"Redid {action.Description}.";
            RefreshUndoCommands();
        }

        [RelayCommand(CanExecute = nameof(CanAddTagToSelectedPlugin))]
        private void AddTagToSelectedPlugin()
        {
            if (SelectedProduct is null)
            {
                return;
            }

            // The tag is trimmed before adding. When AddTag rejects it, nothing is saved and the
            // typed text stays in the box.
            string tag = NewTagName.Trim();
            if (!SelectedProduct.AddTag(tag))
            {
                return;
            }

            // Tags are persisted only when the product is found in Plugins. The view is refreshed
            // either way.
            PluginInfo? plugin = Plugins.FirstOrDefault(p => p == SelectedProduct);
            if (plugin is not null)
            {
                _catalogStore.SaveProductUserTags(plugin);
            }

            SelectedProduct.RaiseTagViewsChanged();
            NewTagName = "";
            RefreshFilteredPlugins(preserveSelection: true);
            StatusText = $"Added tag {tag}.";
        }

        [RelayCommand]
        private void RemoveSelectedTag()
        {
            if (SelectedProduct is null || SelectedTag is null)
            {
                return;
            }

            bool removed = SelectedProduct.RemoveTag(SelectedTag);
            if (removed)
            {
                PluginInfo? plugin = Plugins.FirstOrDefault(p => p == SelectedProduct);
                if (plugin is not null)
                {
                    _catalogStore.SaveProductUserTags(plugin);
                }

                SelectedProduct.RaiseTagViewsChanged();
                RefreshFilteredPlugins(preserveSelection: true);
                // The status message uses SelectedTag before it is cleared on the next line.
                StatusText = $"Removed tag {SelectedTag}.";
                SelectedTag = null;
            }
        }

        [RelayCommand(CanExecute = nameof(CanAddHostedProduct))]
        private void AddHostedProduct()
        {
            if (SelectedProduct is null || string.IsNullOrWhiteSpace(NewHostedProductName))
            {
                return;
            }

            // A hosted product is added only to a product found in Plugins, because that entry is
            // the one saved.
            PluginInfo? plugin = Plugins.FirstOrDefault(p => p == SelectedProduct);
            if (plugin is null)
            {
                return;
            }

            plugin.AddHostedProduct(NewHostedProductName.Trim());
            _catalogStore.SaveHostedProducts(plugin);
            SelectedProduct.RaiseHostedProductsChanged();
            NewHostedProductName = "";
            StatusText = "Added hosted product.";
        }

        [RelayCommand(CanExecute = nameof(CanShowSelectedPluginHost))]
        private void ShowSelectedPluginHost()
        {
            if (SelectedProduct is null)
            {
                return;
            }

            // This toggles the section, and the message reports the resulting state.
            SelectedProduct.IsHostSectionExpanded = !SelectedProduct.IsHostSectionExpanded;
            StatusText = $"{(SelectedProduct.IsHostSectionExpanded ? "Showing" : "Hiding")} host info for {SelectedProduct.Name}.";
        }

        [RelayCommand(CanExecute = nameof(CanShowSelectedHostedProduct))]
        private void ShowSelectedHostedProduct()
        {
            if (SelectedHostedProduct is null)
            {
                return;
            }

            SelectedHostedProduct.IsExpanded = !SelectedHostedProduct.IsExpanded;
            StatusText = $"{(SelectedHostedProduct.IsExpanded ? "Showing" : "Hiding")} {SelectedHostedProduct.Name}.";
        }

        [RelayCommand(CanExecute = nameof(CanAddScene))]
        private void AddScene()
        {
            if (SelectedProduct is null || string.IsNullOrWhiteSpace(NewSceneItemName))
            {
                return;
            }

            SceneNodeViewModel scene = AddSceneContainer(NewSceneItemName, SelectedProduct);
            NewSceneItemName = "";
            StatusText = $"Added scene {scene.Name}.";
        }

        [RelayCommand(CanExecute = nameof(CanAddSceneBlock))]
        private void AddSceneBlock()
        {
            if (SelectedSceneNode is null || _catalogStore is null || string.IsNullOrWhiteSpace(NewSceneItemName))
            {
                return;
            }

            // When a block is selected, the new block goes into that block's parent scene instead.
            SceneNodeViewModel? scene = SelectedSceneNode.Kind == SceneNodeKind.Scene ? SelectedSceneNode : FindParentScene(SelectedSceneNode);
            if (scene is null)
            {
                return;
            }

            string blockName = NormalizeSceneNodeName(NewSceneItemName, "Block");
            // The order is the current child count, so the block is appended last. A scene with 3
            // blocks gives the new block order 3.
            int order = scene.Children.Count;
            Guid blockId = _catalogStore.AddSceneBlock(scene.Id, blockName, order);
            NewSceneItemName = "";
            LoadScenesFromStore();
            SelectSceneNode(blockId);
            StatusText = $"Added block {blockName}.";
        }

        [RelayCommand]
        private void RemoveSelectedSceneNode()
        {
            if (SelectedSceneNode is null || _catalogStore is null)
            {
                return;
            }

            SceneNodeViewModel node = SelectedSceneNode;
            // A scene that still has blocks cannot be removed. Its blocks must be removed first.
            if (node.Kind == SceneNodeKind.Scene && node.Children.Count > 0)
            {
                StatusText = "Remove the blocks in this scene before removing the scene.";
                return;
            }

            _catalogStore.RemoveSceneNode(node.Id);
            LoadScenesFromStore();
            // After removal, the first scene is selected, or nothing if none remain.
            SelectedSceneNode = Scenes.Count > 0 ? Scenes[0] : null;
            StatusText = $"Removed {node.Name}.";
        }

        [RelayCommand]
        private void AddSelectedCategoryToSceneBlock()
        {
            if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedCategory is null || _catalogStore is null)
            {
                return;
            }

            Guid blockId = SelectedSceneNode.Id;
            string categoryName = SelectedCategory.Name;
            // The rule stores the category by name, not by id.
            _catalogStore.AddSceneRule(blockId, SceneRuleKind.IncludeCategory, categoryName);
            LoadScenesFromStore();
            SelectedSceneNode = FindSceneNodeById(blockId);
            RefreshFilteredPlugins(preserveSelection: false);
            StatusText = $"Added category rule {categoryName} to {SelectedSceneNode?.Name}.";
        }

        [RelayCommand]
        private void AddSelectedProductToSceneBlock()
        {
            if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedProduct is null || _catalogStore is null)
            {
                return;
            }

            Guid blockId = SelectedSceneNode.Id;
            string productName = SelectedProduct.Name;
            _catalogStore.AddSceneRule(blockId, SceneRuleKind.IncludeProduct, productName);
            LoadScenesFromStore();
            SelectedSceneNode = FindSceneNodeById(blockId);
            RefreshFilteredPlugins(preserveSelection: false);
            StatusText = $"Added product rule {productName} to {SelectedSceneNode?.Name}.";
        }

        [RelayCommand]
        private void ExcludeSelectedProductFromSceneBlock()
        {
            if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedProduct is null || _catalogStore is null)
            {
                return;
            }

            Guid blockId = SelectedSceneNode.Id;
            string productName = SelectedProduct.Name;
            _catalogStore.AddSceneRule(blockId, SceneRuleKind.ExcludeProduct, productName);
            LoadScenesFromStore();
            SelectedSceneNode = FindSceneNodeById(blockId);
            RefreshFilteredPlugins(preserveSelection: false);
            StatusText = $"Excluded {productName} from {SelectedSceneNode?.Name}.";
        }

        [RelayCommand]
        private void RemoveSelectedSceneRule()
        {
            if (SelectedSceneNode?.Kind != SceneNodeKind.Block || SelectedSceneRule is null || _catalogStore is null)
            {
                return;
            }

            Guid blockId = SelectedSceneNode.Id;
            _catalogStore.RemoveSceneRule(SelectedSceneRule);
            LoadScenesFromStore();
            SelectedSceneNode = FindSceneNodeById(blockId);
            RefreshFilteredPlugins(preserveSelection: false);
            StatusText = "Removed scene block rule.";
        }

        [RelayCommand(CanExecute = nameof(CanSaveSelectedSceneNode))]
        private void SaveSelectedSceneNode()
        {
            if (SelectedSceneNode is null || _catalogStore is null)
            {
                return;
            }

            Guid selectedId = SelectedSceneNode.Id;
            string normalizedName = NormalizeSceneNodeName(SelectedSceneNodeName, SelectedSceneNode.Kind == SceneNodeKind.Scene ? "Scene" : "Block");
            string description = SanitizeSceneDescription(SelectedSceneDescription);
            _catalogStore.UpdateSceneNodeName(selectedId, normalizedName);
            // Only scenes store a description. The cache is updated as well, so reselecting after
            // the reload shows the new text.
            if (SelectedSceneNode.Kind == SceneNodeKind.Scene)
            {
                _catalogStore.SaveSceneDescription(selectedId, description);
                _sceneDescriptions[selectedId] = description;
            }
            LoadScenesFromStore();
            SelectSceneNode(selectedId);
            StatusText = $"Renamed item to {normalizedName}.";
        }

        [RelayCommand(CanExecute = nameof(CanEditSelectedDeck))]
        private void SaveSelectedDeck()
        {
            // Deck node ids are strings. Only ids that parse as an int refer to a stored deck.
            if (SelectedDeckNode?.Kind != DeckNodeKind.Deck || _catalogStore is null || !int.TryParse(SelectedDeckNode.Id, out int deckId))
            {
                return;
            }

            string name = NormalizeSceneNodeName(SelectedDeckName, "Deck");
            string description = SelectedDeckDescription ?? "";
            // UpdateDecks takes a full deck. The scene ids are reread from the store so that a
            // rename keeps the existing scene order.
            _catalogStore.UpdateDecks([new Deck(deckId, name, description, _catalogStore.GetDeckSceneIds(deckId).ToList())]);
            LoadDecksFromStore();
            SelectDeckNode(deckId);
            StatusText = $"Renamed deck to {name}.";
        }

        [RelayCommand(CanExecute = nameof(CanRemoveSelectedDeckNode))]
        private void RemoveSelectedDeckNode()
        {
            if (SelectedDeckNode is null || _catalogStore is null || !int.TryParse(SelectedDeckNode.Id, out int deckId))
            {
                return;
            }

            if (SelectedDeckNode.Kind == DeckNodeKind.Deck)
            {
                _catalogStore.RemoveDeck(deckId);
                StatusText = $"Removed {SelectedDeckNode.Name}.";
            }
            else if (TryGetPlaylistSceneId(SelectedDeckNode.Id, out Guid sceneId))
            {
                _catalogStore.RemoveScene(deckId, sceneId);
                StatusText = "Removed scene from deck.";
            }
            else
            {
                return;
            }

            LoadDecksFromStore();
            // After removal, the first deck node is selected, or nothing if none remain.
            SelectedDeckNode = DeckNodes.Count > 0 ? DeckNodes[0] : null;
        }

        [RelayCommand(CanExecute = nameof(CanMoveSelectedDeckScene))]
        private void MoveSelectedDeckSceneUp()
        {
            if (SelectedDeckNode?.Kind != DeckNodeKind.Scene || _catalogStore is null || !int.TryParse(SelectedDeckNode.ParentId, out int deckId))
            {
                return;
            }

            // This collects the scene ids of every scene under the same deck, in the order they
            // are listed. Nodes whose id does not yield a scene id are skipped.
            List<Guid> sceneIds = DeckNodes.Where(node => node.Kind == DeckNodeKind.Scene && node.ParentId == SelectedDeckNode.ParentId && TryGetPlaylistSceneId(node.Id, out _))
                .Select(node => { TryGetPlaylistSceneId(node.Id, out Guid id); return id; })
                .ToList();
            // A null SceneId becomes Guid.Empty, which IndexOf reports as -1. Index 0 is already
            // first, so both cases leave the order unchanged.
            int index = sceneIds.IndexOf(SelectedDeckNode.SceneId ?? Guid.Empty);
            if (index <= 0)
            {
                return;
            }

            (sceneIds[index - 1], sceneIds[index]) = (sceneIds[index], sceneIds[index - 1]);
            // The whole scene order is written back together with the deck's current name and
            // description.
            _catalogStore.UpdateDecks([new Deck(deckId, DecksName(deckId), DecksDescription(deckId), sceneIds)]);
            RefreshFilteredPlugins(preserveSelection: false);
        }

        [RelayCommand(CanExecute = nameof(CanMoveSelectedDeckScene))]
        private void MoveSelectedDeckSceneDown()
        {
            if (SelectedDeckNode?.Kind != DeckNodeKind.Scene || _catalogStore is null || !int.TryParse(SelectedDeckNode.ParentId, out int deckId))
            {
                return;
            }

            List<Guid> sceneIds = DeckNodes.Where(node => node.Kind == DeckNodeKind.Scene && node.ParentId == SelectedDeckNode.ParentId && TryGetPlaylistSceneId(node.Id, out _))
                .Select(node => { TryGetPlaylistSceneId(node.Id, out Guid id); return id; })
                .ToList();
            int index = sceneIds.IndexOf(SelectedDeckNode.SceneId ?? Guid.Empty);
            // A missing scene (-1) and the last scene cannot move down. For example, with 3 scenes
            // only indices 0 and 1 can move.
            if (index < 0 || index >= sceneIds.Count - 1)
            {
                return;
            }

            (sceneIds[index], sceneIds[index + 1]) = (sceneIds[index + 1], sceneIds[index]);
            _catalogStore.UpdateDecks([new Deck(deckId, DecksName(deckId), DecksDescription(deckId), sceneIds)]);
            RefreshFilteredPlugins(preserveSelection: false);
        }

        [RelayCommand(CanExecute = nameof(CanNavigateBack))]
        private void NavigateBack()
        {
            if (!CanNavigateBack)
                return;

            NavigationSnapshot current = CreateNavigationSnapshot();
            NavigationSnapshot target = _backNavigationStack.Pop();
            // The current view goes onto the forward stack only when it differs from the target,
            // which avoids a forward entry identical to where the user already is. Going forward
            // always pushes onto the back stack.
            if (!Equals(current, target))
                _forwardNavigationStack.Push(current);
            // updateHistory is false because the stacks were already adjusted here.
            RestoreNavigationSnapshot(target, updateHistory: false);
        }

        [RelayCommand(CanExecute = nameof(CanNavigateForward))]
        private void NavigateForward()
        {
            if (!CanNavigateForward)
                return;

            NavigationSnapshot current = CreateNavigationSnapshot();
            NavigationSnapshot target = _forwardNavigationStack.Pop();
            _backNavigationStack.Push(current);
            RestoreNavigationSnapshot(target, updateHistory: false);
        }

        [RelayCommand]
        private void SwitchToSelectedProductDetails()
        {
            if (SelectedProduct is null)
                return;
            ShowPluginDetails(SelectedProduct);
        }

        [RelayCommand]
        private void SaveSelectedPluginMetadata()
        {
            // Saving does nothing unless the details have unsaved changes.
            if (SelectedProduct is null || !_pluginDetailsAreDirty)
                return;

            PluginInfo? plugin = Plugins.FirstOrDefault(p => p == SelectedProduct);
            if (plugin is null)
                return;

            _catalogStore.SaveProductDetails(plugin);
            SelectedProduct.RefreshDetailBindings();
            // Clearing the flag also disables the save command through
            // OnPluginDetailsAreDirtyChanged.
            PluginDetailsAreDirty = false;
            StatusText = $"Saved {SelectedProduct.Name} details.";
            RefreshFilteredPlugins(preserveSelection: true);
        }

        [RelayCommand(CanExecute = nameof(CanClearProductSearch))]
        private void ClearProductSearch()
        {
            ProductSearchText = "";
        }

        /// <summary>
        /// Edits made while no product is selected never set the dirty flag.
        /// </summary>
        private void MarkPluginDetailsDirty()
        {
            if (SelectedProduct is not null)
                PluginDetailsAreDirty = true;
        }
    }
}
