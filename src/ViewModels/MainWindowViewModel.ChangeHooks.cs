/*
 * Reacts to the generated property-change hooks of the main window view model. Filter toggles, the
 * visibility filter and the search text re-run the product list filter. Choosing a category, scene
 * node or deck node makes that tree the source of the product list, clears the other two trees'
 * selections, sets the inspector context and records a navigation snapshot. Edits to text inputs
 * and the dirty flag re-evaluate the matching commands' can-execute state. The product list source
 * and inspector context are shared state that whichever selection handler runs last with a
 * non-null value sets.
 */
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
        /// <summary>
        /// The dirty flag drives both the status text and whether saving the selected plugin's
        /// metadata is enabled, so both bound properties and the command's state are refreshed
        /// together.
        /// </summary>
        partial void OnPluginDetailsAreDirtyChanged(bool value)
        {
            OnPropertyChanged(nameof(PluginDetailsDirtyText));
            OnPropertyChanged(nameof(CanSaveSelectedPluginMetadata));
            SaveSelectedPluginMetadataCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Toggling favorite or hidden only marks the details dirty; nothing is persisted until the
        /// save command runs.
        /// </summary>
        partial void OnPluginIsFavoriteChanged(bool value) => MarkPluginDetailsDirty();

        partial void OnPluginIsHiddenChanged(bool value) => MarkPluginDetailsDirty();

        /// <summary>
        /// Each format toggle below, the visibility and favorites filters and the search text all
        /// re-run the same filter over the current product list source.
        /// </summary>
        partial void OnShowVst3Changed(bool value) => RefreshFilteredPlugins();

        partial void OnShowVst2Changed(bool value) => RefreshFilteredPlugins();

        partial void OnShowClapChanged(bool value) => RefreshFilteredPlugins();

        partial void OnShowAudioUnitChanged(bool value) => RefreshFilteredPlugins();

        partial void OnShowLv2Changed(bool value) => RefreshFilteredPlugins();

        partial void OnShowAaxChanged(bool value) => RefreshFilteredPlugins();

        partial void OnShowUnknownChanged(bool value) => RefreshFilteredPlugins();

        partial void OnSelectedProductVisibilityFilterChanged(ProductVisibilityFilter value) => RefreshFilteredPlugins();

        partial void OnShowFavoritesOnlyChanged(bool value) => RefreshFilteredPlugins();

        partial void OnProductSearchTextChanged(string value) => RefreshFilteredPlugins();

        partial void OnSelectedCategoryChanging(CategoryNodeViewModel? oldValue, CategoryNodeViewModel? newValue)
        {
        }

        partial void OnSelectedCategoryChanged(CategoryNodeViewModel? value)
        {
            // A null value comes from deselection, including being cleared by another tree's
            // handler. In that case the source and inspector context set by that handler are left
            // alone, and only the refresh and history steps run.
            if (value is not null)
            {
                _productListSource = ProductListSource.Library;
                // Clearing the other trees runs their Changed hooks with null. Those skip their
                // non-null branch, so they do not overwrite the library source set just above.
                SelectedSceneNode = null;
                SelectedDeckNode = null;
                _inspectorContext = InspectorContextKind.Category;
                ClearProductSelectionForNavigation();
                NotifyInspectorContextChanged();
            }

            RefreshFilteredPlugins();
            AddChildCategoryCommand.NotifyCanExecuteChanged();
            // This runs even when the value is null, so clearing a selection is also recorded in
            // navigation history.
            RecordCurrentNavigationSnapshot();
            NotifyNavigationHistoryChanged();
        }

        partial void OnSelectedSceneNodeChanging(SceneNodeViewModel? oldValue, SceneNodeViewModel? newValue)
        {
        }

        partial void OnSelectedSceneNodeChanged(SceneNodeViewModel? value)
        {
            if (value is not null)
            {
                _productListSource = ProductListSource.Scene;
                SelectedCategory = null;
                SelectedDeckNode = null;
                // A block node gets the block inspector. Any other scene node kind gets the scene
                // inspector.
                _inspectorContext = value.Kind == SceneNodeKind.Block ? InspectorContextKind.SceneBlock : InspectorContextKind.Scene;
                ClearProductSelectionForNavigation();
                NotifyInspectorContextChanged();
            }

            SelectedSceneNodeName = value?.Name ?? "";
            // Only Scene nodes show a description. A missing entry or a null stored description
            // both yield an empty string.
            SelectedSceneDescription = value?.Kind == SceneNodeKind.Scene && _sceneDescriptions.TryGetValue(value.Id, out string? description)
                ? description ?? ""
                : "";
            // A non-block selection resets the mode to All. That triggers the match-mode hook,
            // which returns early because the selection is not a block. For a block, a differing
            // stored mode re-enters that hook once.
            SelectedSceneBlockMatchMode = value?.Kind == SceneNodeKind.Block ? value.MatchMode : SceneBlockMatchMode.All;
            RefreshSelectedSceneRules();
            RefreshFilteredPlugins();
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

        partial void OnSelectedDeckNodeChanging(DeckNodeViewModel? oldValue, DeckNodeViewModel? newValue)
        {
        }

        partial void OnSelectedDeckNodeChanged(DeckNodeViewModel? value)
        {
            if (value is not null)
            {
                _productListSource = ProductListSource.Deck;
                SelectedCategory = null;
                SelectedSceneNode = null;
                // A Deck node gets the deck inspector. Any other deck node kind is treated as a
                // scene inside a deck.
                _inspectorContext = value.Kind == DeckNodeKind.Deck ? InspectorContextKind.Deck : InspectorContextKind.DeckScene;
                ClearProductSelectionForNavigation();
                NotifyInspectorContextChanged();
            }

            // Name and description editing apply only to Deck nodes. Scenes inside a deck clear
            // both fields.
            SelectedDeckName = value?.Kind == DeckNodeKind.Deck ? value.Name : "";
            SelectedDeckDescription = value?.Kind == DeckNodeKind.Deck ? value.Description ?? "" : "";
            RefreshFilteredPlugins();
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

        partial void OnSelectedSceneBlockMatchModeChanged(SceneBlockMatchMode value)
        {
            // Only blocks store a match mode, so the reset to All for non-block selections is not
            // persisted.
            if (SelectedSceneNode?.Kind != SceneNodeKind.Block)
                return;

            Guid blockId = SelectedSceneNode.Id;
            _catalogStore.SaveSceneBlockMatchMode(blockId, value);
            // After reloading scenes from the store, the block is looked up again by its saved id
            // so the selection points into the reloaded tree.
            LoadScenesFromStore();
            SelectedSceneNode = FindSceneNodeById(blockId);
            RefreshFilteredPlugins();
        }

        partial void OnSelectedSceneNodeNameChanged(string value) => SaveSelectedSceneNodeCommand.NotifyCanExecuteChanged();

        /// <summary>
        /// The new category name feeds both the add-root and add-child commands.
        /// </summary>
        partial void OnNewCategoryNameChanged(string value)
        {
            AddRootCategoryCommand.NotifyCanExecuteChanged();
            AddChildCategoryCommand.NotifyCanExecuteChanged();
        }

        partial void OnNewTagNameChanged(string value) => AddTagToSelectedPluginCommand.NotifyCanExecuteChanged();

        partial void OnNewHostedProductNameChanged(string value)
        {
            OnPropertyChanged(nameof(CanAddHostedProduct));
            AddHostedProductCommand.NotifyCanExecuteChanged();
        }

        partial void OnNewSceneItemNameChanged(string value)
        {
            AddSceneCommand.NotifyCanExecuteChanged();
            AddSceneBlockCommand.NotifyCanExecuteChanged();
        }

        partial void OnSelectedSceneRuleChanged(SceneRuleInfo? value)
        {
            // Picking an include-product rule selects its target product. Other rule kinds and a
            // null rule do nothing.
            if (value?.Kind == SceneRuleKind.IncludeProduct)
                SelectPluginForSceneRule(value.TargetId);
        }

        /// <summary>
        /// Changing the scan profile reloads the list of scan locations shown for it.
        /// </summary>
        partial void OnSelectedScanProfileChanged(ScanProfile value) => RefreshScanLocations();
    }
}
