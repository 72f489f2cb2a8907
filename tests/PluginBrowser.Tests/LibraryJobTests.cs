/*
 * xUnit tests that drive MainWindowViewModel the way the window does, each against its own
 * TempDataFolder that is disposed when the test ends. Most start from TestLibrary.ScanAsync, which
 * builds a library from the given plugin paths. Several check persistence by constructing a second
 * MainWindowViewModel and reading the saved data back. The helpers at the bottom list filtered
 * names, read a product's category text and take the single suggestion. ImageServer is a loopback
 * HTTP server used by the image download checks.
 */
using System.Net;
using System.Net.Sockets;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Tests;

/// <summary>
/// The library's jobs (scanning, browsing, details, categories, suggestions, tags, hosted content,
/// merging and splitting, images), through MainWindowViewModel as the window drives it.
/// </summary>
public sealed class LibraryJobTests
{
    [Fact]
    public async Task Scan_saves_found_plugins_as_products_that_a_restart_reads_back()
    {
        using var data = new TempDataFolder();
        // The x86_64-linux folder inside Alpha's bundle is expected back after a restart as that
        // installation's Architecture.
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/Contents/x86_64-linux/", "Beta.clap", "Gamma.lv2/");

        Assert.Equal("VST3", viewModel.Product("Alpha").FormatSummary);
        Assert.Equal("CLAP", viewModel.Product("Beta").FormatSummary);
        Assert.Equal("LV2", viewModel.Product("Gamma").FormatSummary);

        // Only the three scanned names are compared, so any other products the restarted library
        // lists do not matter.
        var restarted = new MainWindowViewModel();
        Assert.Equal(["Alpha", "Beta", "Gamma"], restarted.Plugins.Select(product => product.Name).Where(name => name is "Alpha" or "Beta" or "Gamma").Order());
        Assert.Equal("x86_64-linux", restarted.Product("Alpha").Installations.Single().Architecture);
    }

    [Fact]
    public async Task Scan_settings_rebase_the_profile_defaults_under_the_root_folder_and_persist()
    {
        using var data = new TempDataFolder();
        var root = data.Combine("mac");
        // One plugin sits under the macOS profile's default VST3 location below root, and one sits
        // in a custom folder.
        TestLibrary.MakePlugins(root, "Library/Audio/Plug-Ins/VST3/Mac.vst3/", "Extra/Other.clap");
        var viewModel = new MainWindowViewModel { SelectedScanProfile = ScanProfile.MacOS };

        // Custom locations come as newline-separated text, and "Extra" given twice is expected to
        // persist once.
        viewModel.SaveScanSettingsForSelectedProfile(root, "Extra\nExtra");
        await viewModel.ScanKnownLocationsCommand.ExecuteAsync(null);

        // The profile's default location resolves beneath root rather than the real system folder.
        Assert.Contains(Path.Combine(root, "Library", "Audio", "Plug-Ins", "VST3"), viewModel.GetResolvedScanLocations());
        Assert.Equal(["Mac", "Other"], viewModel.Plugins.Select(product => product.Name).Order());
        var restarted = new MainWindowViewModel { SelectedScanProfile = ScanProfile.MacOS };
        Assert.Equal("Extra", restarted.GetCustomScanLocationsText());
        Assert.Equal(root, restarted.ScanRootFolder);
    }

    [Fact]
    public async Task Browsing_filters_by_category_tree_search_format_hidden_and_favorites()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Beta.clap", "Big Reverb.vst3/");
        viewModel.AddRootCategory("Effects");
        var effects = viewModel.CategoryOptions.Single(category => category.Name == "Effects");
        viewModel.AddChildCategory(effects, "Reverb");
        var reverb = viewModel.CategoryOptions.Single(category => category.Name == "Reverb");
        viewModel.AssignPluginToCategory(viewModel.Product("Big Reverb"), reverb);

        // Selecting the parent also lists products assigned to its children, as the breakdown text
        // confirms.
        viewModel.SelectedCategory = viewModel.CategoryOptions.Single(category => category.Name == "Effects");
        Assert.Equal(["Big Reverb"], viewModel.FilteredPlugins.Select(product => product.Name));
        Assert.Equal("0 direct product(s), 1 from child categories.", viewModel.CategoryProductBreakdownText);

