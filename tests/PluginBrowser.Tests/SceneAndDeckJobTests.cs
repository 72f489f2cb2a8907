using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Tests;

// Scenes, decks, undo, navigation, export and import, reports and reset, through MainWindowViewModel.
public sealed class SceneAndDeckJobTests
{
    private static readonly string[] FivePlugins = ["Alpha.vst3", "Beta.clap", "Gamma.lv2", "Big Reverb.vst3", "Delta.clap"];

    // Creates the plug-in files under the data folder and scans them with the Linux profile.
    private static async Task<MainWindowViewModel> OpenLibraryAsync(TempDataFolder data, params string[] plugins)
    {
        var folder = data.Combine("plugins");
        Directory.CreateDirectory(folder);
        foreach (var plugin in plugins)
        {
            if (plugin.EndsWith(".clap")) File.WriteAllText(Path.Combine(folder, plugin), "");
            else Directory.CreateDirectory(Path.Combine(folder, plugin));
        }
        var vm = new MainWindowViewModel();
        if (plugins.Length > 0)
        {
            vm.SelectedScanProfile = ScanProfile.Linux;
            vm.SaveScanSettingsForSelectedProfile("", folder);
            await vm.ScanKnownLocationsCommand.ExecuteAsync(null);
        }
        return vm;
    }

    private static PluginProduct Product(MainWindowViewModel vm, string name) => vm.Plugins.Single(p => p.Name == name);
    private static CategoryNodeViewModel Category(MainWindowViewModel vm, string path) => vm.CategoryOptions.Single(c => c.DisplayPath == path);

    private static IEnumerable<SceneNodeViewModel> Flat(IEnumerable<SceneNodeViewModel> nodes) => nodes.SelectMany(n => Flat(n.Children).Prepend(n));
    private static SceneNodeViewModel Node(MainWindowViewModel vm, string name) => Flat(vm.Scenes).Single(n => n.Name == name);

    private static DeckNodeViewModel Deck(MainWindowViewModel vm, string name) =>
        vm.Decks.SelectMany(d => d.Children.Prepend(d)).Single(n => n.Name == name);

    private static string[] Listed(MainWindowViewModel vm) => vm.FilteredPlugins.Select(p => p.Name).Order(StringComparer.Ordinal).ToArray();

    private static TagInfo Tag(MainWindowViewModel vm, string tag, params string[] products)
    {
        foreach (var product in products)
        {
            (vm.SelectedPlugin, vm.NewTagName) = (Product(vm, product), tag);
            vm.AddTagToSelectedPluginCommand.Execute(null);
        }

        return vm.Tags.Single(t => t.Name == tag);
    }

    // Adds the scene if missing, a block and a product rule per product (Or mode for several: All needs every rule).
    private static SceneNodeViewModel AddBlock(MainWindowViewModel vm, string scene, string block, params string[] products)
    {
        if (!vm.Scenes.Any(s => s.Name == scene)) vm.AddScene(scene);
        vm.AddSceneBlock(vm.Scenes.Single(s => s.Name == scene), block);
        if (products.Length > 1) vm.SelectedSceneBlockMatchMode = SceneBlockMatchMode.Or;
        var node = vm.SelectedSceneNode!;
        foreach (var product in products) vm.AddProductRuleToSceneBlock(Product(vm, product), node);
        return node;
    }

    private static string[] DeckOrder(MainWindowViewModel vm) => vm.Decks.Single().Children.Select(c => c.Name).ToArray();

    // Plug-in tracks of a DAWproject as "folder/.../track" paths; every folder must be a "tracks" track.
    private static string[] TrackPaths(string dawProject)
    {
        using var zip = ZipFile.OpenRead(dawProject);
        Assert.Equal(["metadata.xml", "project.xml"], zip.Entries.Select(e => e.FullName).Order());
        using var stream = zip.GetEntry("project.xml")!.Open();
        var tracks = XDocument.Load(stream).Root!.Element("Structure")!.Descendants("Track")
            .Where(t => t.Parent!.Name == "Track" && t.Attribute("contentType")!.Value != "tracks").ToList();
        Assert.All(tracks.SelectMany(t => t.Ancestors("Track")), f => Assert.Equal("tracks", f.Attribute("contentType")!.Value));
        return tracks.Select(t => string.Join("/", t.AncestorsAndSelf("Track").Reverse().Select(a => a.Attribute("name")!.Value))).ToArray();
    }

