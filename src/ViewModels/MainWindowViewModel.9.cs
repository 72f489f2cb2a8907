using System;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PluginBrowser.Models;

namespace PluginBrowser.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Searches each root scene in order and returns the first match found depth-first. Returns
        /// null when Scenes is empty or no node has the id.
        /// </summary>
        private SceneNodeViewModel? FindSceneNodeById(Guid sceneNodeId)
        {
            foreach (var scene in Scenes)
            {
                var match = FindSceneNodeById(scene, sceneNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        private DeckNodeViewModel? FindDeckNodeById(Guid deckNodeId)
        {
            foreach (var deck in Decks)
            {
                var match = FindDeckNodeById(deck, deckNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order search: a node is tested before its children, so if ids repeat, the match
        /// nearest the root and earliest in order wins. Recursion depth equals tree depth.
        /// </summary>
        private static DeckNodeViewModel? FindDeckNodeById(DeckNodeViewModel node, Guid deckNodeId)
        {
            if (node.Id == deckNodeId)
            {
                return node;
            }

            foreach (var child in node.Children)
            {
                var match = FindDeckNodeById(child, deckNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        private static SceneNodeViewModel? FindSceneNodeById(SceneNodeViewModel node, Guid sceneNodeId)
        {
            if (node.Id == sceneNodeId)
            {
                return node;
            }

            foreach (var child in node.Children)
            {
                var match = FindSceneNodeById(child, sceneNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches only the subtree under the given category. The caller chooses the root, and
        /// null means the id is not in that subtree.
        /// </summary>
        private static CategoryNodeViewModel? FindCategoryById(CategoryNodeViewModel category, Guid categoryId)
        {
            if (category.Id == categoryId)
            {
                return category;
            }

            foreach (var child in category.Children)
            {
                var match = FindCategoryById(child, categoryId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }
        /// <summary>
        /// Changing the selection raises change notifications for every derived property and
        /// re-checks these commands. A new member that reads SelectedPlugin must be added to these
        /// lists, or the view keeps showing the old value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedPluginName), nameof(SelectedPluginFormat), nameof(SelectedPluginPath), nameof(SelectedPluginCategoryText), nameof(CanAssignSelectedPluginToCategory), nameof(CanSaveSelectedPluginMetadata), nameof(HasSelectedPlugin), nameof(CanSplitSelectedPluginInstallation), nameof(HasInspectorContext), nameof(ShowSwitchToSelectedProductPrompt), nameof(SwitchToSelectedProductPromptText), nameof(SwitchToSelectedProductHelpText), nameof(CanAddHostedProduct), nameof(ShowHostedProductManager), nameof(IsSelectedPluginHostedContent), nameof(CanShowSelectedPluginHost), nameof(SelectedPluginHostText), nameof(CanAddSelectedProductPresetRule), nameof(PresetRuleHelpText))]
        [NotifyCanExecuteChangedFor(nameof(SaveSelectedPluginMetadataCommand), nameof(AddHostedProductCommand), nameof(ShowSelectedPluginHostCommand))]
        private PluginProduct? _selectedPlugin;

        [ObservableProperty]
        private string _pluginName = "";

        [ObservableProperty]
        private string _pluginVendor = "";

        /// <summary>
        /// Alias, product link and image path each refresh HasPluginReferenceData, so clearing any
        /// one of them updates it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPluginReferenceData))]
        private string _pluginAlias = "";

        [ObservableProperty]
        private string _pluginDescription = "";

        [ObservableProperty]
        private string _pluginUseCase = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPluginReferenceData))]
        private string _pluginProductUrl = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPluginReferenceData))]
        private string _pluginImagePath = "";

        [ObservableProperty]
        private bool _pluginDetailsAreDirty;

        [ObservableProperty]
        private bool _pluginIsFavorite;

        [ObservableProperty]
        private bool _pluginIsHidden;

        /// <summary>
        /// All format filters start true, so every format is shown until the user turns one off.
        /// </summary>
        [ObservableProperty]
        private bool _showVst3 = true;

        [ObservableProperty]
        private bool _showVst2 = true;

        [ObservableProperty]
        private bool _showClap = true;

        [ObservableProperty]
        private bool _showAudioUnit = true;

        [ObservableProperty]
        private bool _showLv2 = true;

        [ObservableProperty]
        private bool _showAax = true;

        [ObservableProperty]
        private bool _showUnknown = true;

        [ObservableProperty]
        private ProductVisibilityFilter _selectedProductVisibilityFilter = ProductVisibilityFilter.All;

        [ObservableProperty]
        private bool _showFavoritesOnly;

        /// <summary>
        /// Re-checks whether ClearProductSearchCommand can run each time the text changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ClearProductSearchCommand))]
        private string _productSearchText = "";

        /// <summary>
        /// The preset name decides whether a preset rule can be added, so editing it refreshes that
        /// state and its help text.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanAddSelectedProductPresetRule), nameof(PresetRuleHelpText))]
        private string _newScenePresetName = "";
    }
}
