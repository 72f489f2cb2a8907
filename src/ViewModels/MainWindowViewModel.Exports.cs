/*
 * Turns the catalog's category, scene and deck trees into the shapes used for exports, reports and
 * DAW project groups, and handles adding and undoing categories. Scene blocks arrive as a flat
 * list and are rebuilt into a tree by recursive parent-id matching. The export builders return
 * anonymous objects that nest the same way as the view-model trees. Reports come in Markdown and
 * plain text and share one title and structure logic, keyed on whether a deck, a scene or a
 * category is selected. Small static helpers escape Markdown, build file-name slugs and normalise
 * image extensions.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PluginBrowser.Data;
using PluginBrowser.Models;
using PluginBrowser.Services;

namespace PluginBrowser.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Builds the tree for one parent: pass a null parentBlockId for the top-level blocks of a
    /// scene, and each added child then recurses with its own id. The whole flat list is filtered
    /// again at every level. Siblings are ordered by SortOrder, and Name breaks ties.
    /// </summary>
    private static void AddSceneBlockNodes(
        SceneNodeViewModel parent,
        IReadOnlyList<SceneBlockInfo> blocks,
        Guid? parentBlockId)
    {
        foreach (var block in blocks
                     .Where(block => Nullable.Equals(block.ParentBlockId, parentBlockId))
                     .OrderBy(block => block.SortOrder)
                     .ThenBy(block => block.Name))
        {
            var child = new SceneNodeViewModel(
                block.Id,
                SceneNodeKind.Block,
                block.Name,
                block.SceneId,
                block.ParentBlockId,
                block.MatchMode);

            parent.Children.Add(child);
            AddSceneBlockNodes(child, blocks, block.Id);
        }
    }

    /// <summary>
    /// Only block nodes carry rules. Selecting a scene, or clearing the selection, leaves the list
    /// empty and sets SelectedSceneRule to null through FirstOrDefault.
    /// </summary>
    private void RefreshSelectedSceneRules()
    {
        // The list is cleared before reloading so rules from the previous selection never remain.
        SelectedSceneRules.Clear();

        if (SelectedSceneNode?.Kind == SceneNodeKind.Block)
        {
            foreach (var rule in _catalogStore.LoadSceneRules(SelectedSceneNode.Id))
                SelectedSceneRules.Add(rule);
        }

        SelectedSceneRule = SelectedSceneRules.FirstOrDefault();
    }

    /// <summary>
    /// For a selected block, this yields that block and every block below it. For a selected scene,
    /// the scene's own id is skipped and only the ids of the blocks under it are yielded.
    /// </summary>
    private IEnumerable<Guid> GetSelectedSceneBlockIds()
    {
        if (SelectedSceneNode is null)
            yield break;

        if (SelectedSceneNode.Kind == SceneNodeKind.Block)
        {
            foreach (var id in GetSceneBlockIds(SelectedSceneNode))
                yield return id;
            yield break;
        }

        foreach (var child in SelectedSceneNode.Children)
        {
            foreach (var id in GetSceneBlockIds(child))
                yield return id;
        }
    }

    /// <summary>
    /// Only Block-kind nodes yield their id, but the walk goes into every child whatever its kind.
    /// Ids come out in pre-order, parent before descendants.
    /// </summary>
    private static IEnumerable<Guid> GetSceneBlockIds(SceneNodeViewModel node)
    {
        if (node.Kind == SceneNodeKind.Block)
            yield return node.Id;

        foreach (var child in node.Children)
        {
            foreach (var id in GetSceneBlockIds(child))
                yield return id;
        }
    }

    /// <summary>
    /// Flattens the category tree into CategoryOptions in pre-order, so each parent comes just
    /// before its own subtree.
    /// </summary>
    private void AddCategoryOption(CategoryNodeViewModel category)
    {
        CategoryOptions.Add(category);

        foreach (var child in category.Children)
            AddCategoryOption(child);
    }

    private bool CanAddCategory() => !string.IsNullOrWhiteSpace(NewCategoryName);

    private bool CanAddScene() => !string.IsNullOrWhiteSpace(NewSceneItemName);

    /// <summary>
    /// New blocks can only be added while a scene node is selected. A selected block cannot take a
    /// new block through this command.
    /// </summary>
    private bool CanAddSceneBlock()
        => SelectedSceneNode?.Kind == SceneNodeKind.Scene && !string.IsNullOrWhiteSpace(NewSceneItemName);

    private bool CanSaveSelectedSceneNode()
        => SelectedSceneNode is not null && !string.IsNullOrWhiteSpace(SelectedSceneNodeName);

    /// <summary>
    /// Requires both a non-blank name and the CanAddChildCategory flag.
    /// </summary>
    private bool CanAddChildCategoryWithName() => CanAddCategory() && CanAddChildCategory;

    private bool CanAddTagToSelectedPlugin() => SelectedPlugin is not null && !string.IsNullOrWhiteSpace(NewTagName);

    /// <summary>
    /// The name is trimmed once. The same trimmed value is used for the store, the undo label, the
    /// redo action and the status text, so undo and redo recreate exactly what was added.
    /// </summary>
    private void AddCategory(CategoryNodeViewModel? parent, string categoryName)
    {
        var trimmedName = categoryName.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName))
            return;

        // The working plugin is captured before the store reload and the selection changes, so it
        // can be restored afterwards.
        var workingPlugin = _lastWorkingPlugin;
        // The id is created here, not by the store, so the redo action can re-add the category
        // with the same id and parent.
        var id = Guid.NewGuid();
        _catalogStore.AddCategory(id, parent?.Id, trimmedName);
        LoadCategoriesFromStore();
        SelectedCategory = FindCategoryById(id) ?? Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault(category => category.Id == id) ?? AssignmentCategory;
        NewCategoryName = string.Empty;
        RestoreWorkingPluginAfterCategoryEdit(workingPlugin);
        // Undo deletes the category by id. Redo re-inserts it with the same id, parent id and
        // name, and reloads the tree.
        PushUndoAction(new UndoAction(
            $"Add category {trimmedName}",
            () => DeleteCategoryByIdAndRefresh(id),
            () => AddCategoryByIdAndRefresh(id, parent?.Id, trimmedName)));
        StatusText = parent is null
            ? $"Added category {trimmedName}."
            : $"Added category {parent.DisplayPath} / {trimmedName}.";
    }

    /// <summary>
    /// Used by redo. It repeats the store insert and the selection steps of AddCategory without
    /// pushing a new undo entry.
    /// </summary>
    private void AddCategoryByIdAndRefresh(Guid id, Guid? parentCategoryId, string name)
    {
        _catalogStore.AddCategory(id, parentCategoryId, name);
        LoadCategoriesFromStore();
        SelectedCategory = FindCategoryById(id) ?? Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault(category => category.Id == id) ?? AssignmentCategory;
        RefreshFilteredPlugins();
    }

    /// <summary>
    /// Besides the store delete, the id is removed from every product's in-memory category set, so
    /// assignments held in _productCategoryIds no longer point at the deleted category. Both
    /// selections fall back to the first available entry.
    /// </summary>
    private void DeleteCategoryByIdAndRefresh(Guid id)
    {
        _catalogStore.DeleteCategories([id]);
        foreach (var categories in _productCategoryIds.Values)
            categories.Remove(id);
        LoadCategoriesFromStore();
        SelectedCategory = Categories.FirstOrDefault();
        AssignmentCategory = CategoryOptions.FirstOrDefault();
        RefreshFilteredPlugins();
        RefreshSelectedPluginCategories();
    }

    private void RestoreWorkingPluginAfterCategoryEdit(PluginProduct? workingPlugin)
    {
        // The filtered list is refreshed first so the plugin list matches the edited categories
        // before the selection is restored.
        RefreshFilteredPlugins();

        if (workingPlugin is null)
            return;

        // The plugin is looked up again by id in the whole catalog, not in the filtered list; only
        // a product that no longer exists leaves the selection null and the last working plugin
        // unchanged.
        SelectedPlugin = Plugins.FirstOrDefault(plugin => plugin.Id == workingPlugin.Id);
        if (SelectedPlugin is not null)
            _lastWorkingPlugin = SelectedPlugin;
    }

    /// <summary>
    /// A product's categories are found by scanning the flattened CategoryOptions, which includes
    /// nested categories, and are sorted by full display path. Tags are sorted by name.
    /// Installations are sorted by the Format enum value and then by file path.
    /// </summary>
    private object BuildProductExport(PluginProduct product)
    {
        var categories = CategoryOptions
            .Where(category => GetCategoryIds(product.Id).Contains(category.Id))
            .OrderBy(category => category.DisplayPath)
            .Select(category => new
            {
                category.Id,
                category.Name,
                category.DisplayPath
            })
            .ToList();

        return new
        {
            product.Id,
            product.Name,
            product.NormalizedName,
            product.Alias,
            product.DisplayName,
            product.Vendor,
            product.Description,
            product.UseCase,
            product.ProductUrl,
            product.ImagePath,
            product.HostProductId,
            product.HostProductName,
            product.IsFavorite,
            product.IsHidden,
            categories,
            tags = _catalogStore.LoadProductTags(product.Id)
                .OrderBy(tag => tag.Name)
                .Select(tag => new
                {
                    tag.Id,
                    tag.Name
                })
                .ToList(),
            installations = product.Installations
                .OrderBy(installation => installation.Format)
                .ThenBy(installation => installation.FilePath)
                .Select(installation => new
                {
                    installation.Id,
                    installation.Name,
                    installation.Vendor,
                    installation.Version,
                    Format = installation.Format.ToString(),
                    installation.FilePath,
                    installation.DateDiscovered,
                    installation.LastSeen,
                    installation.IsMissing
                })
                .ToList()
        };
    }

    /// <summary>
    /// Recurses through the category tree with children sorted by name, so the export nests exactly
    /// like the tree.
    /// </summary>
    private object BuildCategoryExport(CategoryNodeViewModel category)
    {
        return new
        {
            category.Id,
            category.Name,
            category.DisplayPath,
            children = category.Children
                .OrderBy(child => child.Name)
                .Select(BuildCategoryExport)
                .ToList()
        };
    }

    private object BuildSceneExport(SceneNodeViewModel scene)
    {
        // When the scene has no stored description, TryGetValue leaves description at null and the
        // export carries a null Description.
        _sceneDescriptions.TryGetValue(scene.Id, out var description);

        return new
        {
            scene.Id,
            scene.Name,
            Description = description,
            children = scene.Children
                .OrderBy(block => block.Name)
                .Select(BuildSceneBlockExport)
                .ToList()
        };
    }

    /// <summary>
    /// Unlike scenes and categories, deck children keep their existing order. Position is the
    /// zero-based index in that order, so a deck with scene references A, B, C exports positions 0,
    /// 1, 2.
    /// </summary>
    private object BuildDeckExport(DeckNodeViewModel deck)
    {
        return new
        {
            deck.Id,
            deck.Name,
            deck.Description,
            children = deck.Children
                .Select((sceneReference, index) => new
                {
                    sceneReference.Id,
                    sceneReference.SceneId,
                    sceneReference.Name,
                    Position = index
                })
                .ToList()
        };
    }

    /// <summary>
    /// Each block carries its rules in the order the store returns them. Child blocks are sorted by
    /// name and exported recursively.
    /// </summary>
    private object BuildSceneBlockExport(SceneNodeViewModel block)
    {
        return new
        {
            block.Id,
            block.Name,
            MatchMode = block.MatchMode.ToString(),
            rules = _catalogStore.LoadSceneRules(block.Id)
                .Select(BuildSceneRuleExport)
                .ToList(),
            children = block.Children
                .OrderBy(child => child.Name)
                .Select(BuildSceneBlockExport)
                .ToList()
        };
    }

    /// <summary>
    /// TargetId is looked up both as a category id and as a product id. Whichever lookup matches
    /// fills its fields, and the fields of the other stay null. This lets a category rule and a
    /// product rule share one export shape.
    /// </summary>
    private object BuildSceneRuleExport(SceneRuleInfo rule)
    {
        var category = FindCategoryById(rule.TargetId);
        var product = Plugins.FirstOrDefault(product => product.Id == rule.TargetId);

        return new
        {
            rule.Id,
            Kind = rule.Kind.ToString(),
            rule.TargetId,
            rule.DisplayText,
            CategoryPath = category?.DisplayPath,
            ProductName = product?.Name,
            NormalizedProductName = product?.NormalizedName,
            ProductVendor = product?.Vendor
        };
    }

    /// <summary>
    /// The report covers FilteredPlugins, meaning the current search and filter results, sorted by
    /// display name and then name. The structure section depends on the current deck or scene
    /// selection.
    /// </summary>
    private string BuildMarkdownReport()
    {
        var builder = new StringBuilder();
        var title = GetReportTitle();

        builder.AppendLine($"# {EscapeMarkdown(title)}");
        builder.AppendLine();
        // The format specifier g uses the current culture's short date and time pattern.
        builder.AppendLine($"Generated: {DateTime.Now:g}");
        builder.AppendLine($"Products: {FilteredPlugins.Count}");

        if (!string.IsNullOrWhiteSpace(ProductSearchText))
            builder.AppendLine($"Search: `{EscapeMarkdown(ProductSearchText)}`");

        builder.AppendLine();
        AppendReportStructureMarkdown(builder);
        builder.AppendLine("## Products");
        builder.AppendLine();
        builder.AppendLine("| Name | Vendor | Version | Formats | Categories | Availability |");
        builder.AppendLine("| --- | --- | --- | --- | --- | --- |");

        // Every cell is escaped for table use, so a pipe or a line break inside a value cannot
        // split the row.
        foreach (var product in GetReportProducts())
        {
            builder.AppendLine(
                $"| {EscapeMarkdownTable(product.DisplayName)} " +
                $"| {EscapeMarkdownTable(product.VendorSummary)} " +
                $"| {EscapeMarkdownTable(product.VersionSummary)} " +
                $"| {EscapeMarkdownTable(product.FormatSummary)} " +
                $"| {EscapeMarkdownTable(FormatCategorySummary(product))} " +
                $"| {EscapeMarkdownTable(product.AvailabilitySummary)} |");
        }

        // The Notes section lists only products with at least one of description, use case or URL.
        // If none has any, the whole section, heading included, is left out.
        var notes = GetReportProducts()
            .Where(product =>
                !string.IsNullOrWhiteSpace(product.Description) ||
                !string.IsNullOrWhiteSpace(product.UseCase) ||
                !string.IsNullOrWhiteSpace(product.ProductUrl))
            .ToList();

        if (notes.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Notes");
            builder.AppendLine();

            foreach (var product in notes)
            {
                builder.AppendLine($"### {EscapeMarkdown(product.DisplayName)}");
                if (!string.IsNullOrWhiteSpace(product.Description))
                    builder.AppendLine(EscapeMarkdown(product.Description));
                if (!string.IsNullOrWhiteSpace(product.UseCase))
                    builder.AppendLine($"Why use this: {EscapeMarkdown(product.UseCase)}");
                if (!string.IsNullOrWhiteSpace(product.ProductUrl))
                    builder.AppendLine($"URL: {EscapeMarkdown(product.ProductUrl)}");
                builder.AppendLine();
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Holds the same content as the Markdown report but without escaping. Description, use case
    /// and URL go inline under each product instead of in a separate notes section.
    /// </summary>
    private IReadOnlyList<string> BuildPlainTextReportLines()
    {
        var lines = new List<string>
        {
            GetReportTitle(),
            $"Generated: {DateTime.Now:g}",
            $"Products: {FilteredPlugins.Count}"
        };

        if (!string.IsNullOrWhiteSpace(ProductSearchText))
            lines.Add($"Search: {ProductSearchText}");

        lines.Add(string.Empty);
        AppendReportStructurePlainText(lines);
        lines.Add("Products");
        lines.Add("--------");

        foreach (var product in GetReportProducts())
        {
            lines.Add(product.DisplayName);
            lines.Add($"  Vendor: {product.VendorSummary}");
            lines.Add($"  Version: {product.VersionSummary}");
            lines.Add($"  Formats: {product.FormatSummary}");
            lines.Add($"  Categories: {FormatCategorySummary(product)}");
            lines.Add($"  Availability: {product.AvailabilitySummary}");

            if (!string.IsNullOrWhiteSpace(product.Description))
                lines.Add($"  Description: {product.Description}");
            if (!string.IsNullOrWhiteSpace(product.UseCase))
                lines.Add($"  Why use this: {product.UseCase}");
            if (!string.IsNullOrWhiteSpace(product.ProductUrl))
                lines.Add($"  URL: {product.ProductUrl}");

            lines.Add(string.Empty);
        }

        return lines;
    }

    private string GetReportTitle()
    {
        // The deck selection takes priority over the scene selection, which takes priority over
        // the category selection. AppendReportStructureMarkdown and AppendReportStructurePlainText
        // use the same deck-first order, so the title and the structure section always agree.
        if (SelectedDeckNode is not null)
        {
            // For a scene reference inside a deck, the title uses the combined export name, for
            // example "Deck Scene: Live Set - Intro".
            return SelectedDeckNode.Kind == DeckNodeKind.Deck
                ? $"Scene Deck Report - Deck: {SelectedDeckNode.Name}"
                : $"Scene Deck Report - Deck Scene: {GetSelectedDeckExportName()}";
        }

        if (SelectedSceneNode is not null)
        {
            return SelectedSceneNode.Kind == SceneNodeKind.Scene
                ? $"Scene Deck Report - Scene: {SelectedSceneNode.Name}"
                : $"Scene Deck Report - Scene Block: {GetSelectedSceneExportName()}";
        }

        return SelectedCategory is null
            ? "Scene Deck Report - Current Results"
            : $"Scene Deck Report - Category: {SelectedCategory.DisplayPath}";
    }

    /// <summary>
    /// A selected deck takes priority, and the scene tree is then left out. With neither a deck nor
    /// a scene selected, no structure section is written.
    /// </summary>
    private void AppendReportStructureMarkdown(StringBuilder builder)
    {
        if (SelectedDeckNode is not null)
        {
            builder.AppendLine("## Deck Structure");
            builder.AppendLine();
            foreach (var sceneReference in GetSelectedDeckSceneReferences())
                builder.AppendLine($"- {EscapeMarkdown(sceneReference.Name)}");
            builder.AppendLine();
            return;
        }

        if (SelectedSceneNode is null)
            return;

        builder.AppendLine("## Scene Structure");
        builder.AppendLine();
        foreach (var line in BuildSceneStructureLines(SelectedSceneNode))
            builder.AppendLine(line);
        builder.AppendLine();
    }

    private void AppendReportStructurePlainText(List<string> lines)
    {
        if (SelectedDeckNode is not null)
        {
            lines.Add("Deck Structure");
            lines.Add("--------------");
            foreach (var sceneReference in GetSelectedDeckSceneReferences())
                lines.Add($"- {sceneReference.Name}");
            lines.Add(string.Empty);
            return;
        }

        if (SelectedSceneNode is null)
            return;

        lines.Add("Scene Structure");
        lines.Add("---------------");
        // Each "- " bullet is replaced with two spaces to keep the indentation, so the depth-1
        // line "  - Drums" becomes "    Drums".
        lines.AddRange(BuildSceneStructureLines(SelectedSceneNode).Select(line => line.Replace("- ", "  ")));
        lines.Add(string.Empty);
    }

    /// <summary>
    /// A selected scene reference lists only itself, and a selected deck lists its direct children.
    /// </summary>
    private IEnumerable<DeckNodeViewModel> GetSelectedDeckSceneReferences()
    {
        if (SelectedDeckNode is null)
            return [];

        return SelectedDeckNode.Kind == DeckNodeKind.SceneReference
            ? [SelectedDeckNode]
            : SelectedDeckNode.Children;
    }

    /// <summary>
    /// Each level adds two spaces of indent. A block two levels below the scene is written as four
    /// spaces followed by "- Name". Children are sorted by name.
    /// </summary>
    private static IEnumerable<string> BuildSceneStructureLines(SceneNodeViewModel sceneNode, int depth = 0)
    {
        var prefix = new string(' ', depth * 2);
        yield return $"{prefix}- {sceneNode.Name}";

        foreach (var child in sceneNode.Children.OrderBy(child => child.Name))
        {
            foreach (var line in BuildSceneStructureLines(child, depth + 1))
                yield return line;
        }
    }

    /// <summary>
    /// Returns a new sorted list on each call. The Markdown report calls it twice, once for the
    /// table and once for the notes.
    /// </summary>
    private IReadOnlyList<PluginProduct> GetReportProducts()
    {
        return FilteredPlugins
            .OrderBy(product => product.DisplayName)
            .ThenBy(product => product.Name)
            .ToList();
    }

    /// <summary>
    /// Removes the leading "Categories: " label whatever its letter case, so "Categories: Synth,
    /// Bass" becomes "Synth, Bass". Any other text is returned unchanged.
    /// </summary>
    private static string FormatCategorySummary(PluginProduct product)
    {
        return product.CategorySummary.StartsWith("Categories: ", StringComparison.OrdinalIgnoreCase)
            ? product.CategorySummary["Categories: ".Length..]
            : product.CategorySummary;
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for *, _ and # are not doubled. Blank
    /// or whitespace-only input becomes an empty string.
    /// </summary>
    private static string EscapeMarkdown(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value
                .Replace("\\", "\\\\")
                .Replace("*", "\\*")
                .Replace("_", "\\_")
                .Replace("#", "\\#");
    }

    /// <summary>
    /// Builds on EscapeMarkdown, escapes pipes so cell boundaries hold, and turns every line ending
    /// into a space so the row stays on one line.
    /// </summary>
    private static string EscapeMarkdownTable(string value)
    {
        return EscapeMarkdown(value)
            .Replace("|", "\\|")
            .ReplaceLineEndings(" ");
    }

    /// <summary>
    /// Keeps letters and digits in lower case and collapses each run of other characters into one
    /// hyphen. Leading separators are dropped because nothing has been written yet. For example,
    /// "My Synth (x64)!" gives "my-synth-x64-", and the trim makes it "my-synth-x64". Input with no
    /// letters or digits falls back to "plugin-image".
    /// </summary>
    private static string SlugifyFileName(string value)
    {
        var builder = new StringBuilder();
        var lowerValue = value.ToLowerInvariant();

        foreach (var character in lowerValue)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                continue;
            }

            if (builder.Length > 0 && builder[^1] != '-')
                builder.Append('-');
        }

        var slug = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "plugin-image" : slug;
    }

    /// <summary>
    /// Accepts extensions with or without a leading dot, in any case. "JPEG" becomes ".jpeg", which
    /// maps to ".jpg". A missing or unrecognised extension gives ".png".
    /// </summary>
    private static string NormalizeImageExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return ".png";

        var normalized = extension.StartsWith('.') ? extension : $".{extension}";
        return normalized.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => ".jpg",
            ".png" => ".png",
            ".webp" => ".webp",
            ".gif" => ".gif",
            ".bmp" => ".bmp",
            _ => ".png"
        };
    }

    /// <summary>
    /// Returns null for any value that is not one of these exact media types, so the caller can
    /// fall back to another source for the extension.
    /// </summary>
    private static string? ExtensionFromContentType(string contentType)
        => contentType.ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            _ => null
        };

    /// <summary>
    /// A block name is prefixed with its scene's name, giving for example "Live Set - Drums". If no
    /// scene matches, the bare block name is used.
    /// </summary>
    private string GetSelectedSceneExportName()
    {
        if (SelectedSceneNode is null)
            return "Scene Deck Scene";

        if (SelectedSceneNode.Kind == SceneNodeKind.Scene)
            return SelectedSceneNode.Name;

        var scene = Scenes.FirstOrDefault(candidate => candidate.SceneId == SelectedSceneNode.SceneId);
        return scene is null ? SelectedSceneNode.Name : $"{scene.Name} - {SelectedSceneNode.Name}";
    }

    /// <summary>
    /// A scene reference is prefixed with the name of the deck its DeckId points to. If no deck
    /// matches, the bare name is used.
    /// </summary>
    private string GetSelectedDeckExportName()
    {
        if (SelectedDeckNode is null)
            return "Scene Deck";

        if (SelectedDeckNode.Kind == DeckNodeKind.Deck)
            return SelectedDeckNode.Name;

        var deck = Decks.FirstOrDefault(candidate => candidate.Id == SelectedDeckNode.DeckId);
        return deck is null ? SelectedDeckNode.Name : $"{deck.Name} - {SelectedDeckNode.Name}";
    }

    /// <summary>
    /// A selected block is wrapped in one outer group named after its scene, or "Scene Deck" if
    /// none is found, so the result always has a scene-level wrapper. A selected scene produces one
    /// group per child block, sorted by name. Neither outer group gets entries of its own.
    /// </summary>
    private IReadOnlyList<DawProjectGroup> BuildDawProjectGroupsForSelectedSceneNode()
    {
        if (SelectedSceneNode is null)
            return [];

        if (SelectedSceneNode.Kind == SceneNodeKind.Block)
        {
            var scene = Scenes.FirstOrDefault(scene => scene.Id == SelectedSceneNode.SceneId);
            return
            [
                new DawProjectGroup(
                    scene?.Name ?? "Scene Deck",
                    [],
                    [BuildDawProjectGroup(SelectedSceneNode)])
            ];
        }

        var blockGroups = SelectedSceneNode.Children
            .OrderBy(block => block.Name)
            .Select(BuildDawProjectGroup)
            .ToList();

        return [new DawProjectGroup(SelectedSceneNode.Name, [], blockGroups)];
    }
}