    // What a user sees of the library; selects each scene node to read its rules and results.
    private static string Describe(MainWindowViewModel vm) => string.Join("\n",
        vm.Plugins.Select(p => $"{p.Name} {string.Join(",", p.Installations.Select(i => i.FilePath))} in " +
                               string.Join(",", vm.CategoryOptions.Where(c => vm.ProductIsAssignedToCategory(p, c)).Select(c => c.DisplayPath)))
            .Concat(vm.CategoryOptions.Select(c => "category " + c.DisplayPath))
            .Concat(vm.Tags.Select(t => "tag " + t.Name))
            .Concat(Flat(vm.Scenes).ToList().Select(n =>
            {
                vm.SelectedSceneNode = n;
                return $"{n.Kind} {n.Name} {n.MatchMode} '{vm.SelectedSceneDescription}' [{string.Join("; ", vm.SelectedSceneRules)}] -> {string.Join(",", Listed(vm))}";
            }))
            .Concat(vm.Decks.ToList().Select(d => $"deck {d.Name} '{d.Description}' [{string.Join(",", d.Children)}]")));

    // Scenes

    [Fact]
    public async Task Scene_job_builds_a_block_from_every_rule_kind_and_lists_what_the_selection_matches()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        vm.AddRootCategory("Fx");
        vm.AssignPluginToCategory(Product(vm, "Alpha"), Category(vm, "Fx"));
        vm.AssignPluginToCategory(Product(vm, "Beta"), Category(vm, "Fx"));
        var warm = Tag(vm, "warm", "Gamma");

        vm.NewSceneItemName = "Live";
        vm.AddSceneCommand.Execute(null);
        (vm.SelectedSceneNodeName, vm.SelectedSceneDescription) = ("Live Set", "Friday");
        vm.SaveSelectedSceneNodeCommand.Execute(null);
        vm.AddSceneBlock(vm.Scenes.Single(), "Keys");
        vm.SelectedSceneNodeName = "Pads";
        vm.SaveSelectedSceneNodeCommand.Execute(null);
        vm.SelectedSceneBlockMatchMode = SceneBlockMatchMode.Or;
        var block = vm.SelectedSceneNode!;
        Assert.Equal(("Live Set", "Pads", SceneBlockMatchMode.Or), (vm.Scenes.Single().Name, vm.Scenes.Single().Children.Single().Name, block.MatchMode));

        vm.AddCategoryRuleToSceneBlock(Category(vm, "Fx"), block);
        Assert.Equal(["Alpha", "Beta"], Listed(vm));
        vm.AddTagRuleToSelectedSceneBlock(warm);
        vm.SelectedPlugin = Product(vm, "Beta");
        vm.ExcludeSelectedProductFromSceneBlockCommand.Execute(null);
        vm.AddProductRuleToSceneBlock(Product(vm, "Big Reverb"), block);
        vm.AddProductPresetRuleToSelectedSceneBlock(Product(vm, "Delta"), "Pad");
        Assert.Equal(["Category: Fx", "Tag: warm", "Exclude: Beta", "Product: Big Reverb", "Product: Delta (preset: Pad)"],
            vm.SelectedSceneRules.Select(r => r.DisplayText));
        Assert.Equal(["Alpha", "Big Reverb", "Delta", "Gamma"], Listed(vm));

        vm.SelectedSceneRule = vm.SelectedSceneRules[1];
        vm.RemoveSelectedSceneRuleCommand.Execute(null);
        Assert.Equal(["Alpha", "Big Reverb", "Delta"], Listed(vm));
        vm.UndoLastActionCommand.Execute(null);
        Assert.Equal(["Alpha", "Big Reverb", "Delta", "Gamma"], Listed(vm));

