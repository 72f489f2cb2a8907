/*
 * Drives the main window's inspector: it loads the selected product into the editor fields and
 * keeps a back/forward history of what the inspector showed. It also builds the filtered product
 * list and saves edited or favourited metadata. Each navigation step is stored as a
 * NavigationSnapshot of the inspector kind, the selected category, scene or deck node, the
 * product, and the product list source. Restoring a snapshot rebuilds the selections under
 * _isRestoringNavigation, so it never records itself back into history. A second flag,
 * _isRefreshingFilteredPlugins, is set while the list or selection is changed in code. It stops
 * those selection changes from switching the inspector or starting a nested list refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Models;
using PluginBrowser.Services;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Puts a product's values, or blanks for null, into the editor fields and refreshes every
    /// panel that depends on the selected product. A non-null product moves the inspector to the
    /// Product view unless the selection came from a list refresh or a scene or scene block is
    /// being inspected, where the product is only a sub-selection.
    /// </summary>
    private void LoadPluginEditorFields(PluginProduct? value)
    {
        if (value is not null &&
            !_isRefreshingFilteredPlugins &&
            _inspectorContext != InspectorContextKind.Scene &&
            _inspectorContext != InspectorContextKind.SceneBlock)
        {
            _inspectorContext = InspectorContextKind.Product;
            NotifyInspectorContextChanged();
        }

        // The dirty flag is cleared before and after the fields are filled, so loading a product
        // never leaves a pending edit that would later be saved back.
        PluginDetailsAreDirty = false;
        PluginName = value?.Name ?? string.Empty;
        PluginVendor = value?.Vendor ?? string.Empty;
        PluginAlias = value?.Alias ?? string.Empty;
        PluginDescription = value?.Description ?? string.Empty;
        PluginUseCase = value?.UseCase ?? string.Empty;
        PluginProductUrl = value?.ProductUrl ?? string.Empty;
        PluginImagePath = value?.ImagePath ?? string.Empty;
        PluginIsFavorite = value?.IsFavorite ?? false;
        PluginIsHidden = value?.IsHidden ?? false;
        PluginDetailsAreDirty = false;
        RefreshSelectedPluginInstallations();
        RefreshSelectedPluginCategories();
        RefreshSelectedPluginTags();
        RefreshSelectedPluginPresets();
        RefreshHostedProducts();
        RefreshSuggestedCategories();
        AddTagToSelectedPluginCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// An unknown id is ignored and leaves the current selection unchanged. Otherwise the product
    /// is selected and the preset rule state is refreshed for the scene rule editor.
    /// </summary>
    private void SelectPluginForSceneRule(Guid productId)
    {
        var plugin = Plugins.FirstOrDefault(candidate => candidate.Id == productId);
        if (plugin is null)
        {
            return;
        }

        SelectedPlugin = plugin;
        RefreshSelectedPluginPresets();
        OnPropertyChanged(nameof(CanAddSelectedProductPresetRule));
        OnPropertyChanged(nameof(PresetRuleHelpText));
    }

    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    private void NavigateBack()
    {
        // When the command runs although going back is not possible, the flags are re-announced so
        // the button's enabled state catches up.
        if (!CanNavigateBack)
        {
            NotifyNavigationHistoryChanged();
            return;
        }

        // Moving the index before restoring matters: the restore notifies the history state at its
        // end, and that state must already reflect the new position.
        _navigationHistoryIndex--;
        RestoreNavigationSnapshot(_navigationHistory[_navigationHistoryIndex]);
    }

    [RelayCommand(CanExecute = nameof(CanNavigateForward))]
    private void NavigateForward()
    {
        if (!CanNavigateForward)
        {
            return;
        }

        _navigationHistoryIndex++;
        RestoreNavigationSnapshot(_navigationHistory[_navigationHistoryIndex]);
    }

    /// <summary>
    /// Restoring a snapshot changes selections, which can trigger recording. Skipping it here keeps
    /// a back or forward step from adding an entry and cutting off the forward history.
    /// </summary>
    private void RecordCurrentNavigationSnapshot()
    {
        if (_isRestoringNavigation)
        {
            return;
        }

        AddSnapshotToNavigationHistory(CaptureCurrentNavigationSnapshot());
    }

    /// <summary>
    /// Override arguments take priority over the current selection, so a caller can record a node
    /// or product that is about to be selected. Category snapshots always use the Library list
    /// source and carry no product. Scene and deck snapshots also keep the selected product id.
    /// Contexts with no id to record, such as None, give null and are not recorded.
    /// </summary>
    private NavigationSnapshot? CaptureCurrentNavigationSnapshot(
        CategoryNodeViewModel? categoryOverride = null,
        SceneNodeViewModel? sceneNodeOverride = null,
        DeckNodeViewModel? deckNodeOverride = null,
        PluginProduct? productOverride = null)
    {
        return _inspectorContext switch
        {
            InspectorContextKind.Category when categoryOverride?.Id is { } overrideCategoryId =>
                new NavigationSnapshot(InspectorContextKind.Category, overrideCategoryId, null, null, null, ProductListSource.Library),
            InspectorContextKind.Category when SelectedCategory?.Id is { } categoryId =>
                new NavigationSnapshot(InspectorContextKind.Category, categoryId, null, null, null, ProductListSource.Library),
            InspectorContextKind.Scene or InspectorContextKind.SceneBlock when sceneNodeOverride?.Id is { } overrideSceneNodeId =>
                new NavigationSnapshot(_inspectorContext, null, overrideSceneNodeId, null, SelectedPlugin?.Id, ProductListSource.Scene),
            InspectorContextKind.Scene or InspectorContextKind.SceneBlock when SelectedSceneNode?.Id is { } sceneNodeId =>
                new NavigationSnapshot(_inspectorContext, null, sceneNodeId, null, SelectedPlugin?.Id, ProductListSource.Scene),
            InspectorContextKind.Deck or InspectorContextKind.DeckScene when deckNodeOverride?.Id is { } overrideDeckNodeId =>
                new NavigationSnapshot(_inspectorContext, null, null, overrideDeckNodeId, SelectedPlugin?.Id, ProductListSource.Deck),
            InspectorContextKind.Deck or InspectorContextKind.DeckScene when SelectedDeckNode?.Id is { } deckNodeId =>
                new NavigationSnapshot(_inspectorContext, null, null, deckNodeId, SelectedPlugin?.Id, ProductListSource.Deck),
            InspectorContextKind.Product when productOverride?.Id is { } overrideProductId =>
                new NavigationSnapshot(InspectorContextKind.Product, null, null, null, overrideProductId, _productListSource),
            InspectorContextKind.Product when SelectedPlugin?.Id is { } productId =>
                new NavigationSnapshot(InspectorContextKind.Product, null, null, null, productId, _productListSource),
            InspectorContextKind.BatchSuggestions =>
                new NavigationSnapshot(InspectorContextKind.BatchSuggestions, null, null, null, null, _productListSource),
            _ => null
        };
    }

    /// <summary>
    /// Adds an entry the way a browser does. A null snapshot or one equal to the current entry
    /// changes nothing. A new entry drops everything ahead of the index first. Example: history [A,
    /// B, C] at index 0 plus D becomes [A, D] at index 1.
    /// </summary>
    private void AddSnapshotToNavigationHistory(NavigationSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            NotifyNavigationHistoryChanged();
            return;
        }

        if (_navigationHistoryIndex >= 0 &&
            _navigationHistoryIndex < _navigationHistory.Count &&
            _navigationHistory[_navigationHistoryIndex] == snapshot)
        {
            NotifyNavigationHistoryChanged();
            return;
        }

        if (_navigationHistoryIndex < _navigationHistory.Count - 1)
        {
            _navigationHistory.RemoveRange(_navigationHistoryIndex + 1, _navigationHistory.Count - _navigationHistoryIndex - 1);
        }

        // After truncation the last entry can already equal the snapshot, for example when the
        // index was out of range. The index then moves onto it instead of adding a duplicate.
        if (_navigationHistory.Count > 0 &&
            _navigationHistory[^1] == snapshot)
        {
            _navigationHistoryIndex = _navigationHistory.Count - 1;
            NotifyNavigationHistoryChanged();
            return;
        }

        _navigationHistory.Add(snapshot);
        _navigationHistoryIndex = _navigationHistory.Count - 1;
        NotifyNavigationHistoryChanged();
    }

    private void RestoreNavigationSnapshot(NavigationSnapshot snapshot)
    {
        // The flag stays set through every selection change below and is cleared in finally, so an
        // exception cannot leave recording switched off.
        _isRestoringNavigation = true;
        try
        {
            _productListSource = snapshot.ProductListSource;
            // The product is looked up in the current catalog; a product that no longer exists
            // restores as no selection.
            var plugin = snapshot.ProductId is { } productId
                ? Plugins.FirstOrDefault(product => product.Id == productId)
                : null;

            switch (snapshot.Kind)
            {
                case InspectorContextKind.Category:
                    SelectedSceneNode = null;
                    SelectedDeckNode = null;
                    SelectedCategory = snapshot.CategoryId is { } categoryId
                        ? FindCategoryById(categoryId)
                        : null;
                    _inspectorContext = InspectorContextKind.Category;
                    // Category and batch suggestion views show no single product, so any stored
                    // product id is dropped.
                    plugin = null;
                    break;
                case InspectorContextKind.Scene:
                case InspectorContextKind.SceneBlock:
                    SelectedCategory = null;
                    SelectedDeckNode = null;
                    SelectedSceneNode = snapshot.SceneNodeId is { } sceneNodeId
                        ? FindSceneNodeById(sceneNodeId)
                        : null;
                    _inspectorContext = snapshot.Kind;
                    break;
                case InspectorContextKind.Deck:
                case InspectorContextKind.DeckScene:
                    SelectedCategory = null;
                    SelectedSceneNode = null;
                    SelectedDeckNode = snapshot.DeckNodeId is { } deckNodeId
                        ? FindDeckNodeById(deckNodeId)
                        : null;
                    _inspectorContext = snapshot.Kind;
                    break;
                case InspectorContextKind.Product:
                    SelectedCategory = null;
                    SelectedSceneNode = null;
                    SelectedDeckNode = null;
                    _inspectorContext = InspectorContextKind.Product;
                    break;
                case InspectorContextKind.BatchSuggestions:
                    SelectedCategory = null;
                    SelectedSceneNode = null;
                    SelectedDeckNode = null;
                    _inspectorContext = InspectorContextKind.BatchSuggestions;
                    plugin = null;
                    break;
            }

            NotifyInspectorContextChanged();
            // The list is rebuilt for the restored scope without auto-selecting its first item.
            // The stored product, not the list's first entry, is selected next.
            RefreshFilteredPlugins(autoSelectFirstWhenNeeded: false);
            RestoreSelectedPlugin(plugin);
            RefreshSelectedSceneRules();
        }
        finally
        {
            _isRestoringNavigation = false;
            NotifyNavigationHistoryChanged();
        }
    }

    /// <summary>
    /// Assigning the same value to SelectedPlugin may not raise a change, so the editor and
    /// dependent panels would keep stale state. A product equal to the current one is therefore set
    /// to null and back to force a reload. A null that is already current reloads the editor
    /// directly to clear it.
    /// </summary>
    private void RestoreSelectedPlugin(PluginProduct? plugin)
    {
        if (SelectedPlugin == plugin)
        {
            if (plugin is not null)
            {
                SelectedPlugin = null;
                SelectedPlugin = plugin;
            }
            else
            {
                LoadPluginEditorFields(plugin);
            }

            return;
        }

        SelectedPlugin = plugin;
    }

    /// <summary>
    /// Both the bound flags and the command enabled states must be raised; the buttons follow
    /// CanExecute, not the properties.
    /// </summary>
    private void NotifyNavigationHistoryChanged()
    {
        OnPropertyChanged(nameof(CanNavigateBack));
        OnPropertyChanged(nameof(CanNavigateForward));
        NavigateBackCommand.NotifyCanExecuteChanged();
        NavigateForwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every inspector-dependent property is raised together, because each of them is computed from
    /// _inspectorContext, which is a plain field with no notification of its own.
    /// </summary>
    private void NotifyInspectorContextChanged()
    {
        OnPropertyChanged(nameof(HasInspectorContext));
        OnPropertyChanged(nameof(ShowProductInspector));
        OnPropertyChanged(nameof(ShowCategorySuggestions));
        OnPropertyChanged(nameof(HasNoSuggestedCategories));
        OnPropertyChanged(nameof(ShowCategoryInspector));
        OnPropertyChanged(nameof(ShowSceneInspector));
        OnPropertyChanged(nameof(ShowSceneBlockInspector));
        OnPropertyChanged(nameof(ShowDeckInspector));
        OnPropertyChanged(nameof(ShowDeckSceneInspector));
        OnPropertyChanged(nameof(ShowBatchSuggestionsInspector));
        OnPropertyChanged(nameof(ShowHostedProductManager));
        OnPropertyChanged(nameof(ShowSceneNodeEditor));
        OnPropertyChanged(nameof(ShowSwitchToSelectedProductPrompt));
        OnPropertyChanged(nameof(SwitchToSelectedProductPromptText));
        OnPropertyChanged(nameof(SwitchToSelectedProductHelpText));
        OnPropertyChanged(nameof(InspectorTitle));
        OnPropertyChanged(nameof(InspectorSubtitle));
        OnPropertyChanged(nameof(CanDeleteSelectedItem));
    }

    [RelayCommand]
    private void SwitchToSelectedProductDetails()
    {
        // Does nothing when no product is selected.
        if (SelectedPlugin?.Id is not { } productId)
        {
            return;
        }

        NavigateToProductDetails(productId);
    }

    [RelayCommand]
    private void SaveSelectedPluginMetadata()
    {
        if (SelectedPlugin is null)
        {
            return;
        }

        // The status message is shown even when nothing was dirty and no save happened.
        SavePluginDetailsIfDirty(SelectedPlugin);
        StatusText = $"Saved metadata for {SelectedPlugin?.DisplayName ?? "plugin"}.";
    }

    /// <summary>
    /// Public entry that writes pending editor edits for the selected product, if any, before an
    /// outside action uses the catalog.
    /// </summary>
    public void FlushPendingPluginDetails()
    {
        SavePluginDetailsIfDirty(SelectedPlugin);
    }

    public void ToggleProductFavorite(PluginProduct product)
    {
        // The previous state is captured before the change, so the undo and redo closures restore
        // fixed values rather than toggling again.
        var wasFavorite = product.IsFavorite;
        SetProductFavorite(product.Id, !wasFavorite);
        var productName = product.DisplayName;
        PushUndoAction(new UndoAction(
            wasFavorite ? $"unfavorite {productName}" : $"favorite {productName}",
            () => SetProductFavorite(product.Id, wasFavorite),
            () => SetProductFavorite(product.Id, !wasFavorite)));
    }

    /// <summary>
    /// A missing product or an unchanged value returns early. Undo and redo can therefore run
    /// repeatedly without extra saves or status messages.
    /// </summary>
    private void SetProductFavorite(Guid productId, bool isFavorite)
    {
        var plugin = Plugins.FirstOrDefault(candidate => candidate.Id == productId);
        if (plugin is null || plugin.IsFavorite == isFavorite)
        {
            return;
        }

        plugin.IsFavorite = isFavorite;
        // Favourite changes are saved at once and do not go through the dirty editor path; the
        // editor checkbox is synced and the dirty flag kept as it was, so pending text edits are
        // still saved while the favourite alone is not counted as an edit.
        _catalogStore.SavePluginMetadata(plugin);
        if (SelectedPlugin?.Id == productId)
        {
            var detailsWereDirty = PluginDetailsAreDirty;
            PluginIsFavorite = isFavorite;
            PluginDetailsAreDirty = detailsWereDirty;
        }
        // The favourite may now fall outside a favourites-only filter. The product is reselected
        // only if the rebuilt list still contains it.
        RefreshFilteredPlugins(autoSelectFirstWhenNeeded: false);
        if (FilteredPlugins.Any(candidate => candidate.Id == productId))
        {
            SelectedPlugin = plugin;
        }
        StatusText = isFavorite ? $"Marked {plugin.DisplayName} as favorite." : $"Removed favorite from {plugin.DisplayName}.";
    }

    /// <summary>
    /// Edits made with no selected product are not tracked, as there is nothing to save them to.
    /// </summary>
    private void MarkPluginDetailsDirty()
    {
        if (SelectedPlugin is not null)
        {
            PluginDetailsAreDirty = true;
        }
    }

    /// <summary>
    /// Copies the editor values back onto the product and saves them, only when the editor is
    /// dirty. Blank names keep the old name. Name and vendor are trimmed, the other texts are
    /// stored as typed.
    /// </summary>
    private void SavePluginDetailsIfDirty(PluginProduct? product)
    {
        if (product is null || !PluginDetailsAreDirty)
        {
            return;
        }

        product.Name = string.IsNullOrWhiteSpace(PluginName) ? product.Name : PluginName.Trim();
        product.Vendor = PluginVendor.Trim();
        product.Alias = PluginAlias;
        product.Description = PluginDescription;
        product.UseCase = PluginUseCase;
        product.ProductUrl = PluginProductUrl;
        product.ImagePath = PluginImagePath;
        product.IsFavorite = PluginIsFavorite;
        product.IsHidden = PluginIsHidden;
        _catalogStore.SavePluginMetadata(product);
        PluginDetailsAreDirty = false;
        StatusText = $"Auto-saved metadata for {product.DisplayName}.";
        // Saved edits such as hidden or favourite can move the product out of the current filter.
        // If it is no longer listed, the refresh clears the selection and it stays cleared. A save
        // made while the list refreshes leaves the listing to that refresh.
        if (_isRefreshingFilteredPlugins)
        {
            return;
        }

        RefreshFilteredPlugins(autoSelectFirstWhenNeeded: false);
        // If the product is gone from the list, the current selection is kept, which the refresh
        // has already set to null.
        SelectedPlugin = FilteredPlugins.FirstOrDefault(candidate => candidate.Id == product.Id)
            ?? SelectedPlugin;
    }

    /// <summary>
    /// Rebuilds FilteredPlugins for the current scope and filters, filling each product's category
    /// summaries before it is added.
    /// </summary>
    private void RefreshFilteredPlugins(bool autoSelectFirstWhenNeeded = true)
    {
        // Clearing the list empties the product list's selection, which reaches SelectedPlugin as null
        // (pending edits are saved then, under the flag, so that save does not refresh again); the
        // product selected before is chosen again below while it is still listed.
        var selectedPlugin = SelectedPlugin;
        _isRefreshingFilteredPlugins = true;
        FilteredPlugins.Clear();
        _isRefreshingFilteredPlugins = false;
        var filteredPlugins = GetProductsForCurrentSelection().ToList();
        foreach (var plugin in filteredPlugins)
        {
            plugin.CategorySummary = BuildProductCategorySummary(plugin);
            plugin.CategoryContextSummary = BuildProductCategoryContextSummary(plugin);
            FilteredPlugins.Add(plugin);
        }

        OnPropertyChanged(nameof(CategoryProductBreakdownText));

        // Selection choice: the product selected before the refresh if it is still listed;
        // otherwise the first listed product, when auto-select is requested and the inspector is
        // None or Product; otherwise nothing. Example: while a category is inspected, a product
        // filtered out of the list leaves no selection.
        if (SelectedPlugin is null ||
            !FilteredPlugins.Contains(SelectedPlugin))
        {
            _isRefreshingFilteredPlugins = true;
            try
            {
                SelectedPlugin = selectedPlugin is not null && FilteredPlugins.Contains(selectedPlugin)
                    ? selectedPlugin
                    : autoSelectFirstWhenNeeded && CanAutoSelectProductForCurrentInspector()
                        ? FilteredPlugins.FirstOrDefault()
                        : null;
            }
            finally
            {
                _isRefreshingFilteredPlugins = false;
            }
        }
    }

    /// <summary>
    /// Shows at most two category paths, sorted, with a count for the rest. Example: Synth, Drums
    /// and Bass give "Categories: Bass, Drums +1". A product whose categories are not among
    /// CategoryOptions is shown as Unsorted too.
    /// </summary>
    private string BuildProductCategorySummary(PluginProduct plugin)
    {
        var categoryIds = GetCategoryIds(plugin.Id);
        if (categoryIds.Count == 0)
        {
            return "Categories: Unsorted";
        }

        var names = CategoryOptions
            .Where(category => categoryIds.Contains(category.Id))
            .Select(category => category.DisplayPath)
            .OrderBy(name => name)
            .ToList();

        if (names.Count == 0)
        {
            return "Categories: Unsorted";
        }

        var visibleNames = names.Take(2).ToList();
        var remainingCount = names.Count - visibleNames.Count;
        var suffix = remainingCount > 0 ? $" +{remainingCount}" : "";
        return $"Categories: {string.Join(", ", visibleNames)}{suffix}";
    }

    /// <summary>
    /// Only filled when a normal category with children is selected. It states whether the product
    /// is assigned to that category itself or reaches it through sub-categories, listing at most
    /// two relative sub-category paths.
    /// </summary>
    private string BuildProductCategoryContextSummary(PluginProduct plugin)
    {
        if (SelectedCategory is null ||
            SelectedCategory.IsSpecialNode ||
            SelectedCategory.Children.Count == 0)
        {
            return string.Empty;
        }

        var categoryIds = GetCategoryIds(plugin.Id);
        if (categoryIds.Contains(SelectedCategory.Id))
        {
            return "Direct in this category";
        }

        var childCategoryIds = new HashSet<Guid>(
            GetDescendantCategoryIds(SelectedCategory).Where(categoryId => categoryId != SelectedCategory.Id));
        var matchingNames = CategoryOptions
            .Where(category =>
                childCategoryIds.Contains(category.Id) &&
                categoryIds.Contains(category.Id))
            .Select(category => GetRelativeCategoryPath(SelectedCategory, category))
            .OrderBy(name => name)
            .Take(2)
            .ToList();

        return matchingNames.Count == 0
            ? string.Empty
            : $"From: {string.Join(", ", matchingNames)}";
    }

    /// <summary>
    /// Strips the root's display path, case-insensitively, and one leading slash. Example: root
    /// "Synths" and "Synths / Pads" give "Pads". A category whose path equals the root gets its own
    /// name, and a path outside the root is returned whole.
    /// </summary>
    private static string GetRelativeCategoryPath(CategoryNodeViewModel rootCategory, CategoryNodeViewModel category)
    {
        var rootPath = rootCategory.DisplayPath;
        var categoryPath = category.DisplayPath;
        if (!categoryPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return categoryPath;
        }

        var relativePath = categoryPath[rootPath.Length..].Trim();
        if (relativePath.StartsWith("/", StringComparison.Ordinal))
        {
            relativePath = relativePath[1..].Trim();
        }

        return string.IsNullOrWhiteSpace(relativePath)
            ? category.Name
            : relativePath;
    }

    /// <summary>
    /// Only a product-focused or empty inspector may jump to the first listed product; other views
    /// keep their own selection.
    /// </summary>
    private bool CanAutoSelectProductForCurrentInspector()
    {
        return _inspectorContext is InspectorContextKind.None or InspectorContextKind.Product;
    }

    /// <summary>
    /// The flag makes this deselection count as a code-driven change. The editor load then keeps
    /// the inspector context, and a pending save does not rebuild the list.
    /// </summary>
    private void ClearProductSelectionForNavigation()
    {
        _isRefreshingFilteredPlugins = true;
        try
        {
            SelectedPlugin = null;
        }
        finally
        {
            _isRefreshingFilteredPlugins = false;
        }
    }

    /// <summary>
    /// Chooses the base set in priority order. A scene or deck node is used only when the list
    /// source matches and a node is selected. Otherwise the selected category is used: none or All
    /// Products gives everything, Inbox gives products without categories, and any other category
    /// matches the category or any descendant. The hidden, favourite, format and search filters
    /// then apply to the lazy result.
    /// </summary>
    private IEnumerable<PluginProduct> GetProductsForCurrentSelection()
    {
        IEnumerable<PluginProduct> scopedProducts;

        if (_productListSource == ProductListSource.Scene && SelectedSceneNode is not null)
        {
            scopedProducts = GetProductsForSelectedSceneNode();
        }
        else if (_productListSource == ProductListSource.Deck && SelectedDeckNode is not null)
        {
            scopedProducts = GetProductsForSelectedDeckNode();
        }
        else if (SelectedCategory is null)
        {
            scopedProducts = Plugins;
        }
        else if (SelectedCategory.IsAllProducts)
        {
            scopedProducts = Plugins;
        }
        else if (SelectedCategory.IsInbox)
        {
            scopedProducts = Plugins.Where(plugin => GetCategoryIds(plugin.Id).Count == 0);
        }
        else
        {
            var categoryIds = GetDescendantCategoryIds(SelectedCategory).ToHashSet();
            scopedProducts = Plugins.Where(plugin => GetCategoryIds(plugin.Id).Overlaps(categoryIds));
        }

        return scopedProducts
            .Where(IsVisibleByHiddenFilter)
            .Where(IsVisibleByFavoriteFilter)
            .Where(IsFormatVisible)
            .Where(MatchesProductSearch);
    }

    private bool IsVisibleByHiddenFilter(PluginProduct plugin)
    {
        // Any filter value other than the two named ones shows only products that are not hidden.
        return SelectedProductVisibilityFilter switch
        {
            ProductVisibilityFilter.VisibleAndHidden => true,
            ProductVisibilityFilter.HiddenOnly => plugin.IsHidden,
            _ => !plugin.IsHidden
        };
    }

    private bool IsVisibleByFavoriteFilter(PluginProduct plugin)
        => !ShowFavoritesOnly || plugin.IsFavorite;

    private bool MatchesProductSearch(PluginProduct plugin)
    {
        // Search splits on spaces and needs every term to appear somewhere in the product's search
        // text, ignoring case. Example: "warm pad" matches only text containing both words. Empty
        // or all-space search text matches every product.
        var terms = ProductSearchText.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0)
        {
            return true;
        }

        var searchableText = BuildProductSearchText(plugin);
        return terms.All(term => searchableText.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
