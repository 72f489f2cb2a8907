/*
 * Builds the queries behind the plugin browser: free-text search strings, product lists narrowed
 * by the selected scene or deck node, format-toggle visibility, per-profile scan locations, and
 * category suggestions with confidence scores. Scene filtering goes from selected node to block
 * ids, then to rules loaded from the catalog store, then to matching product ids. Category and tag
 * lookups share two per-product caches that LoadCatalogFromStore rebuilds and
 * GetCategoryIds/GetTagIds fill on demand. Scan settings live in a JSON file keyed by profile
 * name, and saving them re-derives ScanRootFolder and the displayed ScanLocations.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PluginBrowser.Data;
using PluginBrowser.Models;
using PluginBrowser.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns one space-joined string of every non-blank descriptive value of the product, so a
    /// single substring search can hit name, vendor, categories, tags or any installation detail.
    /// </summary>
    private string BuildProductSearchText(PluginProduct plugin)
    {
        // Hosted content and favorites add fixed synonym words, so typing "expansion" or "starred"
        // finds them even though no field holds those words.
        var parts = new List<string?>
        {
            plugin.Name,
            plugin.NormalizedName,
            plugin.Alias,
            plugin.DisplayName,
            plugin.Vendor,
            plugin.VendorSummary,
            plugin.Description,
            plugin.UseCase,
            plugin.HostProductName,
            plugin.IsHostedContent ? "hosted content library instrument expansion" : null,
            plugin.FormatSummary,
            plugin.VersionSummary,
            plugin.IsFavorite ? "favorite starred star" : null
        };

        // Categories go in by full DisplayPath, so parent names in the path are searchable too.
        parts.AddRange(CategoryOptions
            .Where(category => GetCategoryIds(plugin.Id).Contains(category.Id))
            .Select(category => category.DisplayPath));
        // Tag names are read from the store here, not from the _productTagIds cache, which holds
        // only ids.
        parts.AddRange(_catalogStore.LoadProductTags(plugin.Id).Select(tag => tag.Name));

        // Each installation adds its own name, vendor, version, format name and file path, so
        // searching a folder name or "Vst3" finds products with a matching installation.
        foreach (var installation in plugin.Installations)
        {
            parts.Add(installation.Name);
            parts.Add(installation.Vendor);
            parts.Add(installation.Version);
            parts.Add(installation.Format.ToString());
            parts.Add(installation.FilePath);
        }

        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// With no scene node selected the list is left unfiltered; with a node that yields no blocks
    /// the result is empty, not everything.
    /// </summary>
    private IEnumerable<PluginProduct> GetProductsForSelectedSceneNode()
    {
        if (SelectedSceneNode is null)
        {
            return Plugins;
        }

        var includedBlockIds = GetSelectedSceneBlockIds().ToHashSet();
        if (includedBlockIds.Count == 0)
        {
            return [];
        }

        // The result is the union of products resolved by each block; duplicates collapse in the
        // set.
        var includedProductIds = includedBlockIds.SelectMany(ResolveSceneBlockProductIds).ToHashSet();

        return Plugins.Where(plugin => includedProductIds.Contains(plugin.Id));
    }

    /// <summary>
    /// A SceneReference node filters by its own scene; any other node kind filters by the scenes
    /// its direct children reference, and children without a SceneId are dropped.
    /// </summary>
    private IEnumerable<PluginProduct> GetProductsForSelectedDeckNode()
    {
        if (SelectedDeckNode is null)
        {
            return Plugins;
        }

        var sceneIds = SelectedDeckNode.Kind == DeckNodeKind.SceneReference
            ? SelectedDeckNode.SceneId is Guid id ? new HashSet<Guid> { id } : new HashSet<Guid>()
            : SelectedDeckNode.Children.Select(child => child.SceneId).OfType<Guid>().ToHashSet();

        if (sceneIds.Count == 0)
        {
            return [];
        }

        // All blocks of every matched scene are pooled before rule resolution, so a product shown
        // by any one block is included.
        var includedBlockIds = Scenes
            .Where(scene => sceneIds.Contains(scene.Id))
            .SelectMany(GetSceneBlockIds)
            .ToHashSet();

        var includedProductIds = includedBlockIds.SelectMany(ResolveSceneBlockProductIds).ToHashSet();

        return Plugins.Where(plugin => includedProductIds.Contains(plugin.Id));
    }

    /// <summary>
    /// Resolves one block to product ids. A block with no Block-kind rules yields nothing, even if
    /// it has Include rules. Otherwise the result is explicit Include targets plus every plugin
    /// matching the Block rules (any rule in Or mode, all rules otherwise), minus every Exclude
    /// target. Example: Block rule for category X in And mode, Include P1, Exclude P2, where P2 is
    /// in X: result is the X products plus P1, without P2.
    /// </summary>
    private IEnumerable<Guid> ResolveSceneBlockProductIds(Guid blockId)
    {
        // A block id that no longer maps to a scene node yields no products.
        var block = FindSceneNodeById(blockId);
        if (block is null)
        {
            return Array.Empty<Guid>();
        }

        var rules = _catalogStore.LoadSceneRules(blockId);
        var blockRules = rules.Where(rule => rule.BlockKind == SceneRuleBlockKind.Block).ToList();
        if (blockRules.Count == 0)
        {
            return Array.Empty<Guid>();
        }

        var excludedProductIds = rules
            .Where(rule => rule.BlockKind == SceneRuleBlockKind.Exclude)
            .Select(rule => rule.TargetId)
            .ToHashSet();
        // Explicit Include rules are gathered from every rule of the block; the set is then filled
        // by predicate matches.
        var includedProductIds = rules
            .Where(rule => rule.BlockKind == SceneRuleBlockKind.Include)
            .Select(rule => rule.TargetId)
            .ToHashSet();
        var predicateRules = blockRules.ToList();

        if (predicateRules.Count > 0)
        {
            foreach (var plugin in block.MatchMode == SceneBlockMatchMode.Or
                ? Plugins.Where(plugin => predicateRules.Any(rule => ProductMatchesRule(plugin, rule)))
                : Plugins.Where(plugin => predicateRules.All(rule => ProductMatchesRule(plugin, rule))))
            {
                includedProductIds.Add(plugin.Id);
            }
        }

        // Exclusion is applied last, so an Exclude rule wins over both explicit includes and
        // predicate matches.
        return includedProductIds.Where(productId => !excludedProductIds.Contains(productId));
    }

    /// <summary>
    /// Rule kinds other than category, tag and product match nothing.
    /// </summary>
    private bool ProductMatchesRule(PluginProduct plugin, SceneRuleInfo rule)
    {
        return rule.Kind switch
        {
            SceneRuleKind.IncludeCategory => ProductMatchesCategory(plugin, rule.TargetId),
            SceneRuleKind.IncludeTag => GetTagIds(plugin.Id).Contains(rule.TargetId),
            SceneRuleKind.IncludeProduct => plugin.Id == rule.TargetId,
            _ => false
        };
    }

    /// <summary>
    /// Matching covers the whole subtree: a rule on "Effects" also matches a product assigned only
    /// to "Effects/Reverb". An id with no category node matches nothing.
    /// </summary>
    private bool ProductMatchesCategory(PluginProduct plugin, Guid categoryId)
    {
        var category = FindCategoryById(categoryId);
        if (category is null)
        {
            return false;
        }

        var categoryIds = GetDescendantCategoryIds(category).ToHashSet();
        return GetCategoryIds(plugin.Id).Overlaps(categoryIds);
    }

    /// <summary>
    /// Hosted content ignores the format toggles; any other product needs at least one installation
    /// whose format toggle is on, so one with no installations is hidden.
    /// </summary>
    private bool IsFormatVisible(PluginProduct plugin)
    {
        return plugin.IsHostedContent || plugin.Installations.Any(IsInstallationFormatVisible);
    }

    private bool IsInstallationFormatVisible(PluginInstallation installation)
    {
        // Formats not listed here, including future enum values, follow the ShowUnknown toggle.
        return installation.Format switch
        {
            PluginFormat.Vst3 => ShowVst3,
            PluginFormat.Vst2 => ShowVst2,
            PluginFormat.Clap => ShowClap,
            PluginFormat.AudioUnit => ShowAudioUnit,
            PluginFormat.Lv2 => ShowLv2,
            PluginFormat.Aax => ShowAax,
            _ => ShowUnknown
        };
    }

    [RelayCommand(CanExecute = nameof(CanClearProductSearch))]
    private void ClearProductSearch()
    {
        ProductSearchText = "";
    }

    /// <summary>
    /// Whitespace-only text counts as empty, so the clear command stays disabled for it.
    /// </summary>
    private bool CanClearProductSearch()
    {
        return !string.IsNullOrWhiteSpace(ProductSearchText);
    }

    /// <summary>
    /// The root folder is re-read before the list is rebuilt, because GetDisplayScanLocations
    /// resolves each entry against ScanRootFolder.
    /// </summary>
    private void RefreshScanLocations()
    {
        ScanRootFolder = GetScanRootFolder(SelectedScanProfile);

        ScanLocations.Clear();
        foreach (var location in GetDisplayScanLocations())
        {
            ScanLocations.Add(location);
        }
    }

    /// <summary>
    /// One location per line, the same format SaveScanSettingsForSelectedProfile parses back.
    /// </summary>
    public string GetCustomScanLocationsText()
    {
        return string.Join(Environment.NewLine, GetCustomScanLocations(SelectedScanProfile));
    }

    /// <summary>
    /// A blank root removes the profile's entry, so GetScanRootFolder falls back to "" and
    /// locations stay unresolved. Custom lines are split on CR or LF, trimmed, and deduplicated
    /// case-insensitively, keeping the first spelling; an empty result removes the profile's entry.
    /// </summary>
    public void SaveScanSettingsForSelectedProfile(string rootFolder, string customLocationsText)
    {
        var profileName = SelectedScanProfile.ToString();
        var normalizedRootFolder = NormalizeOptionalText(rootFolder) ?? "";
        if (string.IsNullOrWhiteSpace(normalizedRootFolder))
        {
            _scanSettings.RootFoldersByProfile.Remove(profileName);
        }
        else
        {
            _scanSettings.RootFoldersByProfile[profileName] = normalizedRootFolder;
        }

        var customLocations = customLocationsText
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(location => !string.IsNullOrWhiteSpace(location))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (customLocations.Count == 0)
        {
            _scanSettings.CustomLocationsByProfile.Remove(profileName);
        }
        else
        {
            _scanSettings.CustomLocationsByProfile[profileName] = customLocations;
        }

        // The file is written before the refresh, so an I/O exception here propagates and skips
        // the refresh and the status message, although _scanSettings already holds the new values.
        SaveScanSettings();
        RefreshScanLocations();
        StatusText = $"Updated {SelectedScanProfile} scan locations.";
    }

    public IReadOnlyList<string> GetNativeDefaultScanLocations()
    {
        return PluginScanner.GetDefaultScanLocations(SelectedScanProfile);
    }

    /// <summary>
    /// Unlike the display list, this drops blank results and case-insensitive duplicates, so two
    /// entries that resolve to the same folder are listed once.
    /// </summary>
    public IReadOnlyList<string> GetResolvedScanLocations()
    {
        return GetScanLocationsWithCustomPaths()
            .Select(location => ResolveScanLocation(location, ScanRootFolder))
            .Where(location => !string.IsNullOrWhiteSpace(location))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Entries are kept in order and shown unchanged when resolving does not alter them; otherwise
    /// as "original  -&gt;  resolved", for example "/VST3  -&gt;  D:\Plugins\VST3".
    /// </summary>
    public IReadOnlyList<string> GetDisplayScanLocations()
    {
        return GetScanLocationsWithCustomPaths()
            .Select(location =>
            {
                var resolvedLocation = ResolveScanLocation(location, ScanRootFolder);
                return string.Equals(location, resolvedLocation, StringComparison.OrdinalIgnoreCase)
                    ? location
                    : $"{location}  ->  {resolvedLocation}";
            })
            .ToList();
    }

    /// <summary>
    /// Scanner defaults come first, then the profile's custom paths, without deduplication.
    /// </summary>
    private IEnumerable<string> GetScanLocationsWithCustomPaths()
    {
        foreach (var location in PluginScanner.GetDefaultScanLocations(SelectedScanProfile))
        {
            yield return location;
        }

        foreach (var location in GetCustomScanLocations(SelectedScanProfile))
        {
            yield return location;
        }
    }

    /// <summary>
    /// Settings are keyed by the enum's ToString name, so renaming a ScanProfile member orphans its
    /// saved entries.
    /// </summary>
    private IReadOnlyList<string> GetCustomScanLocations(ScanProfile scanProfile)
    {
        return _scanSettings.CustomLocationsByProfile.TryGetValue(scanProfile.ToString(), out var locations)
            ? locations
            : [];
    }

    private string GetScanRootFolder(ScanProfile scanProfile)
    {
        return _scanSettings.RootFoldersByProfile.TryGetValue(scanProfile.ToString(), out var rootFolder)
            ? rootFolder
            : "";
    }

    /// <summary>
    /// Rules: blank location gives ""; with no root, or for an absolute path not starting with '/',
    /// the location is returned unchanged; a leading '/' marks a path relative to the root.
    /// Example: root "D:\Plugins", location "/VST3/Common" gives "D:\Plugins\VST3\Common"; "Extra"
    /// gives "D:\Plugins\Extra".
    /// </summary>
    private static string ResolveScanLocation(string location, string? rootFolder)
    {
        var normalizedLocation = NormalizeOptionalText(location);
        if (normalizedLocation is null)
        {
            return "";
        }

        var normalizedRootFolder = NormalizeOptionalText(rootFolder);
        // The leading '/' test is needed because a path like "/VST3" counts as rooted on Windows
        // and would otherwise skip the root folder.
        if (normalizedRootFolder is null || Path.IsPathRooted(normalizedLocation) && !normalizedLocation.StartsWith('/'))
        {
            return normalizedLocation;
        }

        if (normalizedLocation.StartsWith('/'))
        {
            var trimmedRootRelativeLocation = normalizedLocation.TrimStart('/', '\\');
            // Splitting on both separators and recombining gives the platform's separator
            // throughout, regardless of which one the user typed.
            return Path.Combine([normalizedRootFolder, .. trimmedRootRelativeLocation.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)]);
        }

        return Path.Combine(normalizedRootFolder, normalizedLocation);
    }

    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string ScanSettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductStorageName,
        "ScanSettings.json");

    /// <summary>
    /// Any read or parse failure, or a file containing JSON null, falls back to empty settings
    /// instead of failing startup.
    /// </summary>
    private void LoadScanSettings()
    {
        try
        {
            if (!File.Exists(ScanSettingsPath))
            {
                _scanSettings = new ScanSettings();
                return;
            }

            _scanSettings = JsonSerializer.Deserialize<ScanSettings>(File.ReadAllText(ScanSettingsPath), ScanSettingsJsonOptions) ?? new ScanSettings();
        }
        catch
        {
            _scanSettings = new ScanSettings();
        }
    }

    /// <summary>
    /// Creates the settings folder on first save; write errors are not caught.
    /// </summary>
    private void SaveScanSettings()
    {
        var directoryPath = Path.GetDirectoryName(ScanSettingsPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        File.WriteAllText(ScanSettingsPath, JsonSerializer.Serialize(_scanSettings, ScanSettingsJsonOptions));
    }

    /// <summary>
    /// An unknown product gets an empty set that is stored in the cache, so callers that add to the
    /// returned set change the cached assignments.
    /// </summary>
    private HashSet<Guid> GetCategoryIds(Guid productId)
    {
        if (!_productCategoryIds.TryGetValue(productId, out var categoryIds))
        {
            categoryIds = [];
            _productCategoryIds[productId] = categoryIds;
        }

        return categoryIds;
    }

    /// <summary>
    /// Lazily loads and caches tag ids for products that LoadCatalogFromStore did not pre-fill.
    /// </summary>
    private HashSet<Guid> GetTagIds(Guid productId)
    {
        if (!_productTagIds.TryGetValue(productId, out var tagIds))
        {
            tagIds = _catalogStore.LoadProductTags(productId).Select(tag => tag.Id).ToHashSet();
            _productTagIds[productId] = tagIds;
        }

        return tagIds;
    }

    /// <summary>
    /// Pre-order walk that yields the category itself first, then every descendant at any depth.
    /// </summary>
    private static IEnumerable<Guid> GetDescendantCategoryIds(CategoryNodeViewModel category)
    {
        yield return category.Id;

        foreach (var child in category.Children)
        {
            foreach (var id in GetDescendantCategoryIds(child))
            {
                yield return id;
            }
        }
    }

    /// <summary>
    /// Replaces the product list and both caches wholesale, so stale ids from a previous load do
    /// not linger. Tags are read per product here, one store call each.
    /// </summary>
    private void LoadCatalogFromStore()
    {
        var products = _catalogStore.LoadProducts();
        var categoryAssignments = _catalogStore.LoadCategoryAssignments();

        Plugins.Clear();
        foreach (var product in products)
        {
            Plugins.Add(product);
        }

        _productCategoryIds.Clear();
        foreach (var assignment in categoryAssignments)
        {
            _productCategoryIds[assignment.Key] = assignment.Value;
        }

        _productTagIds.Clear();
        foreach (var plugin in Plugins)
        {
            _productTagIds[plugin.Id] = _catalogStore.LoadProductTags(plugin.Id).Select(tag => tag.Id).ToHashSet();
        }

        OnPropertyChanged(nameof(HasPlugins));
    }

    private void LoadTagsFromStore()
    {
        Tags.Clear();
        foreach (var tag in _catalogStore.LoadTags())
        {
            Tags.Add(tag);
        }
    }

    /// <summary>
    /// Assigned categories are listed by DisplayPath, and RemovalCategory defaults to the first one
    /// or null. Suggestions are refreshed afterwards because they skip categories already assigned.
    /// </summary>
    private void RefreshSelectedPluginCategories()
    {
        SelectedPluginCategories.Clear();
        if (SelectedPlugin is not null)
        {
            var categoryIds = GetCategoryIds(SelectedPlugin.Id);
            foreach (var category in CategoryOptions
                .Where(category => categoryIds.Contains(category.Id))
                .OrderBy(category => category.DisplayPath))
            {
                SelectedPluginCategories.Add(category);
            }
        }

        RemovalCategory = SelectedPluginCategories.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedPluginCategoryText));
        RefreshSuggestedCategories();
    }

    private void RefreshSuggestedCategories()
    {
        SuggestedCategories.Clear();
        if (SelectedPlugin is not null)
        {
            foreach (var suggestion in GetCategorySuggestionsForProduct(SelectedPlugin))
            {
                SuggestedCategories.Add(suggestion);
            }
        }

        OnPropertyChanged(nameof(HasSuggestedCategories));
        OnPropertyChanged(nameof(ShowCategorySuggestions));
        OnPropertyChanged(nameof(HasNoSuggestedCategories));
    }

    /// <summary>
    /// Lazy iterator: it runs when enumerated, so it reads the assignment cache as it is at that
    /// moment. Rules whose CategoryPath has no matching category (case-insensitive) are skipped,
    /// and each rule gives at most one suggestion.
    /// </summary>
    private IEnumerable<CategorySuggestionViewModel> GetCategorySuggestionsForProduct(PluginProduct product)
    {
        var assignedCategoryIds = GetCategoryIds(product.Id);
        var suggestionFields = BuildSuggestionFields(product);

        foreach (var rule in CategorySuggestionRules)
        {
            var category = CategoryOptions.FirstOrDefault(candidate =>
                string.Equals(candidate.DisplayPath, rule.CategoryPath, StringComparison.OrdinalIgnoreCase));
            if (category is null || assignedCategoryIds.Contains(category.Id))
            {
                continue;
            }

            var match = FindBestSuggestionMatch(suggestionFields, rule);

            if (match is not null)
            {
                yield return new CategorySuggestionViewModel(category, match.Reason, match.Confidence);
            }
        }
    }

    /// <summary>
    /// Weights rank where a keyword is found: names 3, vendor and text fields 2, file paths 1.
    /// </summary>
    private static List<SuggestionField> BuildSuggestionFields(PluginProduct plugin)
    {
        var fields = new List<SuggestionField>();
        AddSuggestionField(fields, "product name", plugin.Name, 3);
        AddSuggestionField(fields, "alias", plugin.Alias, 3);
        AddSuggestionField(fields, "vendor", plugin.Vendor, 2);
        AddSuggestionField(fields, "description", plugin.Description, 2);
        AddSuggestionField(fields, "why use this", plugin.UseCase, 2);

        foreach (var installation in plugin.Installations)
        {
            AddSuggestionField(fields, "installation name", installation.Name, 3);
            AddSuggestionField(fields, "installation vendor", installation.Vendor, 2);
            AddSuggestionField(fields, "file path", installation.FilePath, 1);
        }

        return fields;
    }

    private static void AddSuggestionField(List<SuggestionField> fields, string name, string? value, int weight)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Values are lowercased and padded with spaces so token-boundary checks also work at the
        // very start and end of the text.
        fields.Add(new SuggestionField(name, $" {value.ToLowerInvariant()} ", weight));
    }

    /// <summary>
    /// Keeps the highest score over all fields and keywords; on a tie the earlier field wins
    /// because only a strictly higher score replaces it. Score is the field weight plus one for
    /// keywords of 7 or more characters. Example: "compressor" in the product name scores 4
    /// (Strong); "eq" in a file path scores 1 (Weak); "reverb" in the description scores 2
    /// (Medium).
    /// </summary>
    private static SuggestionMatch? FindBestSuggestionMatch(IReadOnlyList<SuggestionField> suggestionFields, CategorySuggestionRule rule)
    {
        SuggestionMatch? best = null;

        foreach (var field in suggestionFields)
        {
            foreach (var keyword in rule.Keywords)
            {
                if (!KeywordMatches(field.Value, keyword))
                {
                    continue;
                }

                var score = field.Weight;
                if (keyword.Trim().Length >= 7)
                {
                    score++;
                }

                if (best is null || score > best.Score)
                {
                    var strength = score >= 4 ? "Strong" : score >= 2 ? "Medium" : "Weak";
                    // A trailing '*' is stripped so the reason text shows the stem the user would
                    // recognize.
                    var displayKeyword = keyword.Trim().TrimEnd('*');
                    best = new SuggestionMatch(
                        $"{strength} match: {field.Name} contains \"{displayKeyword}\" ({rule.MatchDescription}).",
                        strength,
                        score);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Three modes: a trailing '*' matches any token starting with the stem; a keyword with spaces
    /// or punctuation matches as a plain substring; a single word must match a whole token.
    /// </summary>
    private static bool KeywordMatches(string searchableValue, string keyword)
    {
        var normalizedKeyword = keyword.ToLowerInvariant();
        if (normalizedKeyword.EndsWith('*'))
        {
            var prefix = normalizedKeyword.TrimEnd('*').Trim();
            return ContainsTokenPrefix(searchableValue, prefix);
        }

        if (normalizedKeyword.Any(char.IsWhiteSpace) || normalizedKeyword.Any(character => !char.IsLetterOrDigit(character) && !char.IsWhiteSpace(character)))
        {
            return searchableValue.Contains(normalizedKeyword, StringComparison.OrdinalIgnoreCase);
        }

        return ContainsWholeToken(searchableValue, normalizedKeyword);
    }

    /// <summary>
    /// Tries each occurrence in turn, since an early one may sit inside a longer word. Example:
    /// "eq" in " sequencer eq " fails at "seq" (preceded by 's'), then matches the standalone "eq".
    /// </summary>
    private static bool ContainsWholeToken(string searchableValue, string keyword)
    {
        var index = searchableValue.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var before = index - 1;
            var after = index + keyword.Length;
            var startsWholeToken = before < 0 || !char.IsLetterOrDigit(searchableValue[before]);
            var endsWholeToken = after >= searchableValue.Length || !char.IsLetterOrDigit(searchableValue[after]);
            if (startsWholeToken && endsWholeToken)
            {
                return true;
            }

            index = searchableValue.IndexOf(keyword, index + 1, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Only the start boundary is checked, so "comp" matches " compressor " but not " multicomp ".
    /// </summary>
    private static bool ContainsTokenPrefix(string searchableValue, string prefix)
    {
        var index = searchableValue.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var before = index - 1;
            if (before < 0 || !char.IsLetterOrDigit(searchableValue[before]))
            {
                return true;
            }

            index = searchableValue.IndexOf(prefix, index + 1, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Installations are grouped by format enum order, then by file path, so the detail list has a
    /// stable order.
    /// </summary>
    private void RefreshSelectedPluginInstallations()
    {
        SelectedPluginInstallations.Clear();
        if (SelectedPlugin is null)
        {
            return;
        }

        foreach (var installation in SelectedPlugin.Installations
            .OrderBy(installation => installation.Format)
            .ThenBy(installation => installation.FilePath))
        {
            SelectedPluginInstallations.Add(installation);
        }

        OnPropertyChanged(nameof(CanSplitSelectedPluginInstallation));
    }

    /// <summary>
    /// SelectedTag defaults to the first tag, or null when the plugin has none or nothing is
    /// selected.
    /// </summary>
    private void RefreshSelectedPluginTags()
    {
        SelectedPluginTags.Clear();
        if (SelectedPlugin is not null)
        {
            foreach (var tag in _catalogStore.LoadProductTags(SelectedPlugin.Id))
            {
                SelectedPluginTags.Add(tag);
            }
        }

        SelectedTag = SelectedPluginTags.FirstOrDefault();
    }

    /// <summary>
    /// Presets are read from the store on each selection change; nothing caches them.
    /// </summary>
    private void RefreshSelectedPluginPresets()
    {
        SelectedPluginPresets.Clear();
        if (SelectedPlugin is not null)
        {
            foreach (var preset in _catalogStore.LoadProductPresets(SelectedPlugin.Id))
            {
                SelectedPluginPresets.Add(preset);
            }
        }
    }
}
