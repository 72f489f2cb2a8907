using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Models;
using PluginBrowser.Services;
using System.Diagnostics.CodeAnalysis;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddChildCategory))]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedCategory))]
    [NotifyPropertyChangedFor(nameof(CategoryProductBreakdownText))]
    private CategoryNodeViewModel? _selectedCategory;

    /// <summary>
    /// Several inspector flags and the can-execute of AddSceneBlockCommand depend on the selected
    /// scene node, so they are re-raised whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedSceneBlock))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedSceneNode))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedSceneDescription))]
    [NotifyPropertyChangedFor(nameof(HasSelectedSceneNode))]
    [NotifyPropertyChangedFor(nameof(CanExportSelectedSceneAsDawProject))]
    [NotifyPropertyChangedFor(nameof(HasInspectorContext))]
    [NotifyCanExecuteChangedFor(nameof(AddSceneBlockCommand))]
    private SceneNodeViewModel? _selectedSceneNode;

    /// <summary>
    /// The deck editing, removal and move flags depend on this selection and are re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInspectorContext))]
    [NotifyPropertyChangedFor(nameof(CanExportSelectedSceneAsDawProject))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedDeck))]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedDeckNode))]
    [NotifyPropertyChangedFor(nameof(CanMoveSelectedDeckScene))]
    private DeckNodeViewModel? _selectedDeckNode;

    [ObservableProperty]
    private SceneBlockMatchMode _selectedSceneBlockMatchMode = SceneBlockMatchMode.Marked;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedSceneNodeCommand))]
    private string _selectedSceneNodeName = string.Empty;

    [ObservableProperty]
    private string _selectedSceneDescription = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedDeckCommand))]
    private string _selectedDeckName = string.Empty;

    [ObservableProperty]
    private string _selectedDeckDescription = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddRootCategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddChildCategoryCommand))]
    private string _newCategoryName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddTagToSelectedPluginCommand))]
    private string _newTagName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddHostedProductCommand))]
    private string _newHostedProductName = string.Empty;

    [ObservableProperty]
    private string _newHostedProductVendor = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedHostedProduct))]
    [NotifyPropertyChangedFor(nameof(CanShowSelectedHostedProduct))]
    [NotifyCanExecuteChangedFor(nameof(ShowSelectedHostedProductCommand))]
    private PluginProduct? _selectedHostedProduct;

    /// <summary>
    /// AddSceneBlockCommand is re-evaluated both here and when the selected scene node changes,
    /// since its availability depends on both.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSceneCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddSceneBlockCommand))]
    private string _newSceneItemName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAssignSelectedPluginToCategory))]
    private CategoryNodeViewModel? _assignmentCategory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedPluginFromCategory))]
    private CategoryNodeViewModel? _removalCategory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedTag))]
    private TagInfo? _selectedTag;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemoveSelectedSceneRule))]
    private SceneRuleInfo? _selectedSceneRule;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private ScanProfile? _selectedScanProfile;

    [ObservableProperty]
    private string _scanRootFolder;

    [ObservableProperty]
    private string _statusText = PluginBrowser.Services.Localization.Get("Status.StartupCollection");
    partial void OnSelectedPluginChanging(PluginProduct? oldValue, PluginProduct? newValue)
    {
        // The changing hook runs before the new value is stored. Pending editor edits still belong
        // to oldValue at this point, so they are saved against it before the fields are reloaded.
        SavePluginDetailsIfDirty(oldValue);
    }

    partial void OnSelectedPluginChanged(PluginProduct? value)
    {
        // A null selection leaves the last working plugin unchanged, so it holds the most recent
        // non-null selection.
        if (value is not null)
        {
            _lastWorkingPlugin = value;
        }

        LoadPluginEditorFields(value);
        // No navigation snapshot is recorded while the filtered list is being refreshed, or when
        // the inspector is not showing a product. A reselection during a refresh therefore adds no
        // history entry.
        if (value is not null && !_isRefreshingFilteredPlugins && _inspectorContext == InspectorContextKind.Product)
        {
            RecordCurrentNavigationSnapshot();
        }
    }

    /// <summary>
    /// Every editor field hook marks the details dirty. The save in the changing hook is gated on
    /// that state.
    /// </summary>
    partial void OnPluginNameChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginVendorChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginAliasChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginDescriptionChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginUseCaseChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginProductUrlChanged(string value) => MarkPluginDetailsDirty();

    partial void OnPluginImagePathChanged(string value) => MarkPluginDetailsDirty();
}
