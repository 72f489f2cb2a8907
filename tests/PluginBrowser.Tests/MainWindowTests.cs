/*
 * Drives the real main window headlessly. Each test scans a temporary library into a view model,
 * opens the window on it with Open, then acts through the controls a user would touch: drops on
 * tree rows, checkbox toggles, button clicks, key presses and confirmation dialogs. Afterwards it
 * checks the view model or a reopened window. The helpers run the UI dispatcher's queued jobs
 * after each step that posts work, because bindings, generated rows and dialogs only appear once
 * those jobs run. A dialog is found as the window's only owned window and answered by clicking the
 * button with the given text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PluginBrowser.ViewModels;
using PluginBrowser.Views;

namespace PluginBrowser.Tests;

/// <summary>
/// The jobs that live in the window itself, on a headless window as the program builds it.
/// </summary>
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_saved_library_and_closing_saves_pending_edits_and_layout()
    {
        // The temporary data folder is disposed when the test ends, so saved settings and data do
        // not leak into other tests.
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Beta.clap");
        var window = Open(viewModel);
        // The description is only typed into the view model and never explicitly saved, so closing
        // the window is what has to write it.
        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.PluginDescription = "Typed before closing";
        window.Close();

        // Closing must also write the layout file under the data folder.
        Assert.True(File.Exists(data.Combine("SceneDeck", "LayoutSettings.json")));
        // The new view model is given no scan results, so everything it shows must come from what
        // the first window saved.
        var reopened = Open(new MainWindowViewModel());
        var reopenedViewModel = (MainWindowViewModel)reopened.DataContext!;
        Assert.Equal("Typed before closing", reopenedViewModel.Product("Alpha").Description);
        // A library with no categories of its own still shows the two built-in tree entries.
        Assert.Equal(["All", "Inbox / Unsorted"], Named<TreeView>(reopened, "CategoryTree").Items.Cast<object>().Select(item => item.ToString()));
        Assert.Equal(2, Named<ListBox>(reopened, "ProductList").ItemCount);
        Assert.Contains(reopened.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Alpha");
    }

    [AvaloniaFact]
    public async Task Dropping_a_product_on_a_category_moves_it_and_with_ctrl_copies_it()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/");
        viewModel.AddRootCategory("A");
        viewModel.AddRootCategory("B");
        viewModel.AddRootCategory("C");
        var window = Open(viewModel);
        // Alpha starts in A so that the plain drop below has an assignment to move away from.
        viewModel.AssignPluginToCategory(viewModel.Product("Alpha"), Category(viewModel, "A"));

        // A drop with no modifier moves the product: it leaves A and lands in B.
        Drop(window, "CategoryTree", Category(viewModel, "B"), "application/x-scene-deck-plugin-product", viewModel.Product("Alpha"));
        Assert.False(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), Category(viewModel, "A")));
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), Category(viewModel, "B")));

        // With Control held, the drop copies: B keeps Alpha and C gains it.
        Drop(window, "CategoryTree", Category(viewModel, "C"), "application/x-scene-deck-plugin-product", viewModel.Product("Alpha"), KeyModifiers.Control);
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), Category(viewModel, "B")));
        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Alpha"), Category(viewModel, "C")));
    }

    [AvaloniaFact]
    public async Task Dropping_on_a_scene_adds_rules_to_its_block_and_a_scene_on_a_deck_adds_it()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Beta.clap");
        viewModel.AddRootCategory("Synths");
        viewModel.AssignPluginToCategory(viewModel.Product("Beta"), Category(viewModel, "Synths"));
        viewModel.AddScene("Live set");
        viewModel.AddSceneBlock(viewModel.Scenes.Single(), "Leads");
        viewModel.AddDeck("Tour");
        var window = Open(viewModel);

        // Both drops target the scene row itself, yet the assertions read the rules from its
        // single block, so the rules land in that block.
        Drop(window, "SceneTree", viewModel.Scenes.Single(), "application/x-scene-deck-plugin-product", viewModel.Product("Alpha"));
        Drop(window, "SceneTree", viewModel.Scenes.Single(), "application/x-scene-deck-category", Category(viewModel, "Synths"));
        viewModel.SelectedSceneNode = viewModel.Scenes.Single().Children.Single();
        // Order makes the check independent of the order in which the two rules were stored.
        Assert.Equal(["Category: Synths", "Product: Alpha"], viewModel.SelectedSceneRules.Select(rule => rule.DisplayText).Order());
        // With Or, a product needs to match only one rule. Alpha matches the product rule and Beta
        // matches the Synths category rule, so both are listed.
        viewModel.SelectedSceneBlockMatchMode = Models.SceneBlockMatchMode.Or;
        Assert.Equal(["Alpha", "Beta"], viewModel.FilteredPlugins.Select(product => product.Name).Order());

        // Dropping a scene on a deck row adds that scene as the deck's child.
        Drop(window, "DeckTree", viewModel.Decks.Single(), "application/x-scene-deck-scene", viewModel.Scenes.Single());
        Assert.Equal(["Live set"], viewModel.Decks.Single().Children.Select(scene => scene.Name));
    }

    [AvaloniaFact]
    public async Task A_format_toggle_keeps_the_selected_product_and_its_edits_while_it_is_still_listed()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Beta.clap", "Gamma.clap");
        var window = Open(viewModel);
        var productList = Named<ListBox>(window, "ProductList");
        // The selection is made through the list control, not the view model, so the
        // list-to-view-model binding is exercised as well.
        productList.SelectedItem = viewModel.Product("Gamma");
        viewModel.PluginDescription = "typed, not saved yet";

        // Unchecking the VST3 format filter drops Alpha, whose only installation is VST3. Gamma is
        // CLAP and stays listed.
        window.GetVisualDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, "VST3")).IsChecked = false;
        // The filter change is applied through queued jobs, so they must run before the list is
        // checked.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(["Beta", "Gamma"], viewModel.FilteredPlugins.Select(product => product.Name));
        // Gamma is still listed, so both the view model and the list control must keep it
        // selected. The unsaved description must survive the list being rebuilt.
        Assert.Same(viewModel.Product("Gamma"), viewModel.SelectedPlugin);
        Assert.Same(viewModel.Product("Gamma"), productList.SelectedItem);
        Assert.Equal(("Gamma", "typed, not saved yet"), (viewModel.PluginName, viewModel.PluginDescription));
    }

    [AvaloniaFact]
    public async Task The_suggestion_Apply_button_assigns_its_category()
    {
        using var data = new TempDataFolder();
        // The product name contains "Reverb", and a Reverb category exists below, so selecting the
        // product yields a suggestion for it.
        var viewModel = await TestLibrary.ScanAsync(data, "Big Reverb.vst3/");
        viewModel.AddRootCategory("Effects");
        viewModel.AddChildCategory(Category(viewModel, "Effects"), "Reverb");
        var window = Open(viewModel);
        viewModel.SelectedPlugin = viewModel.Product("Big Reverb");
        // Suggestions are filled in by queued work after the selection changes.
        Dispatcher.UIThread.RunJobs();

        // The Apply button's content is a TextBlock, not a string, so it is matched by the text
        // inside it.
        Click(Buttons(Named<ItemsControl>(window, "SuggestionList")).Single(button => button.Content is TextBlock { Text: "Apply" }));

        Assert.True(viewModel.ProductIsAssignedToCategory(viewModel.Product("Big Reverb"), Category(viewModel, "Reverb")));
        // An applied suggestion is removed from the list.
        Assert.Empty(viewModel.SuggestedCategories);
    }

    [AvaloniaFact]
    public async Task The_Split_button_asks_first_then_makes_its_row_s_installation_its_own_product()
    {
        using var data = new TempDataFolder();
        // The two files share a name, so the scan groups them into one product with two
        // installations.
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/", "Alpha.clap");
        var window = Open(viewModel);
        var alphaId = viewModel.Product("Alpha").Id;
        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        // The installation rows are generated only after the queued jobs run.
        Dispatcher.UIThread.RunJobs();
        var clapRow = Named<ListBox>(window, "InstallationList").GetVisualDescendants().OfType<ListBoxItem>()
            .Single(row => row.DataContext is Models.PluginInstallation { Format: Models.PluginFormat.Clap });
        var splitButton = Buttons(clapRow).Single(button => Equals(button.Content, "Split"));

        // A pointer press goes through the button's real input path, which opens a confirmation
        // dialog first.
        Press(window, splitButton);
        // Cancelling must leave the single product untouched.
        Answer(window, "Cancel");
        Assert.Single(viewModel.Plugins);

        // As from the keyboard: the button is pressed with no pointer press selecting its row.
        viewModel.SelectedInstallation = viewModel.SelectedPluginInstallations.Single(installation => installation.Format == Models.PluginFormat.Vst3);
        // The selected installation is VST3 while the clicked button belongs to the CLAP row. The
        // assertions below show that the row's own installation is split, not the selected one.
        Click(splitButton);
        // The confirmation dialog is opened through queued work, so the jobs run before it is
        // answered.
        Dispatcher.UIThread.RunJobs();
        Answer(window, "Split");
        // Descending ordinal order puts "VST3" before "CLAP". Two products now exist, each with
        // one format.
        Assert.Equal(["VST3", "CLAP"], viewModel.Plugins.Select(product => product.FormatSummary).Order().Reverse());
        // The new product, the one whose Id is not Alpha's, carries the CLAP installation, and the
        // original keeps VST3.
        Assert.Equal("CLAP", viewModel.Plugins.Single(product => product.Id != alphaId).FormatSummary);
    }

    [AvaloniaFact]
    public async Task Delete_key_and_menu_item_ask_then_remove_and_ctrl_z_and_ctrl_y_undo_and_redo()
    {
        using var data = new TempDataFolder();
        var viewModel = await TestLibrary.ScanAsync(data, "Alpha.vst3/");
        var window = Open(viewModel);
        // The menu item is looked up in the logical tree because menu items inside a closed menu
        // are not in the visual tree.
        var deleteMenuItem = window.GetLogicalDescendants().OfType<MenuItem>().Single(item => Equals(item.Header, "Delete Selected Item..."));
        viewModel.SelectedPlugin = viewModel.Product("Alpha");
        viewModel.NewTagName = "bright";
        // Adding the tag leaves it as the target of the Delete key, as the dialog text checked
        // below shows.
        viewModel.AddTagToSelectedPluginCommand.Execute(null);
        // Focus is needed so the simulated key presses are routed to the window's key handling.
        window.Focus();

        // Delete asks before removing. The prompt names the item, here the tag, in quotes.
        window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        Assert.Contains("tag \"bright\"", Dialog(window).GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).First(text => text!.StartsWith("Delete tag")));
        Answer(window, "Delete");
        Assert.Empty(viewModel.SelectedPluginTags);
        // With the tag gone nothing deletable is selected, so the menu item is disabled.
        Assert.False(deleteMenuItem.IsEnabled);

        // Control+Z restores the tag and Control+Y removes it again.
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(["bright"], viewModel.SelectedPluginTags.Select(tag => tag.Name));
        window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Empty(viewModel.SelectedPluginTags);

        // The tag is restored once more, then selected explicitly so that the menu item becomes
        // enabled.
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        viewModel.SelectedTag = viewModel.SelectedPluginTags.Single();
        Assert.True(deleteMenuItem.IsEnabled);
        // Raising Click directly on the menu item takes the same ask-then-delete path as the key.
        deleteMenuItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Answer(window, "Delete");
        Assert.Empty(viewModel.SelectedPluginTags);
    }

    /// <summary>
    /// The DataContext is set before Show so the first layout already binds to the view model.
    /// Running the queued jobs afterwards lets bindings, templates and tree rows materialize before
    /// the test touches them.
    /// </summary>
    private static MainWindow Open(MainWindowViewModel viewModel)
    {
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// A name that does not exist yields null here, and the caller fails on first use.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Single throws if no category or more than one category has that name, so test names must be
    /// unique across the tree.
    /// </summary>
    private static CategoryNodeViewModel Category(MainWindowViewModel viewModel, string name) =>
        viewModel.CategoryOptions.Single(category => category.Name == name);

    /// <summary>
    /// Searches the visual tree, so only buttons whose templates have been applied are found.
    /// </summary>
    private static IEnumerable<Button> Buttons(Visual parent) => parent.GetVisualDescendants().OfType<Button>();

    /// <summary>
    /// Presses and releases the left mouse button over the middle of the control.
    /// </summary>
    private static void Press(Window window, Control control)
    {
        // The centre of the control is converted into window coordinates for the mouse events.
        // TranslatePoint gives null when the control is not in the window's visual tree, and Value
        // then throws.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    /// <summary>
    /// Raises Click directly, with no pointer press, so the button's row is not selected first, as
    /// with a keyboard press.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Raises a drop on the tree row that shows the given item, as the pointer would.
    /// </summary>
    private static void Drop(Window window, string treeName, object item, string format, object payload, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Queued jobs run first so the tree's item containers exist for the lookup below.
        Dispatcher.UIThread.RunJobs();
        // Rows are matched by reference to their DataContext, so the item must be the same object
        // the tree is bound to.
        var row = Named<TreeView>(window, treeName).GetVisualDescendants().OfType<TreeViewItem>().First(candidate => ReferenceEquals(candidate.DataContext, item));
        var data = new DataObject();
        data.Set(format, payload);
        // The drop is raised on the row itself at a point inside it, carrying the given key
        // modifiers so that Control can select copy instead of move.
        row.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, row, new Point(4, 4), modifiers));
    }

    private static Window Dialog(Window owner)
    {
        // A dialog is shown through queued work, so the jobs run before owned windows are read.
        // Assert.Single then requires exactly one open dialog.
        Dispatcher.UIThread.RunJobs();
        return Assert.Single(owner.OwnedWindows);
    }

    private static void Answer(Window owner, string buttonText)
    {
        Click(Buttons(Dialog(owner)).Single(button => Equals(button.Content, buttonText)));
        // Running the jobs lets the code awaiting the dialog's answer continue before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }
}
