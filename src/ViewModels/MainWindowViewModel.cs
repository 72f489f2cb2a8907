/*
 * Holds the main window's selection state and derives from it which inspector panel shows, what
 * its title says and which edit, delete, undo and navigation actions are enabled. Selections are
 * CommunityToolkit [ObservableProperty] fields. Their attributes tell the generated setters which
 * computed properties to re-announce and which commands to re-query. Most Show* flags need two
 * things: _inspectorContext must name a panel, and the matching selection must be of the right
 * kind. CanDeleteSelectedItem, SelectedDeleteItemDescription and SelectedDeleteItemIsUndoable then
 * read those flags in a fixed priority order.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using PluginBrowser.Data;
using PluginBrowser.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed name passed wherever product data is stored; changing it changes the storage identity
    /// that existing data is found under.
    /// </summary>
    private const string ProductStorageName = "SceneDeck";
    /// <summary>
    /// Upper bound for a downloaded image: 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    private const int MaxDownloadedImageBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Starts on the full product list rather than a filtered subset.
    /// </summary>
    private ProductListSource _productListSource = ProductListSource.All;
    /// <summary>
    /// Chooses which inspector panel the Show* properties and the title/subtitle switches report;
    /// it starts on the product panel.
    /// </summary>
    private InspectorContextKind _inspectorContext = InspectorContextKind.Product;
    private bool _isRefreshingFilteredPlugins;
    private bool _isRestoringNavigation;
    private PluginProduct? _lastWorkingPlugin;

    /// <summary>
    /// Every computed property or command that reads SelectedPlugin is listed below so the
    /// generated setter raises its change. A new dependent property that is not added here will
    /// show stale values in the UI.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPluginName))]
    [NotifyPropertyChangedFor(nameof(SelectedPluginFormat))]
    [NotifyPropertyChangedFor(nameof(SelectedPluginInstallationCountText))]
    [NotifyPropertyChangedFor(nameof(SelectedPluginCategoryText))]
    [NotifyPropertyChangedFor(nameof(CanAssignSelectedPluginToCategory))]
    [NotifyPropertyChangedFor(nameof(CanSaveSelectedPluginMetadata))]
    [NotifyPropertyChangedFor(nameof(HasSelectedPlugin))]
    [NotifyPropertyChangedFor(nameof(CanSplitSelectedPluginInstallation))]
    [NotifyPropertyChangedFor(nameof(HasInspectorContext))]
    [NotifyPropertyChangedFor(nameof(ShowSwitchToSelectedProductPrompt))]
    [NotifyPropertyChangedFor(nameof(SwitchToSelectedProductPromptText))]
    [NotifyPropertyChangedFor(nameof(SwitchToSelectedProductHelpText))]
    [NotifyPropertyChangedFor(nameof(CanAddHostedProduct))]
    [NotifyPropertyChangedFor(nameof(ShowHostedProductManager))]
    [NotifyPropertyChangedFor(nameof(IsSelectedPluginHostedContent))]
    [NotifyPropertyChangedFor(nameof(CanShowSelectedPluginHost))]
    [NotifyPropertyChangedFor(nameof(SelectedPluginHostText))]
    [NotifyPropertyChangedFor(nameof(CanAddSelectedProductPresetRule))]
    [NotifyPropertyChangedFor(nameof(PresetRuleHelpText))]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedPluginMetadataCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddHostedProductCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowSelectedPluginHostCommand))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private PluginProduct? _selectedPlugin;

    /// <summary>
    /// Drives CanSaveSelectedPluginMetadata and PluginDetailsDirtyText.
    /// </summary>
    [ObservableProperty]
    private bool _pluginDetailsAreDirty;
    [ObservableProperty]
    private bool _pluginIsFavorite;
    [ObservableProperty]
    private bool _pluginIsHidden;
    /// <summary>
    /// Starts with both visible and hidden products included.
    /// </summary>
    [ObservableProperty]
    private ProductVisibilityFilter _selectedProductVisibilityFilter = ProductVisibilityFilter.VisibleAndHidden;

    [ObservableProperty]
    private bool _showFavoritesOnly;

    /// <summary>
    /// Feeds the category inspector and the category add/remove/delete enablement listed below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddChildCategory))]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedCategory))]
    [NotifyPropertyChangedFor(nameof(CategoryProductBreakdownText))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private CategoryNodeViewModel? _selectedCategory;

    /// <summary>
    /// A scene node is either a Scene or a Block. Its Kind decides which editor flags turn true, so
    /// both kinds must notify the same dependents.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSceneBlockCommand))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedSceneBlock))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedSceneNode))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedSceneDescription))]
    [NotifyPropertyChangedFor(nameof(HasSelectedSceneNode))]
    [NotifyPropertyChangedFor(nameof(CanExportSelectedSceneAsDawProject))]
    [NotifyPropertyChangedFor(nameof(HasInspectorContext))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private SceneNodeViewModel? _selectedSceneNode;

    /// <summary>
    /// Deck nodes are either a Deck or a SceneReference. CanEditSelectedDeck and
    /// CanMoveSelectedDeckScene each accept only one of these kinds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInspectorContext))]
    [NotifyPropertyChangedFor(nameof(CanExportSelectedSceneAsDawProject))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedDeck))]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedDeckNode))]
    [NotifyPropertyChangedFor(nameof(CanMoveSelectedDeckScene))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private DeckNodeViewModel? _selectedDeckNode;

    /// <summary>
    /// Starts on SceneBlockMatchMode.All.
    /// </summary>
    [ObservableProperty]
    private SceneBlockMatchMode _selectedSceneBlockMatchMode = SceneBlockMatchMode.All;

    /// <summary>
    /// The hosted product chosen in the host's manager list; remove and show are both enabled by a
    /// non-null value alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedHostedProduct))]
    [NotifyPropertyChangedFor(nameof(CanShowSelectedHostedProduct))]
    [NotifyCanExecuteChangedFor(nameof(ShowSelectedHostedProductCommand))]
    private PluginProduct? _selectedHostedProduct;

    /// <summary>
    /// The installation row chosen in the product inspector; its Split button acts on this one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedInstallation))]
    [NotifyCanExecuteChangedFor(nameof(SplitSelectedInstallationCommand))]
    private PluginInstallation? _selectedInstallation;

    /// <summary>
    /// Target category for assignment; special nodes are rejected by
    /// CanAssignSelectedPluginToCategory.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAssignSelectedPluginToCategory))]
    private CategoryNodeViewModel? _assignmentCategory;

    /// <summary>
    /// Category assignment to drop from the selected product; it also makes the product inspector's
    /// delete action available.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedPluginFromCategory))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private CategoryNodeViewModel? _removalCategory;

    /// <summary>
    /// Tag chosen for removal from the selected product.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedTag))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private TagInfo? _selectedTag;

    /// <summary>
    /// Rule chosen inside the selected scene block. Whether its removal is undoable depends on its
    /// PresetId.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedSceneRule))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedItem))]
    private SceneRuleInfo? _selectedSceneRule;

    [ObservableProperty]
    private bool _isScanning;

    /// <summary>
    /// Starts on scanning for the current operating system.
    /// </summary>
    [ObservableProperty]
    private ScanProfile _selectedScanProfile = ScanProfile.CurrentOS;

    public string DatabasePath => _catalogStore.DatabasePath;

    public string AppVersion => "Version " + (typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    public bool HasSelectedInstallation => SelectedInstallation is not null;

    public bool HasPlugins => Plugins.Count > 0;

    public bool HasSelectedPlugin => SelectedPlugin is not null;

    /// <summary>
    /// Hosted content cannot itself host products, and a blank or whitespace-only name blocks the
    /// add.
    /// </summary>
    public bool CanAddHostedProduct =>
        SelectedPlugin is not null &&
        !SelectedPlugin.IsHostedContent &&
        !string.IsNullOrWhiteSpace(NewHostedProductName);

    public bool CanRemoveSelectedHostedProduct => SelectedHostedProduct is not null;
    public bool CanShowSelectedHostedProduct => SelectedHostedProduct is not null;
    /// <summary>
    /// Needs the product panel to be showing, so a selected product behind a scene or deck panel
    /// hides the manager.
    /// </summary>
    public bool ShowHostedProductManager => ShowProductInspector && SelectedPlugin is not null && !SelectedPlugin.IsHostedContent;
    public bool IsSelectedPluginHostedContent => SelectedPlugin?.IsHostedContent == true;
    /// <summary>
    /// The host id must also resolve to a product in Plugins, the whole catalog. A host that is
    /// missing from it disables the command.
    /// </summary>
    public bool CanShowSelectedPluginHost => SelectedPlugin?.HostProductId is Guid hostProductId &&
        Plugins.Any(product => product.Id == hostProductId);
    /// <summary>
    /// A hosted product with no recorded host name reads "Hosted by plugin"; products that are not
    /// hosted give an empty string.
    /// </summary>
    public string SelectedPluginHostText => SelectedPlugin?.IsHostedContent == true
        ? "Hosted by " + (SelectedPlugin.HostProductName ?? "plugin")
        : string.Empty;
    public bool HasSelectedSceneNode => SelectedSceneNode is not null;
    /// <summary>
    /// Export is possible from either the scene tree or the deck tree, whichever has a selection.
    /// </summary>
    public bool CanExportSelectedSceneAsDawProject => SelectedSceneNode is not null || SelectedDeckNode is not null;
    /// <summary>
    /// True for any selection, whichever panel _inspectorContext names.
    /// </summary>
    public bool HasInspectorContext => HasSelectedPlugin || SelectedCategory is not null || SelectedSceneNode is not null || SelectedDeckNode is not null;
    public bool ShowProductInspector => _inspectorContext == InspectorContextKind.Product && HasSelectedPlugin;
    public bool ShowCategoryInspector => _inspectorContext == InspectorContextKind.Category && SelectedCategory is not null;
    /// <summary>
    /// Context and node kind must agree. With context Scene and a Block selected, this and
    /// ShowSceneBlockInspector are both false, so neither editor shows.
    /// </summary>
    public bool ShowSceneInspector => _inspectorContext == InspectorContextKind.Scene && SelectedSceneNode?.Kind == SceneNodeKind.Scene;
    public bool ShowSceneBlockInspector => _inspectorContext == InspectorContextKind.SceneBlock && CanEditSelectedSceneBlock;
    public bool ShowDeckInspector => _inspectorContext == InspectorContextKind.Deck && SelectedDeckNode?.Kind == DeckNodeKind.Deck;
    public bool ShowDeckSceneInspector => _inspectorContext == InspectorContextKind.DeckScene && SelectedDeckNode?.Kind == DeckNodeKind.SceneReference;
    public bool ShowBatchSuggestionsInspector => _inspectorContext == InspectorContextKind.BatchSuggestions;
    /// <summary>
    /// One editor serves both scene and scene-block panels.
    /// </summary>
    public bool ShowSceneNodeEditor => ShowSceneInspector || ShowSceneBlockInspector;
    /// <summary>
    /// Shown only while a scene or deck panel is pinned and a product is selected, offering a way
    /// to switch to that product.
    /// </summary>
    public bool ShowSwitchToSelectedProductPrompt => (ShowSceneInspector || ShowSceneBlockInspector || ShowDeckInspector || ShowDeckSceneInspector) && HasSelectedPlugin;
    public bool HasPluginReferenceData =>
        !string.IsNullOrWhiteSpace(PluginAlias) ||
        !string.IsNullOrWhiteSpace(PluginProductUrl) ||
        !string.IsNullOrWhiteSpace(PluginImagePath);
    public string SwitchToSelectedProductPromptText => SelectedPlugin is null
        ? string.Empty
        : "Selected product: " + SelectedPlugin.DisplayName;
    /// <summary>
    /// Any context not listed, including Scene itself, gets the scene wording.
    /// </summary>
    public string SwitchToSelectedProductHelpText => _inspectorContext switch
    {
        InspectorContextKind.SceneBlock => "The scene block editor is pinned while you build rules.",
        InspectorContextKind.Deck => "The deck editor is pinned while you review deck results.",
        InspectorContextKind.DeckScene => "The deck scene reference is pinned while you review its results.",
        _ => "The scene editor is pinned while you review scene results."
    };
    public string InspectorTitle => _inspectorContext switch
    {
        InspectorContextKind.Product => "Plugin Details",
        InspectorContextKind.Category => "Category",
        InspectorContextKind.Scene => "Scene",
        InspectorContextKind.SceneBlock => "Scene Query Block",
        InspectorContextKind.Deck => "Deck",
        InspectorContextKind.DeckScene => "Deck Scene",
        InspectorContextKind.BatchSuggestions => "Batch Suggestions",
        _ => string.Empty
    };
    /// <summary>
    /// Batch suggestions show a live count, e.g. "3 suggested assignment(s)"; the other non-product
    /// panels echo the selected node's name or path.
    /// </summary>
    public string InspectorSubtitle => _inspectorContext switch
    {
        InspectorContextKind.Product => "Product metadata, tags, and DAW lookup helpers.",
        InspectorContextKind.Category => SelectedCategory?.DisplayPath ?? string.Empty,
        InspectorContextKind.Scene => SelectedSceneNode?.Name ?? string.Empty,
        InspectorContextKind.SceneBlock => SelectedSceneNode?.Name ?? string.Empty,
        InspectorContextKind.Deck => SelectedDeckNode?.Name ?? string.Empty,
        InspectorContextKind.DeckScene => SelectedDeckNode?.Name ?? string.Empty,
        InspectorContextKind.BatchSuggestions => $"{BatchCategorySuggestions.Count} suggested assignment(s)",
        _ => string.Empty
    };
    public string PluginDetailsDirtyText => PluginDetailsAreDirty ? "Unsaved changes" : "Saved automatically";
    /// <summary>
    /// Special category nodes cannot be assignment targets.
    /// </summary>
    public bool CanAssignSelectedPluginToCategory => SelectedPlugin is not null && AssignmentCategory is not null && !AssignmentCategory.IsSpecialNode;
    public bool CanRemoveSelectedPluginFromCategory => SelectedPlugin is not null && RemovalCategory is not null;
    public bool CanRemoveSelectedTag => SelectedPlugin is not null && SelectedTag is not null;
    public bool HasSuggestedCategories => SuggestedCategories.Count > 0;
    /// <summary>
    /// Both suggestion flags are false outside the product panel, so neither the list nor its
    /// empty-state text shows there.
    /// </summary>
    public bool HasNoSuggestedCategories => ShowProductInspector && !HasSuggestedCategories;
    public bool ShowCategorySuggestions => ShowProductInspector && HasSuggestedCategories;
    public bool HasBatchCategorySuggestions => BatchCategorySuggestions.Count > 0;
    public bool CanRemoveSelectedSceneRule => SelectedSceneRule is not null;
    public bool CanSaveSelectedPluginMetadata => SelectedPlugin is not null && PluginDetailsAreDirty;
    /// <summary>
    /// Lifted comparison: with no selection, null &gt; 1 is false. A product with exactly one
    /// installation cannot be split.
    /// </summary>
    public bool CanSplitSelectedPluginInstallation => SelectedPlugin?.Installations.Count > 1;
    public bool CanAddChildCategory => SelectedCategory is not null && !SelectedCategory.IsSpecialNode;
    public bool CanRemoveSelectedCategory => SelectedCategory is not null && !SelectedCategory.IsSpecialNode;
    public bool CanEditSelectedSceneBlock => SelectedSceneNode?.Kind == SceneNodeKind.Block;
    public bool CanEditSelectedDeck => SelectedDeckNode?.Kind == DeckNodeKind.Deck;
    public bool CanRemoveSelectedDeckNode => SelectedDeckNode is not null;
    public bool CanMoveSelectedDeckScene => SelectedDeckNode?.Kind == DeckNodeKind.SceneReference;
    /// <summary>
    /// Needs a scene block being edited, a selected product and a preset name; PresetRuleHelpText
    /// explains whichever of these is missing first.
    /// </summary>
    public bool CanAddSelectedProductPresetRule =>
        CanEditSelectedSceneBlock &&
        SelectedPlugin is not null &&
        !string.IsNullOrWhiteSpace(NewScenePresetName);

    public string PresetRuleHelpText
    {
        get
        {
            // Checks run in the same order as CanAddSelectedProductPresetRule, so the message
            // names the first missing piece.
            if (!CanEditSelectedSceneBlock)
            {
                return "Select a scene block before adding a preset rule.";
            }

            if (SelectedPlugin is null)
            {
                return "Select a product rule or product before adding a preset.";
            }

            if (string.IsNullOrWhiteSpace(NewScenePresetName))
            {
                return $"Enter or choose a preset for {SelectedPlugin.DisplayName}.";
            }

            // The preset name is trimmed for display, e.g. "  Lead " reads as "Lead".
            return $"Ready to add {SelectedPlugin.DisplayName} with preset {NewScenePresetName.Trim()}.";
        }
    }

    public bool CanEditSelectedSceneNode => SelectedSceneNode is not null;
    public bool CanEditSelectedSceneDescription => SelectedSceneNode?.Kind == SceneNodeKind.Scene;
    public bool CanUndoLastAction => _undoStack.Count > 0;
    public bool CanRedoLastAction => _redoStack.Count > 0;
    /// <summary>
    /// Peek shows the most recent action's description without removing it, e.g. "Undo Remove tag".
    /// </summary>
    public string UndoLastActionText => CanUndoLastAction ? "Undo " + _undoStack.Peek().Description : "Undo";
    public string RedoLastActionText => CanRedoLastAction ? "Redo " + _redoStack.Peek().Description : "Redo";
    /// <summary>
    /// Any one matching pair enables delete. Each pair requires its panel to be showing, so a
    /// selection in a hidden panel does not count.
    /// </summary>
    public bool CanDeleteSelectedItem =>
        (ShowSceneBlockInspector && CanRemoveSelectedSceneRule) ||
        (ShowDeckInspector && CanRemoveSelectedDeckNode) ||
        (ShowDeckSceneInspector && CanRemoveSelectedDeckNode) ||
        ((ShowSceneInspector || ShowSceneBlockInspector) && HasSelectedSceneNode) ||
        (ShowCategoryInspector && CanRemoveSelectedCategory) ||
        (ShowProductInspector && CanRemoveSelectedPluginFromCategory) ||
        (ShowProductInspector && CanRemoveSelectedTag);

    /// <summary>
    /// Checks run in priority order: scene rule, deck node, scene node, category, category
    /// assignment, then tag. The first match names the item, so a product with both a removal
    /// category and a tag reports the assignment.
    /// </summary>
    public string SelectedDeleteItemDescription
    {
        get
        {
            if (ShowSceneBlockInspector && CanRemoveSelectedSceneRule)
            {
                // Takes precedence over the scene block itself when a rule inside it is selected.
                return "rule \"" + SelectedSceneRule?.DisplayText + "\"";
            }

            if ((ShowDeckInspector || ShowDeckSceneInspector) && SelectedDeckNode is not null)
            {
                return SelectedDeckNode.Kind == DeckNodeKind.Deck
                    ? "deck \"" + SelectedDeckNode.Name + "\""
                    : "deck scene \"" + SelectedDeckNode.Name + "\"";
            }

            if ((ShowSceneInspector || ShowSceneBlockInspector) && SelectedSceneNode is not null)
            {
                return SelectedSceneNode.Kind == SceneNodeKind.Scene
                    ? "scene \"" + SelectedSceneNode.Name + "\""
                    : "scene block \"" + SelectedSceneNode.Name + "\"";
            }

            // Special category nodes are never described as deletable categories.
            if (ShowCategoryInspector && SelectedCategory is not null && !SelectedCategory.IsSpecialNode)
            {
                return "category \"" + SelectedCategory.DisplayPath + "\"";
            }

            if (ShowProductInspector && RemovalCategory is not null)
            {
                return "category assignment \"" + RemovalCategory.DisplayPath + "\"";
            }

            if (ShowProductInspector && SelectedTag is not null)
            {
                return "tag \"" + SelectedTag.Name + "\"";
            }

            // Generic wording when nothing above matches.
            return "selected item";
        }
    }

    /// <summary>
    /// Walks the same priority order as SelectedDeleteItemDescription so the warning matches the
    /// item named.
    /// </summary>
    public bool SelectedDeleteItemIsUndoable
    {
        get
        {
            if (ShowSceneBlockInspector && CanRemoveSelectedSceneRule)
            {
                // Only rules without a preset id count as undoable; a rule carrying a PresetId
                // does not.
                return SelectedSceneRule?.PresetId is null;
            }

            if (ShowDeckSceneInspector && SelectedDeckNode?.Kind == DeckNodeKind.SceneReference)
            {
                return true;
            }

            // Deleting a whole deck, a scene or a scene block is reported as not undoable, while
            // removing a deck scene reference is.
            if (ShowDeckInspector && SelectedDeckNode?.Kind == DeckNodeKind.Deck)
            {
                return false;
            }

            if ((ShowSceneInspector || ShowSceneBlockInspector) && HasSelectedSceneNode)
            {
                return false;
            }

            if (ShowCategoryInspector && CanRemoveSelectedCategory)
            {
                return true;
            }

            if (ShowProductInspector && CanRemoveSelectedPluginFromCategory)
            {
                return true;
            }

            if (ShowProductInspector && CanRemoveSelectedTag)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Shown beside the delete confirmation, chosen by SelectedDeleteItemIsUndoable.
    /// </summary>
    public string SelectedDeleteUndoWarningText =>
        SelectedDeleteItemIsUndoable
            ? "You can undo this from Edit > Undo."
            : "This action cannot currently be undone.";

    /// <summary>
    /// Back needs at least one earlier entry: index 0 is the oldest.
    /// </summary>
    public bool CanNavigateBack => _navigationHistoryIndex > 0;
    /// <summary>
    /// With 3 entries and index 1, forward is true; at index 2 it is false. A negative index
    /// disables both directions.
    /// </summary>
    public bool CanNavigateForward => _navigationHistoryIndex >= 0 && _navigationHistoryIndex < _navigationHistory.Count - 1;
}