        viewModel.SelectedCategory = viewModel.Categories.Single(category => category.IsInbox);
        // Alpha and Beta have no category, so the inbox lists them.
        Assert.Equal(["Alpha", "Beta"], Listed(viewModel));

        viewModel.SelectedCategory = viewModel.Categories.Single(category => category.IsAllProducts);
        // Matching ignores case and word order: "reverb BIG" finds Big Reverb.
        viewModel.ProductSearchText = "reverb BIG";
        Assert.Equal(["Big Reverb"], Listed(viewModel));
        viewModel.ClearProductSearchCommand.Execute(null);
        viewModel.ShowVst3 = false;
        // With VST3 hidden only the CLAP product Beta is left.
        Assert.Equal(["Beta"], Listed(viewModel));
        viewModel.ShowVst3 = true;

        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.PluginIsHidden = true;
        viewModel.SaveSelectedPluginMetadataCommand.Execute(null);
        viewModel.ToggleProductFavorite(viewModel.Product("Beta"));
        viewModel.SelectedProductVisibilityFilter = ProductVisibilityFilter.HiddenOnly;
        Assert.Equal(["Alpha"], Listed(viewModel));
        // The Visible filter drops the hidden Alpha, and favorites-only then narrows the list to
        // Beta.
        viewModel.SelectedProductVisibilityFilter = ProductVisibilityFilter.Visible;
        Assert.Equal(["Beta", "Big Reverb"], Listed(viewModel));
        viewModel.ShowFavoritesOnly = true;
        Assert.Equal(["Beta"], Listed(viewModel));
    }

    [Fact]
    public async Task Edited_details_are_saved_when_the_selection_moves_and_survive_a_restart()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Beta.clap");
        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.PluginVendor = "  Acme  ";
        viewModel.PluginUseCase = "Clean boosts";
        // Padding is trimmed, and the blank name is not saved, since after the restart Alpha is
        // still found by its old name.
        viewModel.PluginName = " ";

        // Moving the selection saves the previous product's edits without any save command.
        viewModel.SelectedPlugin = viewModel.Product("Beta");
        viewModel.PluginDescription = "Warm pads";
        viewModel.ToggleProductFavorite(viewModel.Product("Beta"));
        viewModel.SelectedPlugin = viewModel.Product("Alpha");

        var restarted = new MainWindowViewModel();
        var alpha = restarted.Product("Alpha");
        Assert.Equal(("Acme", "Clean boosts"), (alpha.Vendor, alpha.UseCase));
        Assert.Equal((true, "Warm pads"), (restarted.Product("Beta").IsFavorite, restarted.Product("Beta").Description));
    }

    [Fact]
    public async Task Categories_assign_move_and_come_back_with_their_assignments_after_undo()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/");
        var alpha = viewModel.Product("Alpha");
        viewModel.AddRootCategory("Effects");
        viewModel.AddRootCategory("Tools");
        var effects = viewModel.CategoryOptions.Single(category => category.Name == "Effects");
        viewModel.AddChildCategory(effects, "Delay");
        var tools = viewModel.CategoryOptions.Single(category => category.Name == "Tools");

        viewModel.SelectedPlugin = alpha;
        viewModel.AssignmentCategory = viewModel.CategoryOptions.Single(category => category.Name == "Delay");
        viewModel.AssignSelectedPluginToCategoryCommand.Execute(null);
        Assert.Equal("Effects / Delay", viewModel.SelectedPluginCategoryText);

        viewModel.AddScene("Set");
        viewModel.AddSceneBlock(viewModel.Scenes.Single(), "Echoes");
        viewModel.AddCategoryRuleToSceneBlock(viewModel.CategoryOptions.Single(category => category.Name == "Effects"), viewModel.Scenes.Single().Children.Single());
        // Removing Effects also takes its child Delay with it, which leaves Alpha as "Unsorted".
        viewModel.RemoveCategory(viewModel.CategoryOptions.Single(category => category.Name == "Effects"));
        Assert.Equal("Unsorted", SelectedCategoryTextOf(viewModel, alpha));
        viewModel.UndoLastActionCommand.Execute(null);
        Assert.Equal("Effects / Delay", SelectedCategoryTextOf(viewModel, alpha));
        viewModel.SelectedSceneNode = viewModel.Scenes.Single().Children.Single();
        // After undo, selecting the block lists Alpha again through Delay, so the block's rule on
        // Effects came back as well.
        Assert.Equal(["Alpha"], viewModel.FilteredPlugins.Select(product => product.Name));
        viewModel.SelectedCategory = viewModel.Categories.First(category => category.IsAllProducts);

        var delay = viewModel.CategoryOptions.Single(category => category.Name == "Delay");
        // Here the move source is Delay, the only category Alpha is in.
        viewModel.MovePluginToCategory(viewModel.Product("Alpha"), viewModel.GetPluginMoveSourceCategory(viewModel.Product("Alpha")), tools);
        Assert.False(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), delay));
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), tools));

        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.RemovalCategory = tools;
        viewModel.RemoveSelectedPluginFromCategoryCommand.Execute(null);
        // Removing its last category returns Alpha to "Unsorted".
        Assert.Equal("Unsorted", SelectedCategoryTextOf(viewModel, viewModel.Product("Alpha")));
    }

    [Fact]
    public async Task Move_source_is_the_selected_category_else_the_only_one_else_none_and_undo_keeps_a_target_it_had()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/");
        viewModel.AddRootCategory("A");
        viewModel.AddRootCategory("B");
        var a = viewModel.CategoryOptions.Single(category => category.Name == "A");
        var b = viewModel.CategoryOptions.Single(category => category.Name == "B");

        viewModel.AssignPluginToCategory(viewModel.Product("Alpha"), a);
        Assert.Same(a, viewModel.GetPluginMoveSourceCategory(viewModel.Product("Alpha")));
        viewModel.AssignPluginToCategory(viewModel.Product("Alpha"), b);
        viewModel.SelectedCategory = viewModel.Categories.First(category => category.IsAllProducts);
        // With two assignments and All Products selected there is no single source, so the result
        // is null.
        Assert.Null(viewModel.GetPluginMoveSourceCategory(viewModel.Product("Alpha")));
        viewModel.SelectedCategory = b;
        Assert.Same(b, viewModel.GetPluginMoveSourceCategory(viewModel.Product("Alpha")));

        // Alpha is already in a, so undoing the move from b to a restores b and keeps a.
        viewModel.MovePluginToCategory(viewModel.Product("Alpha"), b, a);
        viewModel.UndoLastActionCommand.Execute(null);
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), a));
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), b));
    }

    [Fact]
    public async Task Suggestions_match_whole_keywords_rate_their_evidence_and_apply_in_batch()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Big Reverb.vst3/", "Sequencer One.clap", "Hall/Thing.vst3/", "Preverb.clap");
        viewModel.AddRootCategory("Effects");
        viewModel.AddChildCategory(viewModel.CategoryOptions.Single(category => category.Name == "Effects"), "Reverb");
        viewModel.AddChildCategory(viewModel.CategoryOptions.Single(category => category.Name == "Effects"), "EQ");
        viewModel.AddRootCategory("MIDI");
        viewModel.AddChildCategory(viewModel.CategoryOptions.Single(category => category.Name == "MIDI"), "Composition");
        viewModel.AddChildCategory(viewModel.CategoryOptions.Single(category => category.Name == "Composition"), "Sequencers");

        viewModel.SelectedPlugin = viewModel.Product("Big Reverb");
        Assert.Equal(("Effects / Reverb", "Medium"), Suggestion(viewModel));
        viewModel.SelectedPlugin = viewModel.Product("Sequencer One");
        Assert.Equal(("MIDI / Composition / Sequencers", "Strong"), Suggestion(viewModel));
        viewModel.SelectedPlugin = viewModel.Product("Thing");
        // Thing gets a Weak suggestion for Reverb even though its product name holds no keyword.
        Assert.Equal(("Effects / Reverb", "Weak"), Suggestion(viewModel));
        viewModel.SelectedPlugin = viewModel.Product("Preverb");
        // Preverb gets nothing, so "reverb" inside a longer word does not match.
        Assert.Empty(viewModel.SuggestedCategories);

        viewModel.GenerateBatchCategorySuggestions();
        Assert.True(viewModel.ShowBatchSuggestionsInspector);
        // Three of the four products get a batch suggestion, because Preverb has none.
        Assert.Equal(3, viewModel.BatchCategorySuggestions.Count);
        viewModel.SelectAllBatchCategorySuggestions(false);
        viewModel.BatchCategorySuggestions.Single(suggestion => suggestion.ProductName == "Sequencer One").IsSelected = true;
        viewModel.ApplySelectedBatchCategorySuggestions();
        // The applied suggestion leaves the list, so 3 becomes 2, and the unticked ones are not
        // applied.
        Assert.Equal(2, viewModel.BatchCategorySuggestions.Count);
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Sequencer One"), viewModel.CategoryOptions.Single(category => category.Name == "Sequencers")));
        Assert.False(viewModel.ProductIsAssignedToCategory(viewModel.Product("Big Reverb"), viewModel.CategoryOptions.Single(category => category.Name == "Reverb")));
    }

    [Fact]
    public async Task Tags_are_added_by_name_or_as_existing_tags_and_removal_is_undoable()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Beta.clap");
        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.NewTagName = "warm";
        viewModel.AddTagToSelectedPluginCommand.Execute(null);

        viewModel.SelectedPlugin = viewModel.Product("Beta");
        // The existing tag object is reused for Beta, so only one tag exists in the library.
        viewModel.AddTagToSelectedPlugin(viewModel.Tags.Single());
        Assert.Equal(["warm"], viewModel.SelectedPluginTags.Select(tag => tag.Name));

        viewModel.RemoveSelectedTagCommand.Execute(null);
        Assert.Empty(viewModel.SelectedPluginTags);
        // Undo puts the tag back on Beta without creating a second tag, as Single(Tags) confirms.
        viewModel.UndoLastActionCommand.Execute(null);
        Assert.Equal(["warm"], viewModel.SelectedPluginTags.Select(tag => tag.Name));
        Assert.Single(viewModel.Tags);
    }

    [Fact]
    public async Task Hosted_content_is_added_under_its_host_opened_both_ways_and_removed()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/");
        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.NewHostedProductName = "Strings Library";
        viewModel.NewHostedProductVendor = "Acme";
        viewModel.AddHostedProductCommand.Execute(null);
        // Adding hosted content selects it in the host's hosted list.
        Assert.Equal("Strings Library", viewModel.SelectedHostedProduct?.Name);

        viewModel.ShowSelectedHostedProductCommand.Execute(null);
        Assert.True(viewModel.IsSelectedPluginHostedContent);
        Assert.Equal("Hosted by Alpha", viewModel.SelectedPluginHostText);
        viewModel.ShowSelectedPluginHostCommand.Execute(null);
        // ShowSelectedHostedProduct makes the hosted item the selected plugin, and
        // ShowSelectedPluginHost goes back to Alpha.
        Assert.Equal("Alpha", viewModel.SelectedPlugin?.Name);

        viewModel.RemoveSelectedHostedProduct();
        Assert.Empty(viewModel.HostedProducts);
        // A fresh view model finds no hosted content, so the removal was saved.
        Assert.DoesNotContain(new MainWindowViewModel().Plugins, product => product.IsHostedContent);
    }

    [Fact]
    public async Task Merging_moves_installations_categories_and_tags_to_the_target()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Alpha Legacy.clap");
        viewModel.AddRootCategory("Synths");
        viewModel.AssignPluginToCategory(viewModel.Product("Alpha Legacy"), viewModel.CategoryOptions.Single());
        viewModel.SelectedPlugin = viewModel.Product("Alpha Legacy");
        viewModel.NewTagName = "old";
        viewModel.AddTagToSelectedPluginCommand.Execute(null);

        viewModel.MergeSelectedProductInto(viewModel.Product("Alpha"));

        Assert.DoesNotContain(viewModel.Plugins, product => product.Name == "Alpha Legacy");
        // The target gains the merged product's CLAP installation, and the selection now shows its
        // category and tag.
        Assert.Equal("VST3, CLAP", viewModel.Product("Alpha").FormatSummary);
        Assert.Equal("Synths", viewModel.SelectedPluginCategoryText);
        Assert.Equal(["old"], viewModel.SelectedPluginTags.Select(tag => tag.Name));
    }

    [Fact]
    public async Task Chosen_images_are_copied_under_managed_names_and_downloads_check_type_and_size()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/");
        viewModel.SelectedPlugin = viewModel.Product("Alpha");

        // "JPEG" given without a dot still yields a .jpg name inside ProductImagesDirectory.
        var managedPath = viewModel.CreateManagedImagePathForSelectedPlugin("JPEG")!;
        Assert.StartsWith(viewModel.ProductImagesDirectory, managedPath);
        Assert.EndsWith(".jpg", managedPath);
        File.WriteAllBytes(managedPath, [1, 2, 3]);
        viewModel.AssignManagedImageToSelectedPlugin(managedPath);
        Assert.Equal(managedPath, new MainWindowViewModel().Product("Alpha").ImagePath);

        using var server = new ImageServer();
        // A non-HTTP URL is rejected with a status message.
        await viewModel.DownloadImageUrlForSelectedPluginAsync("ftp://127.0.0.1/x.png");
        Assert.Equal("Paste a valid image URL first.", viewModel.StatusText);
        await viewModel.DownloadImageUrlForSelectedPluginAsync(server.Url("text/html", 10));
        Assert.Equal("The URL did not return an image.", viewModel.StatusText);
        // 10 * 1024 * 1024 + 1 = 10485761 bytes is refused, so the limit is counted in 1024-byte
        // units.
        await viewModel.DownloadImageUrlForSelectedPluginAsync(server.Url("image/png", 10 * 1024 * 1024 + 1));
        Assert.Equal("Image is larger than the 10 MB limit.", viewModel.StatusText);
        await viewModel.DownloadImageUrlForSelectedPluginAsync(server.Url("image/png", 64));
        Assert.EndsWith(".png", viewModel.PluginImagePath);
        Assert.Equal(64, new FileInfo(viewModel.PluginImagePath).Length);
        // Two files remain, the JPEG and this PNG, so the rejected downloads left no files behind.
        Assert.Equal(2, Directory.GetFiles(viewModel.ProductImagesDirectory).Length);
    }

    private static List<string> Listed(MainWindowViewModel viewModel) =>
        viewModel.FilteredPlugins.Select(product => product.Name).Order().ToList();

    private static string SelectedCategoryTextOf(MainWindowViewModel viewModel, PluginProduct product)
    {
        // The product is looked up by id in the current Plugins list before it is selected.
        viewModel.SelectedPlugin = viewModel.Plugins.Single(candidate => candidate.Id == product.Id);
        return viewModel.SelectedPluginCategoryText;
    }

    private static (string, string) Suggestion(MainWindowViewModel viewModel)
    {
        // Assert.Single fails the test unless exactly one suggestion exists.
        var suggestion = Assert.Single(viewModel.SuggestedCategories);
        return (suggestion.DisplayText, suggestion.Confidence);
    }

    /// <summary>
    /// Answers http://127.0.0.1:port/{type}/{size} with that many bytes of that content type.
    /// </summary>
    private sealed class ImageServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port;

        public ImageServer()
        {
            // Port 0 lets the system pick a free port, and the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Requests are served on a background task for the whole life of the server.
            _ = Task.Run(ServeAsync);
        }

        public string Url(string contentType, int size) => $"http://127.0.0.1:{_port}/{contentType}/{size}";

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // The path "/image/png/64" splits into image, png and 64, giving the content type
                // image/png and a body of 64 zero bytes.
                var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
                context.Response.ContentType = $"{parts[0]}/{parts[1]}";
                // Chunked encoding means no Content-Length header announces the size.
                context.Response.SendChunked = true;
                try
                {
                    await context.Response.OutputStream.WriteAsync(new byte[int.Parse(parts[2])]);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // A write that fails, such as when the client stops reading, aborts the
                    // response instead of closing it.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// Closing the listener ends ServeAsync through the catch around GetContextAsync.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
