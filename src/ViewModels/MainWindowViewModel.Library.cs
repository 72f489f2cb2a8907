/*
 * Library side of the main window view model: the collections and properties the view binds to,
 * startup loading from the catalog store, scanning, reset, import and export, and product images
 * kept in a local folder. The constructor and ResetDatabase follow one load sequence: categories,
 * catalog, tags, scenes, decks, then scan locations, default selections and a refresh of the
 * filtered list. Each export and import starts with FlushPendingPluginDetails, so pending edits in
 * the detail fields are handled before the store or the list is read. The per-product category and
 * tag dictionaries are cleared whenever reset or import replaces the store content. Image saving,
 * whether from a local file or a URL, goes through CreateManagedImagePath and
 * AssignManagedImageToPlugin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Data;
using PluginBrowser.Models;
using PluginBrowser.Services;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Summary line for the selected category. "All products" and inbox nodes report
    /// FilteredPlugins.Count. Other nodes count direct assignments over every product in Plugins.
    /// Any filtered product beyond those is reported as coming from child categories.
    /// </summary>
    public string CategoryProductBreakdownText
    {
        get
        {
            if (SelectedCategory is null)
            {
                return "";
            }

            if (SelectedCategory.IsAllProducts)
            {
                return $"{FilteredPlugins.Count} total product(s).";
            }

            if (SelectedCategory.IsInbox)
            {
                return $"{FilteredPlugins.Count} uncategorized product(s).";
            }

            // This count runs over the unfiltered Plugins, so it ignores search and format
            // filters.
            var directCount = Plugins.Count(plugin => GetCategoryIds(plugin.Id).Contains(SelectedCategory.Id));

            if (SelectedCategory.Children.Count == 0)
            {
                return $"{directCount} directly assigned product(s).";
            }

            // FilteredPlugins can be smaller than directCount because it is filtered, so the
            // difference is clamped at zero. Example: 12 filtered and 5 direct gives "5 direct
            // product(s), 7 from child categories", while 3 filtered and 5 direct gives 0 from
            // children.
            var childCount = Math.Max(0, FilteredPlugins.Count - directCount);
            return $"{directCount} direct product(s), {childCount} from child categories.";
        }
    }

    public string SelectedPluginName => SelectedPlugin?.DisplayName ?? "Select a plugin";
    public string SelectedPluginFormat => SelectedPlugin?.FormatSummary ?? "-";
    public string SelectedPluginInstallationCountText => SelectedPlugin is null ? "-" : $"{SelectedPlugin.Installations.Count} installation(s)";

    public string SelectedPluginCategoryText
    {
        get
        {
            if (SelectedPlugin is null)
            {
                return "-";
            }

            // Only ids that match an entry in CategoryOptions produce a name, and names are sorted
            // alphabetically by display path. A product with no matching category shows
            // "Unsorted".
            var categoryIds = GetCategoryIds(SelectedPlugin.Id);
            var names = CategoryOptions
                .Where(category => categoryIds.Contains(category.Id))
                .Select(category => category.DisplayPath)
                .OrderBy(name => name)
                .ToList();

            return names.Count == 0 ? "Unsorted" : string.Join(", ", names);
        }
    }

    [ObservableProperty]
    private string _pluginName = "";

    [ObservableProperty]
    private string _pluginVendor = "";

    /// <summary>
    /// Alias, product URL and image path each raise HasPluginReferenceData, so the view re-reads it
    /// whenever any one of them changes.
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

    public ObservableCollection<PluginProduct> Plugins { get; } = [];
    public ObservableCollection<PluginProduct> FilteredPlugins { get; } = [];
    public ObservableCollection<CategoryNodeViewModel> Categories { get; } = [];
    public ObservableCollection<CategoryNodeViewModel> CategoryOptions { get; } = [];
    public ObservableCollection<CategoryNodeViewModel> SelectedPluginCategories { get; } = [];
    public ObservableCollection<CategorySuggestionViewModel> SuggestedCategories { get; } = [];
    public ObservableCollection<BatchCategorySuggestionViewModel> BatchCategorySuggestions { get; } = [];
    public ObservableCollection<PluginInstallation> SelectedPluginInstallations { get; } = [];
    public ObservableCollection<TagInfo> SelectedPluginTags { get; } = [];
    public ObservableCollection<TagInfo> Tags { get; } = [];
    public ObservableCollection<SceneNodeViewModel> Scenes { get; } = [];
    public ObservableCollection<DeckNodeViewModel> Decks { get; } = [];
    public ObservableCollection<SceneRuleInfo> SelectedSceneRules { get; } = [];
    public ObservableCollection<PluginPresetInfo> SelectedPluginPresets { get; } = [];
    public ObservableCollection<PluginProduct> HostedProducts { get; } = [];
    /// <summary>
    /// Filled once with every SceneBlockMatchMode value, in enum declaration order.
    /// </summary>
    public ObservableCollection<SceneBlockMatchMode> SceneBlockMatchModes { get; } = new(Enum.GetValues<SceneBlockMatchMode>());
    /// <summary>
    /// Fixed, read-only list of the three visibility filters offered to the view. The order here is
    /// the order shown.
    /// </summary>
    public IReadOnlyList<ProductVisibilityFilter> ProductVisibilityFilters { get; } =
    [
        ProductVisibilityFilter.Visible,
        ProductVisibilityFilter.VisibleAndHidden,
        ProductVisibilityFilter.HiddenOnly,
    ];
    public ObservableCollection<ScanProfile> ScanProfiles { get; } = new(Enum.GetValues<ScanProfile>());
    public ObservableCollection<string> ScanLocations { get; } = [];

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

    /// <summary>
    /// Changing the search text re-queries ClearProductSearchCommand so its enabled state tracks
    /// the text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearProductSearchCommand))]
    private string _productSearchText = "";

    /// <summary>
    /// The preset name feeds both the can-add flag and the help text for preset rules, so both are
    /// re-notified on every keystroke.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddSelectedProductPresetRule))]
    [NotifyPropertyChangedFor(nameof(PresetRuleHelpText))]
    private string _newScenePresetName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedSceneNodeCommand))]
    private string _selectedSceneNodeName = "";

    [ObservableProperty]
    private string _selectedSceneDescription = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedDeckCommand))]
    private string _selectedDeckName = "";

    [ObservableProperty]
    private string _selectedDeckDescription = "";

    /// <summary>
    /// One name box serves both add-category commands, so both re-evaluate CanExecute when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddRootCategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddChildCategoryCommand))]
    private string _newCategoryName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddTagToSelectedPluginCommand))]
    private string _newTagName = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddHostedProductCommand))]
    private string _newHostedProductName = "";

    [ObservableProperty]
    private string _newHostedProductVendor = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSceneCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddSceneBlockCommand))]
    private string _newSceneItemName = "";

    [ObservableProperty]
    private string _scanRootFolder = "";

    [ObservableProperty]
    private string _statusText = "Ready to scan known plugin locations.";

    private readonly PluginScanner _pluginScanner = new();
    private readonly PluginCatalogStore _catalogStore = new();
    /// <summary>
    /// Keyed by product Id, each value holds a set of Guids. ResetDatabase and ImportLibraryBackup
    /// clear it before reloading from the store.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>> _productCategoryIds = new();
    private readonly Dictionary<Guid, HashSet<Guid>> _productTagIds = new();
    private readonly Dictionary<Guid, string> _sceneDescriptions = new();
    private readonly Stack<UndoAction> _undoStack = new();
    private readonly Stack<UndoAction> _redoStack = new();
    private readonly List<NavigationSnapshot> _navigationHistory = [];
    /// <summary>
    /// Starts at -1 while _navigationHistory is still empty.
    /// </summary>
    private int _navigationHistoryIndex = -1;
    private ScanSettings _scanSettings = new();

    /// <summary>
    /// Computed once under the local application data folder. The directory itself is created only
    /// when CreateManagedImagePath runs.
    /// </summary>
    public string ProductImagesDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductStorageName,
        "ProductImages");

    /// <summary>
    /// The load order matters only in that selections come last. SelectedCategory and
    /// AssignmentCategory are taken from the freshly loaded lists before the first
    /// RefreshFilteredPlugins, and the status line replaces the field default.
    /// </summary>
    public MainWindowViewModel()
    {
        LoadScanSettings();
        _catalogStore.Initialize();
        LoadCategoriesFromStore();
        LoadCatalogFromStore();
        LoadTagsFromStore();
        LoadScenesFromStore();
        LoadDecksFromStore();
        RefreshScanLocations();
        SelectedCategory = Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault();
        RefreshFilteredPlugins();
        StatusText = HasPlugins
            ? $"Loaded {Plugins.Count} saved plugin candidates."
            : "Ready to scan known plugin locations.";
    }

    [RelayCommand]
    private async Task ScanKnownLocationsAsync()
    {
        // Guards against a second scan while one is running. The command can be invoked again
        // because it is async.
        if (IsScanning)
        {
            return;
        }

        IsScanning = true;
        // Materialized once, so the folder count in the status text and the list handed to the
        // scanner are the same snapshot.
        var scanLocations = GetResolvedScanLocations().ToList();
        StatusText = $"Scanning {scanLocations.Count} {SelectedScanProfile} plugin folder(s)...";

        try
        {
            // Both the scan and the store upsert run on the thread pool. Catalog reload, selection
            // and status updates resume afterwards on the calling context.
            var scannedPlugins = await Task.Run(() => _pluginScanner.Scan(scanLocations));
            await Task.Run(() => _catalogStore.UpsertScanResults(scannedPlugins));
            LoadCatalogFromStore();
            // After a scan the first product is selected, replacing whatever was selected before.
            SelectedPlugin = Plugins.FirstOrDefault();
            RefreshFilteredPlugins();
            StatusText = scannedPlugins.Count == 0
                ? "No plugins found in the configured scan locations."
                : $"Saved {scannedPlugins.Count} scanned plugin candidates.";
        }
        finally
        {
            // Runs even if scanning or saving throws, so IsScanning cannot stay stuck at true. The
            // exception still propagates to the caller.
            IsScanning = false;
            OnPropertyChanged(nameof(HasPlugins));
        }
    }

    public void ResetDatabase()
    {
        // Pending detail edits are flushed before the store is reset.
        FlushPendingPluginDetails();
        _catalogStore.ResetDatabase();
        _productCategoryIds.Clear();
        _productTagIds.Clear();
        _sceneDescriptions.Clear();
        Plugins.Clear();
        FilteredPlugins.Clear();
        Categories.Clear();
        CategoryOptions.Clear();
        SelectedPluginCategories.Clear();
        SuggestedCategories.Clear();
        BatchCategorySuggestions.Clear();
        SelectedPluginInstallations.Clear();
        SelectedPluginTags.Clear();
        SelectedPluginPresets.Clear();
        Tags.Clear();
        Scenes.Clear();
        Decks.Clear();
        SelectedSceneRules.Clear();
        // Selections are nulled before reloading so no view property keeps pointing at a product
        // or node from the old data.
        SelectedPlugin = null;
        SelectedCategory = null;
        SelectedSceneNode = null;
        SelectedDeckNode = null;
        AssignmentCategory = null;
        RemovalCategory = null;
        SelectedTag = null;
        SelectedSceneRule = null;
        ProductSearchText = "";

        // Same reload sequence as the constructor, this time against the freshly reset store.
        LoadCategoriesFromStore();
        LoadCatalogFromStore();
        LoadTagsFromStore();
        LoadScenesFromStore();
        LoadDecksFromStore();
        RefreshScanLocations();
        SelectedCategory = Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault();
        // Raised explicitly because BatchCategorySuggestions was cleared above.
        OnPropertyChanged(nameof(HasBatchCategorySuggestions));
        RefreshFilteredPlugins();
        NotifyInspectorContextChanged();
        OnPropertyChanged(nameof(HasPlugins));
        StatusText = "Database reset. Scene Deck is ready for a fresh scan.";
    }

    /// <summary>
    /// Writes only what is currently in FilteredPlugins, sorted by display name, as a JSON payload
    /// with Version 1 and scope "current-results". ExportedAt is in UTC.
    /// </summary>
    public void ExportCurrentResults(string filePath)
    {
        FlushPendingPluginDetails();

        var products = FilteredPlugins
            .OrderBy(product => product.DisplayName)
            .Select(BuildProductExport)
            .ToList();

        var payload = new
        {
            Version = 1,
            Scope = "current-results",
            ExportedAt = DateTime.UtcNow,
            ProductCount = products.Count,
            Products = products
        };

        WriteJsonFile(filePath, payload);
        StatusText = $"Exported {products.Count} current result(s) to JSON.";
    }

    public void ExportLibrary(string filePath)
    {
        FlushPendingPluginDetails();

        var products = Plugins
            .OrderBy(product => product.DisplayName)
            .Select(BuildProductExport)
            .ToList();

        // Special nodes are left out of the exported category list. CategoryCount below is taken
        // from CategoryOptions, not from this list.
        var categories = Categories
            .Where(category => !category.IsSpecialNode)
            .Select(BuildCategoryExport)
            .ToList();

        var scenes = Scenes.Select(BuildSceneExport).ToList();
        var decks = Decks.Select(BuildDeckExport).ToList();

        var payload = new
        {
            Version = 1,
            Scope = "library-backup",
            ExportedAt = DateTime.UtcNow,
            DatabasePath = _catalogStore.DatabasePath,
            ProductCount = products.Count,
            CategoryCount = CategoryOptions.Count,
            SceneCount = scenes.Count,
            DeckCount = decks.Count,
            Products = products,
            Categories = categories,
            Scenes = scenes,
            Decks = decks
        };

        WriteJsonFile(filePath, payload);
        StatusText = $"Exported library backup with {products.Count} product(s).";
    }

    public LibraryImportPreview PreviewLibraryImport(string filePath)
    {
        // Delegates entirely to the store. Nothing in the view model changes until
        // ImportLibraryBackup runs.
        return _catalogStore.PreviewLibraryImport(filePath);
    }

    public void ImportLibraryBackup(string filePath)
    {
        FlushPendingPluginDetails();
        // The store returns the counts it imported, and those counts feed the status line below.
        var preview = _catalogStore.ImportLibraryBackup(filePath);
        // Cleared before the reloads so stale per-product category and tag sets from before the
        // import are not kept.
        _productCategoryIds.Clear();
        _productTagIds.Clear();
        LoadCategoriesFromStore();
        LoadCatalogFromStore();
        LoadTagsFromStore();
        LoadScenesFromStore();
        LoadDecksFromStore();
        RefreshFilteredPlugins();
        OnPropertyChanged(nameof(HasPlugins));
        StatusText = $"Imported backup: {preview.ProductCount} product(s), {preview.InstallationCount} installation(s), {preview.CategoryCount} category item(s), {preview.SceneCount} scene(s).";
    }

    public void ExportSelectedSceneAsDawProject(string filePath)
    {
        FlushPendingPluginDetails();

        if (SelectedSceneNode is null && SelectedDeckNode is null)
        {
            StatusText = "Select a scene, scene block, or deck before exporting DAWproject.";
            return;
        }

        // When both a deck and a scene node are selected, the deck takes precedence for both the
        // name and the track groups.
        var exportName = SelectedDeckNode is not null ? GetSelectedDeckExportName() : GetSelectedSceneExportName();
        var groups = SelectedDeckNode is not null
            ? BuildDawProjectGroupsForSelectedDeckNode()
            : BuildDawProjectGroupsForSelectedSceneNode();
        // Counted before writing, so the status line reports the plugin reference tracks in the
        // groups that were passed to the writer.
        var productTrackCount = CountDawProjectProductTracks(groups);

        WriteDawProjectFile(filePath, exportName, groups);
        StatusText = $"Exported grouped DAWproject scaffold with {productTrackCount} plugin reference track(s).";
    }

    public void ExportReportMarkdown(string filePath)
    {
        FlushPendingPluginDetails();
        WriteTextFile(filePath, BuildMarkdownReport());
        StatusText = $"Exported Markdown report with {FilteredPlugins.Count} product(s).";
    }

    public void ExportReportPdf(string filePath)
    {
        FlushPendingPluginDetails();
        // The PDF is built from the plain-text line form of the report, not from the Markdown
        // output.
        WriteSimplePdf(filePath, BuildPlainTextReportLines());
        StatusText = $"Exported PDF report with {FilteredPlugins.Count} product(s).";
    }

    /// <summary>
    /// Returns null and sets a status message when nothing is selected. Callers must check for null
    /// before using the path.
    /// </summary>
    public string? CreateManagedImagePathForSelectedPlugin(string extension)
    {
        var plugin = SelectedPlugin;

        if (plugin is null)
        {
            StatusText = "Select a product before saving an image.";
            return null;
        }

        return CreateManagedImagePath(plugin, extension);
    }

    /// <summary>
    /// Picks a free file name but does not create the file. The name is the product slug plus the
    /// first six hex digits of the Id in "N" form (no hyphens). On a clash a counter starting at 2
    /// is appended. Example: for Id 3f2a9c… and ".png", the method tries slug-3f2a9c.png, then
    /// slug-3f2a9c-2.png, then slug-3f2a9c-3.png.
    /// </summary>
    private string CreateManagedImagePath(PluginProduct plugin, string extension)
    {
        Directory.CreateDirectory(ProductImagesDirectory);

        var normalizedExtension = NormalizeImageExtension(extension);
        var productSlug = SlugifyFileName(plugin.DisplayName);
        var shortId = plugin.Id.ToString("N")[..6];
        var destinationPath = Path.Combine(ProductImagesDirectory, $"{productSlug}-{shortId}{normalizedExtension}");
        var copyNumber = 2;

        while (File.Exists(destinationPath))
        {
            destinationPath = Path.Combine(ProductImagesDirectory, $"{productSlug}-{shortId}-{copyNumber}{normalizedExtension}");
            copyNumber++;
        }

        return destinationPath;
    }

    public void AssignManagedImageToSelectedPlugin(string filePath)
    {
        var plugin = SelectedPlugin;

        if (plugin is null || string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        AssignManagedImageToPlugin(plugin, filePath);
    }

    /// <summary>
    /// Id and name are captured first because RefreshFilteredPlugins rebuilds the list and can
    /// change the selection.
    /// </summary>
    private void AssignManagedImageToPlugin(PluginProduct plugin, string filePath)
    {
        var selectedPluginId = plugin.Id;
        var productName = plugin.DisplayName;

        // The path goes into the detail field, and SavePluginDetailsIfDirty then persists it for
        // this plugin.
        PluginImagePath = filePath;
        SavePluginDetailsIfDirty(plugin);
        RefreshFilteredPlugins();
        // Reselects by Id: first in the filtered list, then in the full list, and finally the
        // original instance if the plugin is in neither.
        SelectedPlugin = FilteredPlugins.FirstOrDefault(product => product.Id == selectedPluginId)
            ?? Plugins.FirstOrDefault(product => product.Id == selectedPluginId)
            ?? plugin;
        StatusText = $"Saved image for {productName}.";
    }

    public async Task DownloadImageUrlForSelectedPluginAsync(string url)
    {
        var plugin = SelectedPlugin;

        if (plugin is null)
        {
            StatusText = "Select a product before saving an image.";
            return;
        }

        // The URL is trimmed and must be absolute with an http or https scheme. Any other scheme
        // is rejected before a request is made.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var imageUri)
            || imageUri.Scheme is not ("http" or "https"))
        {
            StatusText = "Paste a valid image URL first.";
            return;
        }

        // Only the headers are awaited here, so the type and size checks run before the body is
        // read.
        using var response = await ImageHttpClient.GetAsync(imageUri, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws HttpRequestException, which this method does not catch.
        response.EnsureSuccessStatusCode();

        var contentType = response.Content.Headers.ContentType?.MediaType ?? "";

        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "The URL did not return an image.";
            return;
        }

        // This pre-check applies only when the server sends a Content-Length. A missing length
        // passes, and the streaming loop below enforces the limit instead.
        if (response.Content.Headers.ContentLength is > MaxDownloadedImageBytes)
        {
            StatusText = "Image is larger than the 10 MB limit.";
            return;
        }

        // The extension comes from the content type when it maps to one. Otherwise it is taken
        // from the URL path, which may be empty.
        var extension = ExtensionFromContentType(contentType)
            ?? Path.GetExtension(imageUri.AbsolutePath);
        var destinationPath = CreateManagedImagePath(plugin, extension);

        await using var source = await response.Content.ReadAsStreamAsync();
        await using var destination = File.Create(destinationPath);
        var buffer = new byte[81920];
        var totalBytes = 0;
        int bytesRead;

        while ((bytesRead = await source.ReadAsync(buffer)) > 0)
        {
            // The running total is checked before each write, so the chunk that crosses the limit
            // is never written.
            totalBytes += bytesRead;

            if (totalBytes > MaxDownloadedImageBytes)
            {
                // The stream is closed before deleting because the file is still open through
                // destination.
                destination.Close();
                File.Delete(destinationPath);
                StatusText = "Image is larger than the 10 MB limit.";
                return;
            }

            await destination.WriteAsync(buffer.AsMemory(0, bytesRead));
        }

        // Reached only after the whole body has been written within the limit.
        AssignManagedImageToPlugin(plugin, destinationPath);
    }

    [RelayCommand]
    private void AssignSelectedPluginToCategory()
    {
        // Special nodes cannot receive assignments, so this returns silently for them.
        if (SelectedPlugin is null || AssignmentCategory is null || AssignmentCategory.IsSpecialNode)
        {
            return;
        }

        AssignPluginToCategory(SelectedPlugin, AssignmentCategory);
    }

    [RelayCommand(CanExecute = nameof(CanAddCategory))]
    private void AddRootCategory()
    {
        AddCategory(null, NewCategoryName);
    }

    [RelayCommand(CanExecute = nameof(CanAddChildCategoryWithName))]
    private void AddChildCategory()
    {
        // Checked again here even though the command has a CanExecute, since a special node can
        // become selected without the name changing.
        if (SelectedCategory is null || SelectedCategory.IsSpecialNode)
        {
            return;
        }

        AddCategory(SelectedCategory, NewCategoryName);
    }

    /// <summary>
    /// Public overloads take an explicit name for callers outside the commands. Unlike the
    /// commands, they do not go through the CanAddCategory or CanAddChildCategoryWithName checks.
    /// </summary>
    public void AddRootCategory(string categoryName)
    {
        AddCategory(null, categoryName);
    }

    public void AddChildCategory(CategoryNodeViewModel parent, string categoryName)
    {
        // Special parents are refused here as well, matching the command version.
        if (parent.IsSpecialNode)
        {
            return;
        }

        AddCategory(parent, categoryName);
    }
}