        vm.SelectedSceneNode = Node(vm, "Live Set");
        Assert.Equal("Friday", vm.SelectedSceneDescription);
        Assert.Equal(["Alpha", "Big Reverb", "Delta", "Gamma"], Listed(vm));
        vm.RemoveSceneNode(Node(vm, "Pads"));
        Assert.Empty(vm.Scenes.Single().Children);
        Assert.Empty(vm.FilteredPlugins);
        vm.RemoveSceneNode(vm.Scenes.Single());
        Assert.Empty(vm.Scenes);
    }

    [Fact]
    public async Task Block_in_All_mode_needs_every_rule_in_Or_mode_any_and_exclusions_win_in_both()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        vm.AddRootCategory("Fx");
        vm.AddChildCategory(Category(vm, "Fx"), "Reverb");
        vm.AssignPluginToCategory(Product(vm, "Alpha"), Category(vm, "Fx"));
        vm.AssignPluginToCategory(Product(vm, "Big Reverb"), Category(vm, "Fx / Reverb"));
        var warm = Tag(vm, "warm", "Alpha", "Gamma");
        var block = AddBlock(vm, "Scene", "Block");
        vm.AddCategoryRuleToSceneBlock(Category(vm, "Fx"), block);
        vm.AddTagRuleToSelectedSceneBlock(warm);

        Assert.Equal(["Alpha"], Listed(vm));
        vm.SelectedSceneBlockMatchMode = SceneBlockMatchMode.Or;
        Assert.Equal(["Alpha", "Big Reverb", "Gamma"], Listed(vm)); // a category rule reaches child categories
        vm.ExcludeProductFromSelectedSceneBlock(Product(vm, "Alpha"));
        Assert.Equal(["Big Reverb", "Gamma"], Listed(vm));
        vm.SelectedSceneBlockMatchMode = SceneBlockMatchMode.All;
        Assert.Empty(vm.FilteredPlugins);
    }

    [Fact]
    public async Task Scene_lists_the_union_of_its_blocks_and_sub_blocks_and_nothing_without_selecting_rules()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        var first = AddBlock(vm, "Scene", "A", "Alpha");
        AddBlock(vm, "Scene", "B", "Gamma");
        AddBlock(vm, "Scene", "C");
        vm.ExcludeProductFromSelectedSceneBlock(Product(vm, "Beta"));
        Assert.Empty(vm.FilteredPlugins);
        vm.SelectedSceneNode = Node(vm, "Scene");
        Assert.Equal(["Alpha", "Gamma"], Listed(vm));
        vm.AddScene("Empty");
        Assert.Empty(vm.FilteredPlugins);

        // The window cannot nest blocks; a backup can, so a sub-block arrives by import.
        var subBlock = new { Id = Guid.NewGuid(), Name = "Sub", rules = new[] { new { Id = Guid.NewGuid(), Kind = "IncludeProduct", TargetId = Product(vm, "Delta").Id } } };
        var backup = data.Combine("sub.json");
        File.WriteAllText(backup, JsonSerializer.Serialize(new { Scenes = new[] { new { Id = first.SceneId, Name = "Scene", children = new[] { new { first.Id, Name = "A", children = new[] { subBlock } } } } } }));
        vm.ImportLibraryBackup(backup);
        vm.SelectedSceneNode = Node(vm, "A");
        Assert.Equal(["Alpha", "Delta"], Listed(vm));
        vm.SelectedSceneNode = Node(vm, "Sub");
        Assert.Equal(["Delta"], Listed(vm));
    }

    // Decks

    [Fact]
    public async Task Deck_job_collects_renames_and_reorders_scenes_and_lists_their_products()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        AddBlock(vm, "One", "B1", "Alpha");
        AddBlock(vm, "Two", "B2", "Gamma");
        AddBlock(vm, "Three", "B3", "Delta");
        vm.AddDeck("Gig");
        foreach (var scene in new[] { "One", "Two", "Three" }) vm.AddSceneToDeck(Node(vm, scene), Deck(vm, "Gig"));

        (vm.SelectedDeckName, vm.SelectedDeckDescription) = ("Friday Gig", "Club");
        vm.SaveSelectedDeckCommand.Execute(null);
        Assert.Equal(("Friday Gig", "Club"), (vm.Decks.Single().Name, vm.Decks.Single().Description));
        vm.SelectedDeckNode = vm.Decks.Single();
        Assert.Equal(["Alpha", "Delta", "Gamma"], Listed(vm));
        vm.SelectedDeckNode = Deck(vm, "Two");
        Assert.Equal(["Gamma"], Listed(vm));

        vm.MoveSelectedDeckSceneUpCommand.Execute(null);
        Assert.Equal(["Two", "One", "Three"], DeckOrder(vm));
        vm.MoveSelectedDeckSceneUpCommand.Execute(null); // already first
        Assert.Equal(["Two", "One", "Three"], DeckOrder(vm));
        vm.SelectedDeckNode = Deck(vm, "One");
        vm.MoveSelectedDeckSceneDownCommand.Execute(null);
        vm.MoveSelectedDeckSceneDownCommand.Execute(null); // already last
        Assert.Equal(["Two", "Three", "One"], DeckOrder(vm));

        vm.SelectedDeckNode = Deck(vm, "One");
        vm.RemoveSelectedDeckNodeCommand.Execute(null);
        Assert.Equal(["Two", "Three"], DeckOrder(vm));
        vm.UndoLastActionCommand.Execute(null);
        Assert.Equal(["Two", "Three", "One"], DeckOrder(vm));
        Assert.Equal(["Alpha", "Delta", "Gamma"], Listed(vm));
    }

    // Undo, redo, delete

    [Fact]
    public async Task Undo_and_redo_replay_the_last_action_name_it_and_a_new_action_drops_redo()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data);
        Assert.Equal(("Undo", false), (vm.UndoLastActionText, vm.CanUndoLastAction));
        vm.AddRootCategory("Synths");
        var id = Category(vm, "Synths").Id;
        Assert.Equal("Undo Add category Synths", vm.UndoLastActionText);
        vm.UndoLastActionCommand.Execute(null);
        Assert.Empty(vm.CategoryOptions);
        Assert.Equal("Redo Add category Synths", vm.RedoLastActionText);
        vm.RedoLastActionCommand.Execute(null);
        Assert.Equal(id, Category(vm, "Synths").Id);
        Assert.False(vm.CanRedoLastAction);

        vm.UndoLastActionCommand.Execute(null);
        vm.AddDeck("Gig");
        Assert.Equal(("Undo Add deck Gig", false), (vm.UndoLastActionText, vm.CanRedoLastAction));
        vm.UndoLastActionCommand.Execute(null);
        Assert.Empty(vm.Decks);
        Assert.Empty(vm.CategoryOptions);
    }

    [Fact]
    public async Task Delete_removes_the_item_its_prompt_names_and_promises_undo_only_where_undo_restores_it()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        vm.AddRootCategory("Fx");
        vm.AssignPluginToCategory(Product(vm, "Beta"), Category(vm, "Fx"));
        Tag(vm, "warm", "Alpha");
        AddBlock(vm, "Scene", "Block", "Alpha");
        vm.AddProductPresetRuleToSelectedSceneBlock(Product(vm, "Delta"), "Pad");
        vm.AddDeck("Gig");
        vm.AddSceneToDeck(Node(vm, "Scene"), Deck(vm, "Gig"));

        void Delete(string prompt, bool undoable, Func<bool> exists)
        {
            Assert.Equal((prompt, undoable), (vm.SelectedDeleteItemDescription, vm.SelectedDeleteItemIsUndoable));
            var undoText = vm.UndoLastActionText;
            Assert.True(vm.DeleteSelectedItem());
            Assert.False(exists());
            if (!undoable)
            {
                Assert.Equal(undoText, vm.UndoLastActionText);
                return;
            }

            vm.UndoLastActionCommand.Execute(null);
            Assert.True(exists());
        }

        Func<bool> Rule(string text) => () => vm.SelectedSceneRules.Any(r => r.DisplayText == text);

        vm.SelectedSceneNode = Node(vm, "Block");
        Delete("rule \"Product: Alpha\"", true, Rule("Product: Alpha"));
        vm.SelectedSceneRule = vm.SelectedSceneRules.Single(r => r.PresetId is not null);
        Delete("rule \"Product: Delta (preset: Pad)\"", false, Rule("Product: Delta (preset: Pad)"));
        vm.SelectedDeckNode = Deck(vm, "Scene");
        Delete("deck scene \"Scene\"", true, () => vm.Decks.Single().Children.Any());
        vm.SelectedDeckNode = Deck(vm, "Gig");
        Delete("deck \"Gig\"", false, () => vm.Decks.Any());
        vm.SelectedSceneNode = Node(vm, "Block");
        vm.SelectedSceneRule = null;
        Delete("scene block \"Block\"", false, () => Flat(vm.Scenes).Any(n => n.Name == "Block"));
        vm.SelectedSceneNode = Node(vm, "Scene");
        Delete("scene \"Scene\"", false, () => vm.Scenes.Any());
        vm.SelectedCategory = Category(vm, "Fx");
        Delete("category \"Fx\"", true, () => vm.CategoryOptions.Any(c => c.Name == "Fx"));
        vm.SelectedPlugin = Product(vm, "Beta");
        Delete("category assignment \"Fx\"", true, () => vm.ProductIsAssignedToCategory(Product(vm, "Beta"), Category(vm, "Fx")));
        vm.SelectedPlugin = Product(vm, "Alpha");
        Delete("tag \"warm\"", true, () => vm.SelectedPluginTags.Any(t => t.Name == "warm"));
    }

    // Back and forward

    [Fact]
    public async Task Back_and_forward_walk_category_scene_and_deck_and_a_new_choice_drops_forward_history()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        vm.AddRootCategory("Fx");
        vm.AssignPluginToCategory(Product(vm, "Beta"), Category(vm, "Fx"));
        AddBlock(vm, "Scene", "Block", "Alpha");
        vm.AddDeck("Gig");
        vm.AddSceneToDeck(Node(vm, "Scene"), Deck(vm, "Gig"));

        vm.SelectedCategory = Category(vm, "Fx");
        vm.SelectedSceneNode = Node(vm, "Scene");
        vm.SelectedDeckNode = Deck(vm, "Gig");
        vm.NavigateBackCommand.Execute(null);
        Assert.Equal(("Scene", null, null), (vm.SelectedSceneNode?.Name, vm.SelectedDeckNode?.Name, vm.SelectedCategory?.Name));
        Assert.Equal(["Alpha"], Listed(vm));
        vm.NavigateBackCommand.Execute(null);
        Assert.Equal(("Fx", null), (vm.SelectedCategory?.Name, vm.SelectedSceneNode?.Name));
        Assert.Equal(["Beta"], Listed(vm));
        vm.NavigateForwardCommand.Execute(null);
        Assert.Equal("Scene", vm.SelectedSceneNode?.Name);
        vm.NavigateForwardCommand.Execute(null);
        Assert.Equal("Gig", vm.SelectedDeckNode?.Name);
        Assert.False(vm.CanNavigateForward);

        vm.NavigateBackCommand.Execute(null);
        Assert.True(vm.CanNavigateForward);
        vm.SelectedCategory = vm.Categories.Single(c => c.IsAllProducts);
        Assert.False(vm.CanNavigateForward);
        vm.NavigateBackCommand.Execute(null);
        Assert.Equal("Scene", vm.SelectedSceneNode?.Name);
        vm.NavigateForwardCommand.Execute(null);
        Assert.True(vm.SelectedCategory?.IsAllProducts);
    }

    // Export and import

    [Fact]
    public async Task Export_current_results_writes_only_the_listed_products()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        AddBlock(vm, "Scene", "Block", "Gamma", "Alpha");
        var path = data.Combine("out", "results.json");
        vm.ExportCurrentResults(path);

        using var json = JsonDocument.Parse(File.ReadAllText(path));
        var root = json.RootElement;
        Assert.Equal(("current-results", 2), (root.GetProperty("Scope").GetString(), root.GetProperty("ProductCount").GetInt32()));
        Assert.Equal(["Alpha", "Gamma"], root.GetProperty("Products").EnumerateArray().Select(p => p.GetProperty("Name").GetString()));
        Assert.Equal(Product(vm, "Gamma").Installations.Single().FilePath,
            root.GetProperty("Products")[1].GetProperty("installations")[0].GetProperty("FilePath").GetString());
    }

    [Fact]
    public async Task Library_backup_restores_products_categories_scenes_and_decks_into_an_empty_library()
    {
        using var first = new TempDataFolder();
        var vm = await OpenLibraryAsync(first, FivePlugins);
        vm.AddRootCategory("Fx");
        vm.AddChildCategory(Category(vm, "Fx"), "Reverb");
        vm.AssignPluginToCategory(Product(vm, "Big Reverb"), Category(vm, "Fx / Reverb"));
        var warm = Tag(vm, "warm", "Gamma");
        var block = AddBlock(vm, "Live", "Keys", "Alpha");
        vm.AddCategoryRuleToSceneBlock(Category(vm, "Fx"), block);
        vm.AddTagRuleToSelectedSceneBlock(warm);
        vm.ExcludeProductFromSelectedSceneBlock(Product(vm, "Big Reverb"));
        vm.SelectedSceneBlockMatchMode = SceneBlockMatchMode.Or;
        AddBlock(vm, "Live", "Pads", "Beta");
        vm.SelectedSceneNode = Node(vm, "Live");
        vm.SelectedSceneDescription = "Friday";
        vm.SaveSelectedSceneNodeCommand.Execute(null);
        vm.AddDeck("Gig");
        vm.AddSceneToDeck(Node(vm, "Live"), Deck(vm, "Gig"));
        vm.SelectedDeckDescription = "Club";
        vm.SaveSelectedDeckCommand.Execute(null);
        var backup = first.Combine("backup.json");
        vm.ExportLibrary(backup);
        var expected = Describe(vm);
        Assert.Contains("Block Keys Or '' [Product: Alpha; Category: Fx; Tag: warm; Exclude: Big Reverb] -> Alpha,Gamma", expected);

        using var second = new TempDataFolder();
        var restored = new MainWindowViewModel();
        Assert.Empty(restored.Plugins);
        Assert.Equal(new LibraryImportPreview(5, 0, 5, 5, 2, 1, 1, 1), restored.PreviewLibraryImport(backup));
        restored.ImportLibraryBackup(backup);
        Assert.Equal(expected, Describe(restored));
    }

    [Fact]
    public async Task Import_adds_to_the_library_and_only_fills_blank_fields_of_a_matching_product()
    {
        using var first = new TempDataFolder();
        var vm = await OpenLibraryAsync(first, "Alpha.vst3", "Beta.clap");
        vm.SelectedPlugin = Product(vm, "Alpha");
        (vm.PluginAlias, vm.PluginDescription) = ("backup alias", "backup description");
        vm.SaveSelectedPluginMetadataCommand.Execute(null);
        vm.AddRootCategory("Backup category");
        vm.AddScene("Backup scene");
        var backup = first.Combine("backup.json");
        vm.ExportLibrary(backup);

        using var second = new TempDataFolder();
        var mine = await OpenLibraryAsync(second, "Alpha.vst3", "Gamma.lv2");
        mine.SelectedPlugin = Product(mine, "Alpha");
        mine.PluginAlias = "my alias";
        mine.SaveSelectedPluginMetadataCommand.Execute(null);
        mine.AddRootCategory("My category");
        mine.AddScene("My scene");
        Assert.Equal(new LibraryImportPreview(2, 1, 1, 2, 1, 0, 1, 0), mine.PreviewLibraryImport(backup));
        mine.ImportLibraryBackup(backup);

        Assert.Equal(["Alpha", "Beta", "Gamma"], mine.Plugins.Select(p => p.Name));
        var alpha = Product(mine, "Alpha");
        Assert.Equal(("my alias", "backup description", 2), (alpha.Alias, alpha.Description, alpha.Installations.Count));
        Assert.Equal(["Backup category", "My category"], mine.CategoryOptions.Select(c => c.Name));
        Assert.Equal(["Backup scene", "My scene"], mine.Scenes.Select(s => s.Name).Order());
    }

    [Fact]
    public async Task Import_refuses_a_json_file_that_is_not_a_backup_the_way_the_window_shows_it()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, "Alpha.vst3");
        var list = data.Combine("list.json");
        File.WriteAllText(list, "[1, 2]");

        // The Import menu shows a JsonException as "Import failed"; any other exception ends the program.
        Assert.ThrowsAny<JsonException>(() => vm.PreviewLibraryImport(list));
        Assert.Equal(["Alpha"], vm.Plugins.Select(p => p.Name));
    }

    // DAWproject

    [Fact]
    public async Task DawProject_export_nests_plugin_tracks_in_folder_tracks_for_a_scene_and_a_deck()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        AddBlock(vm, "Live", "Keys", "Delta", "Alpha");
        AddBlock(vm, "Live", "Fx", "Big Reverb");
        vm.SelectedSceneNode = Node(vm, "Live");
        var scenePath = data.Combine("live.dawproject");
        vm.ExportSelectedSceneAsDawProject(scenePath);
        Assert.Equal(["Live/Fx/Big Reverb", "Live/Keys/Alpha", "Live/Keys/Delta"], TrackPaths(scenePath));
        using (var zip = ZipFile.OpenRead(scenePath))
        using (var metadata = zip.GetEntry("metadata.xml")!.Open())
            Assert.Equal("Live", XDocument.Load(metadata).Root!.Element("Title")!.Value);

        vm.AddDeck("Gig");
        vm.AddSceneToDeck(Node(vm, "Live"), Deck(vm, "Gig"));
        var deckPath = data.Combine("gig.dawproject");
        vm.ExportSelectedSceneAsDawProject(deckPath);
        Assert.Equal(["Gig/Live/Fx/Big Reverb", "Gig/Live/Keys/Alpha", "Gig/Live/Keys/Delta"], TrackPaths(deckPath));
    }

    // Reports

    [Fact]
    public async Task Markdown_and_PDF_reports_list_the_current_results()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        vm.AddRootCategory("Fx");
        vm.AssignPluginToCategory(Product(vm, "Alpha"), Category(vm, "Fx"));
        vm.AssignPluginToCategory(Product(vm, "Big Reverb"), Category(vm, "Fx"));
        vm.SelectedCategory = Category(vm, "Fx");
        Assert.Equal(["Alpha", "Big Reverb"], Listed(vm));

        var markdownPath = data.Combine("report.md");
        vm.ExportReportMarkdown(markdownPath);
        var markdown = File.ReadAllText(markdownPath);
        Assert.Contains("# Scene Deck Report - Category: Fx", markdown);
        Assert.Contains("| Name | Vendor | Version | Formats | Categories | Availability |", markdown);
        Assert.Contains("| Alpha | Unknown vendor | Unknown | VST3 | Fx | Installed (1 installation(s)) |", markdown);
        Assert.Contains("| Big Reverb |", markdown);
        Assert.DoesNotContain("Gamma", markdown);

        var pdfPath = data.Combine("report.pdf");
        vm.ExportReportPdf(pdfPath);
        var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(pdfPath));
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("(Alpha) Tj", pdf);
        Assert.Contains("(Big Reverb) Tj", pdf);
        Assert.DoesNotContain("Gamma", pdf);
    }

    // Reset

    [Fact]
    public async Task Reset_database_empties_the_library_now_and_after_reopening()
    {
        using var data = new TempDataFolder();
        var vm = await OpenLibraryAsync(data, FivePlugins);
        vm.AddRootCategory("Fx");
        Tag(vm, "warm", "Alpha");
        AddBlock(vm, "Scene", "Block", "Alpha");
        vm.AddDeck("Gig");
        vm.AddSceneToDeck(Node(vm, "Scene"), Deck(vm, "Gig"));
        Assert.NotEmpty(vm.Plugins);

        vm.ResetDatabase();
        foreach (var library in new[] { vm, new MainWindowViewModel() })
        {
            Assert.Equal((0, 0, 0, 0, 0, 0, 2), (library.Plugins.Count, library.FilteredPlugins.Count, library.CategoryOptions.Count,
                library.Tags.Count, library.Scenes.Count, library.Decks.Count, library.Categories.Count));
        }
    }
}
