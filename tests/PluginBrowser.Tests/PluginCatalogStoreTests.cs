/*
 * Exercises the catalog store against its real SQLite database in a temporary data folder. The
 * folder is set through the XDG_DATA_HOME environment variable before each test builds and
 * initializes a store. Tests call the store's write methods (scan upserts, merges and splits,
 * categories, tags, scene rules, decks, backup import), then read back through its load methods.
 * The Product helpers reload from the store on every call, so each assertion sees the persisted
 * state rather than an earlier copy. Dispose releases pooled connections before deleting the
 * folder and restores the variable.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PluginBrowser.Data;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;
using Xunit;

namespace PluginBrowser.Tests;

// Each test gets a fresh data folder; XDG_DATA_HOME is process-wide, hence the shared collection.
[Collection("DataFolder")]
public sealed class PluginCatalogStoreTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can put back whatever the variable held before. A null value removes
    /// the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// A fresh folder per test instance keeps each test's database separate.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("storetest").FullName;
    private readonly PluginCatalogStore _store;

    public PluginCatalogStoreTests()
    {
        // Set before the store is constructed and initialized, so the store is built while the
        // temporary folder is in effect.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        _store = new PluginCatalogStore();
        _store.Initialize();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // deletion below fail.
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Deletes recursively, including the database file.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Default format is VST3 and vendor is fixed, so only the name, path and, when needed, the
    /// format vary between installations.
    /// </summary>
    private static PluginInstallation Installation(string name, string path, PluginFormat format = PluginFormat.Vst3) =>
        new() { Name = name, Vendor = "FF", FilePath = path, Format = format };

    private static Guid NewId() => Guid.NewGuid();

    /// <summary>
    /// Single throws if no product or more than one product matches, which also catches accidental
    /// duplicates.
    /// </summary>
    private PluginProduct Product(Guid id) => _store.LoadProducts().Single(p => p.Id == id);

    private PluginProduct Product(string name) => _store.LoadProducts().Single(p => p.Name == name);

    [Fact]
    public void Scan_matches_by_path_groups_by_normalized_name_and_marks_missing()
    {
        // "Pro-Q 3" and "pro q3" normalize to the same name and form one product with two
        // installations. Saturn 2 stays separate, giving two products.
        _store.UpsertScanResults([Installation("Pro-Q 3", "/a/q.vst3"), Installation("pro q3", "/a/q.clap", PluginFormat.Clap), Installation("Saturn 2", "/a/s.vst3")]);
        var proQ = Product("Pro-Q 3");
        Assert.Equal(2, _store.LoadProducts().Count);
        Assert.Equal([PluginFormat.Vst3, PluginFormat.Clap], proQ.Installations.Select(i => i.Format));

        // The same path as before is matched to the existing installation, so its version is
        // updated rather than a new row being added.
        var rescan = Installation("Pro-Q 3", "/a/q.vst3");
        rescan.Version = "3.2";
        // "ProQ 3" joins Pro-Q 3 by normalized name, making three installations. The rescan leaves
        // out q.clap and Saturn, so those are marked missing.
        _store.UpsertScanResults([rescan, Installation("ProQ 3", "/b/q.component", PluginFormat.AudioUnit)]);
        Assert.Equal(2, _store.LoadProducts().Count);
        proQ = Product(proQ.Id);
        Assert.Equal(3, proQ.Installations.Count);
        Assert.Equal("3.2", proQ.Installations.Single(i => i.FilePath == "/a/q.vst3").Version);
        // Installation order is VST3, CLAP, AU, and only the CLAP one was absent from the rescan.
        Assert.Equal([false, true, false], proQ.Installations.Select(i => i.IsMissing));
        Assert.True(Product("Saturn 2").Installations.Single().IsMissing);

        _store.ResetDatabase();
        Assert.Empty(_store.LoadProducts());
    }

    [Fact]
    public void Merge_moves_everything_to_the_target_and_split_undoes_it()
    {
        _store.UpsertScanResults([Installation("Alpha", "/p/alpha.vst3"), Installation("Beta", "/p/beta.vst3")]);
        var alpha = Product("Alpha");
        var beta = Product("Beta");
        (alpha.Description, alpha.Alias, beta.Description) = ("ignored", "A", "kept");
        _store.SavePluginMetadata(alpha);
        _store.SavePluginMetadata(beta);
        var category = NewId();
        _store.AddCategory(category, null, "Fx");
        _store.SaveCategoryAssignment(alpha.Id, category);
        _store.AddTagToProduct(alpha.Id, "warm");
        // Differs from Alpha's tag only in case, so after the merge Beta holds a single tag.
        _store.AddTagToProduct(beta.Id, "Warm");
        // The name is given with surrounding spaces and is expected back trimmed.
        var hosted = _store.AddHostedProduct(alpha.Id, " Expansion ", "Vendor");
        var block = NewId();
        _store.AddSceneRule(block, SceneRuleKind.IncludeProduct, alpha.Id);

        _store.MergeProducts(alpha.Id, beta.Id);

        // Alpha is gone, leaving Beta and the hosted product.
        Assert.Equal(2, _store.LoadProducts().Count);
        var merged = Product(beta.Id);
        Assert.Equal((2, "kept", "A"), (merged.Installations.Count, merged.Description, merged.Alias));
        Assert.Contains(category, _store.LoadCategoryAssignments()[beta.Id]);
        Assert.Single(_store.LoadProductTags(beta.Id));
        // The hosted product is now hosted by Beta, and the rule that pointed at Alpha now targets
        // Beta.
        Assert.Equal(("Expansion", "Beta"), (Product(hosted).Name, Product(hosted).HostProductName));
        Assert.Equal(beta.Id, _store.LoadSceneRules(block).Single().TargetId);

        var installation = merged.Installations.Single(i => i.Name == "Alpha");
        // Splitting from a product id that does not exist returns null.
        Assert.Null(_store.SplitInstallationToNewProduct(NewId(), installation.Id));
        // Moving the installation that came from Alpha into a new product takes its name from that
        // installation.
        var split = _store.SplitInstallationToNewProduct(beta.Id, installation.Id);
        Assert.Equal("Alpha", Product(split!.Value).Name);
        // Beta's last remaining installation cannot be split off, so null is returned.
        Assert.Null(_store.SplitInstallationToNewProduct(beta.Id, Product(beta.Id).Installations.Single().Id));

        _store.DeleteHostedProduct(hosted);
        Assert.DoesNotContain(_store.LoadProducts(), p => p.Id == hosted);
    }

    [Fact]
    public void Categories_load_as_a_sorted_tree_and_delete_with_their_assignments()
    {
        Guid effects = NewId(), reverb = NewId(), synths = NewId(), block = NewId();
        // Roots are added out of order and in mixed case to show that loading sorts them without
        // regard to case.
        _store.AddCategory(synths, null, "synths");
        _store.AddCategory(effects, null, "Effects");
        _store.AddCategory(reverb, effects, "Reverb");
        _store.AddCategory(NewId(), effects, "delay");
        // The hosted product has an empty vendor and an unrelated host id, yet it still gets an id
        // for the assignments below.
        var productId = _store.AddHostedProduct(NewId(), "P", "");
        _store.SaveCategoryAssignment(productId, reverb);
        // Saving the same assignment twice must not cause a failure.
        _store.SaveCategoryAssignment(productId, reverb);
        _store.AddSceneRule(block, SceneRuleKind.IncludeCategory, reverb);

        var roots = _store.LoadCategories();
        Assert.Equal(["Effects", "synths"], roots.Select(c => c.Name));
        // Children sort without regard to case as well, so "delay" comes before "Reverb".
        Assert.Equal(["delay", "Reverb"], roots[0].Children.Select(c => c.Name));
        Assert.Equal((reverb, "Effects / Reverb"), (roots[0].Children[1].Id, roots[0].Children[1].DisplayPath));

        _store.DeleteCategories([effects, reverb]);
        Assert.Equal(["synths"], _store.LoadCategories().Select(c => c.Name));
        // The product's only assignment was to a deleted category, so the product no longer
        // appears in the assignment map.
        Assert.False(_store.LoadCategoryAssignments().ContainsKey(productId));
        // A rule pointing at a deleted category remains, showing "(missing)" in place of the
        // category name.
        Assert.Equal(["Category: (missing)"], _store.LoadSceneRules(block).Select(rule => rule.DisplayText));
    }

    [Fact]
    public void Tags_are_reused_case_insensitively_and_rules_name_their_targets()
    {
        _store.UpsertScanResults([Installation("Pro-Q 3", "/x/q.vst3")]);
        var productId = Product("Pro-Q 3").Id;
        // The name is trimmed and lower case is kept. A later add that differs only in case
        // returns the same tag.
        var tag = _store.AddTagToProduct(productId, "  warm ");
        Assert.Equal(tag, _store.AddTagToProduct(productId, "WARM"));
        Assert.Equal([new TagInfo(tag.Id, "warm")], _store.LoadTags());

        var block = NewId();
        _store.AddSceneRule(block, SceneRuleKind.IncludeTag, tag.Id);
        _store.AddSceneRule(block, SceneRuleKind.IncludeProduct, productId);
        _store.AddSceneRule(block, SceneRuleKind.ExcludeProduct, productId);
        // The preset name is trimmed and also becomes one of the product's presets.
        _store.AddSceneProductPresetRule(block, productId, " Vocal ");
        // Targets a category that was never created, so its display text shows "(missing)".
        var missing = _store.AddSceneRule(block, SceneRuleKind.IncludeCategory, NewId());
        Assert.Equal(
            ["Tag: warm", "Product: Pro-Q 3", "Exclude: Pro-Q 3", "Product: Pro-Q 3 (preset: Vocal)", "Category: (missing)"],
            _store.LoadSceneRules(block).Select(r => r.DisplayText));
        Assert.Equal("Vocal", _store.LoadProductPresets(productId).Single().Name);

        _store.DeleteSceneRule(missing);
        _store.RemoveTagFromProduct(productId, tag.Id);
        // Removing the tag from the product does not remove the tag rule, so four of the five
        // rules remain.
        Assert.Equal(4, _store.LoadSceneRules(block).Count);
        Assert.Empty(_store.LoadProductTags(productId));
    }

    [Fact]
    public void Deck_scenes_move_within_the_deck_and_deleting_a_scene_cascades_to_its_blocks()
    {
        Guid deck = NewId(), a = NewId(), b = NewId(), outer = NewId(), inner = NewId();
        _store.AddScene(a, "A");
        _store.AddScene(b, "B");
        _store.AddDeck(deck, "Live");
        var first = _store.AddSceneToDeck(deck, a);
        var second = _store.AddSceneToDeck(deck, b);
        string[] Order() => _store.LoadDeckScenes().Select(d => d.SceneName).ToArray();

        // Moving the first entry up and the last entry down are both at the edge, so the order
        // stays A, B.
        _store.MoveDeckScene(first, deck, -1);
        _store.MoveDeckScene(second, deck, 1);
        Assert.Equal(["A", "B"], Order());
        // Moving A down swaps it with B.
        _store.MoveDeckScene(first, deck, 1);
        Assert.Equal(["B", "A"], Order());

        _store.AddSceneBlock(outer, a, null, "Outer");
        _store.AddSceneBlock(inner, a, outer, "Inner");
        _store.SaveSceneBlockMatchMode(inner, SceneBlockMatchMode.Or);
        _store.AddSceneRule(inner, SceneRuleKind.IncludeTag, NewId());
        Assert.Equal(SceneBlockMatchMode.Or, _store.LoadSceneBlocks().Single(s => s.Id == inner).MatchMode);

        // Deleting the scene removes both its blocks, the nested one included, along with the
        // nested block's rules.
        _store.DeleteSceneNode(new SceneNodeViewModel(a, SceneNodeKind.Scene, "", a));
        Assert.Equal(["B"], _store.LoadScenes().Select(s => s.Name));
        Assert.Empty(_store.LoadSceneBlocks());
        Assert.Empty(_store.LoadSceneRules(inner));
        // The deck entry for the deleted scene stays in place, showing "(missing)" as its name.
        Assert.Equal(["B", "(missing)"], Order());

        // Deleting the deck removes its scene entries as well.
        _store.DeleteDeckNode(new DeckNodeViewModel(deck, DeckNodeKind.Deck, "", deck));
        Assert.Empty(_store.LoadDecks());
        Assert.Empty(_store.LoadDeckScenes());
    }

    [Fact]
    public void Backup_import_restores_the_library_and_matches_existing_products_by_name()
    {
        Guid room = NewId(), proQ = NewId(), effects = NewId(), reverb = NewId(), tag = NewId();
        Guid scene = NewId(), block = NewId(), child = NewId(), deck = NewId(), deckScene = NewId();
        // An empty array reused for blocks and categories that have no children or rules.
        object[] none = [];
        // Same shape as MainWindowViewModel.ExportLibrary writes.
        object Item(Guid id, string name, object[] categories, object[] tags, object[] installations) => new
        {
            Id = id, Name = name, NormalizedName = PluginProduct.NormalizeName(name), Alias = "", DisplayName = name, Vendor = "V",
            Description = "from backup", UseCase = "", ProductUrl = "", ImagePath = "", HostProductId = (Guid?)null,
            HostProductName = (string?)null, IsFavorite = true, IsHidden = false, categories, tags, installations
        };
        object Rule(string kind, Guid target) => new { Id = NewId(), Kind = kind, TargetId = target };
        var now = DateTime.UtcNow;
        // The format is written as an enum name string, as the import expects it.
        var installation = new { Id = NewId(), Name = "Room", Vendor = "V", Version = "2", Format = "Clap", FilePath = "/b/room.clap", DateDiscovered = now, LastSeen = now, IsMissing = false };
        var nested = new { Id = child, Name = "Nested", MatchMode = "All", rules = none, children = none };
        var payload = new
        {
            Version = 1,
            Products = new[]
            {
                Item(room, "Room", [new { Id = reverb, Name = "Reverb", DisplayPath = "Effects / Reverb" }], [new { Id = tag, Name = "Lush" }], [installation]),
                Item(proQ, "Pro-Q 3", [], [new { Id = NewId(), Name = "lush" }], [])
            },
            Categories = new[] { new { Id = effects, Name = "Effects", DisplayPath = "Effects", children = new[] { new { Id = reverb, Name = "Reverb", DisplayPath = "Effects / Reverb", children = none } } } },
            Scenes = new[]
            {
                new
                {
                    Id = scene, Name = "Mix", Description = (string?)null,
                    children = new[] { new { Id = block, Name = "Verbs", MatchMode = "Or", rules = new[] { Rule("IncludeCategory", reverb), Rule("IncludeTag", tag), Rule("ExcludeProduct", proQ) }, children = new[] { nested } } }
                }
            },
            Decks = new[] { new { Id = deck, Name = "Live", Description = "set", children = new[] { new { Id = deckScene, SceneId = scene, Name = "Mix", Position = 0 } } } }
        };
        var file = Path.Combine(_folder, "backup.json");
        File.WriteAllText(file, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        // An existing product whose normalized name equals the backup's "Pro-Q 3" is created
        // before the import, so the import matches it by name.
        _store.UpsertScanResults([Installation("Pro Q3", "/a/q.vst3")]);
        var existing = Product("Pro Q3").Id;

        var expected = new LibraryImportPreview(2, 1, 1, 1, 2, 1, 1, 1);
        // The preview must predict exactly the counts that the real import then reports.
        Assert.Equal(expected, _store.PreviewLibraryImport(file));
        Assert.Equal(expected, _store.ImportLibraryBackup(file));

        Assert.Equal(2, _store.LoadProducts().Count);
        Assert.Equal((true, "/b/room.clap"), (Product(room).IsFavorite, Product(room).Installations.Single().FilePath));
        // The matched product keeps its own name but takes the description from the backup.
        Assert.Equal(("Pro Q3", "from backup"), (Product(existing).Name, Product(existing).Description));
        Assert.Equal("Effects / Reverb", _store.LoadCategories().Single().Children.Single().DisplayPath);
        Assert.Equal([reverb], _store.LoadCategoryAssignments()[room]);
        // The backup's "lush" tag on Pro-Q 3 matches "Lush" without regard to case, so a single
        // tag named "Lush" results.
        Assert.Equal(["Lush"], _store.LoadProductTags(existing).Select(t => t.Name));
        // Sorting on HasValue puts the root block, which has no parent, before the nested one.
        Assert.Equal([(block, (Guid?)null, SceneBlockMatchMode.Or), (child, block, SceneBlockMatchMode.All)],
            _store.LoadSceneBlocks().OrderBy(s => s.ParentBlockId.HasValue).Select(s => (s.Id, s.ParentBlockId, s.MatchMode)));
        // The exclude rule targeted the backup's Pro-Q 3 id, yet it now shows the existing
        // product's name.
        Assert.Equal(["Category: Effects / Reverb", "Tag: Lush", "Exclude: Pro Q3"], _store.LoadSceneRules(block).Select(r => r.DisplayText));
        Assert.Equal([(deckScene, "Mix")], _store.LoadDeckScenes().Select(d => (d.Id, d.SceneName)));

        // Importing the same file again adds no products and no rules.
        _store.ImportLibraryBackup(file);
        Assert.Equal((2, 3), (_store.LoadProducts().Count, _store.LoadSceneRules(block).Count));
    }
}
