/*
 * Handlers for the main window's menus and buttons. Each reads the selection or a control's
 * DataContext, may ask the user through a file picker, text prompt or confirmation, and then calls
 * one MainWindowViewModel method. Every handler first resolves ViewModel from DataContext and does
 * nothing when that is not a MainWindowViewModel. InitializeTemplatesAndDropTargets builds the
 * list and tree item templates in code and registers the drag-and-drop handlers of the three
 * trees. Each file export runs through ExportToPickedFileAsync, which shows I/O and access errors
 * in a message dialog.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.VisualTree;
using Avalonia.Platform.Storage;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

/// <summary>
/// Menu items and buttons that start the view model's jobs, with their file pickers and dialogs.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Hands this window to the SuggestionRowTemplates builders, which wire its handlers.
    /// </summary>
    private sealed class TemplateServices(MainWindow window) : IServiceProvider
    {
        /// <summary>
        /// Only a request for MainWindow gets an answer, and any other service type yields null, so
        /// the template builders can reach nothing else through this provider.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(MainWindow) ? window : null;
    }

    private void InitializeTemplatesAndDropTargets()
    {
        // One provider, which holds nothing but a reference to this window, is shared by every
        // suggestion row built below.
        var services = new TemplateServices(this);
        // Tree templates take a children selector, and both trees expand nodes through their
        // Children collections.
        CategoryTree.ItemTemplate = new FuncTreeDataTemplate<CategoryNodeViewModel>((_, _) => CreateCategoryNodeTemplate(), node => node.Children);
        SceneTree.ItemTemplate = new FuncTreeDataTemplate<SceneNodeViewModel>((_, _) => CreateSceneNodeTemplate(), node => node.Children);
        ProductList.ItemTemplate = new FuncDataTemplate<PluginProduct>((_, _) => BuildPluginRow());
        InstallationList.ItemTemplate = new FuncDataTemplate<PluginInstallation>((_, _) => BuildInstallationRowTemplate());
        // A press anywhere in a row, its Split button included, selects that row.
        InstallationList.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Walks up from the pressed visual to its ListBoxItem, or takes the item itself, and
            // uses that item's DataContext. Because the handler is registered for the tunnel
            // phase, it sees the press before the Split button handles it. A press outside any row
            // leaves the selection alone.
            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext is PluginInstallation installation)
            {
                InstallationList.SelectedItem = installation;
            }
        }, RoutingStrategies.Tunnel);
        SuggestionList.ItemTemplate = new FuncDataTemplate<CategorySuggestionViewModel>((_, _) => SuggestionRowTemplates.BuildCategorySuggestionRow(services));
        BatchSuggestionList.ItemTemplate = new FuncDataTemplate<BatchCategorySuggestionViewModel>((_, _) =>
        {
            // Each batch row's checkbox binds IsSelected, the flag that the Select All and Select
            // None buttons set and that Apply acts on.
            var selectCheckBox = new CheckBox { [!CheckBox.IsCheckedProperty] = new Binding("IsSelected") };
            selectCheckBox.Content = new TextBlock { [!TextBlock.TextProperty] = new Binding("ProductName") };
            return new StackPanel
            {
                Margin = new Avalonia.Thickness(0, 0, 0, 6),
                Children =
                {
                    selectCheckBox,
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("CategoryPath") { StringFormat = "-> {0}" }, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    SuggestionRowTemplates.BuildReasonLine(services)
                }
            };
        });
        // The template accepts any content type, so whatever is placed in the presenter is
        // rendered by CreateAppVersionTemplate.
        AppVersionPresenter.ContentTemplate = new FuncDataTemplate<object>((_, _) => CreateAppVersionTemplate());

        // All three trees accept drops and share one set of handlers, and ApplyTreeDrop tells the
        // trees apart by sender.
        foreach (var tree in new[] { CategoryTree, SceneTree, DeckTree })
        {
            Avalonia.Input.DragDrop.SetAllowDrop(tree, true);
            tree.AddHandler(Avalonia.Input.DragDrop.DragOverEvent, Tree_DragOver);
            tree.AddHandler(Avalonia.Input.DragDrop.DropEvent, Tree_Drop);
            tree.AddHandler(Avalonia.Input.DragDrop.DragLeaveEvent, Tree_DragLeave);
        }
    }

    /// <summary>
    /// Null whenever DataContext is unset or of another type; the handlers below treat that as
    /// nothing to do.
    /// </summary>
    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private void ApplyCategorySuggestionButton_Click(object? sender, RoutedEventArgs e)
    {
        // The suggestion comes from the clicked button's DataContext, which inside a suggestion
        // row is that row's CategorySuggestionViewModel.
        if (ViewModel is { } viewModel && (sender as Control)?.DataContext is CategorySuggestionViewModel suggestion)
        {
            viewModel.ApplyCategorySuggestion(suggestion);
        }
    }

    private async Task<string?> PickSaveFilePathAsync(string title, string suggestedName, string extension, string typeName)
    {
        // The overwrite prompt is on, so a returned path may name an existing file the user agreed
        // to replace. The only file type offered is built from the extension: "json" gives the
        // pattern "*.json".
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType(typeName) { Patterns = [$"*.{extension}"] }]
        });
        // Null when the picker is cancelled or when the chosen item has no local file system path,
        // and callers stop on null.
        return file?.TryGetLocalPath();
    }

    private async Task<string?> PickOpenFilePathAsync(string title, FilePickerFileType fileType)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [fileType]
        });
        // Cancelling gives an empty list, so FirstOrDefault yields null and the caller stops.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Asks for a target file and runs the export; a failed write is shown instead of ending the program.
    /// </summary>
    private async Task ExportToPickedFileAsync(string title, string suggestedName, string extension, string typeName, Action<MainWindowViewModel, string> export)
    {
        // The || short-circuits, so without a view model the picker is never shown. A missing path
        // also ends the handler quietly.
        if (ViewModel is not { } viewModel || await PickSaveFilePathAsync(title, suggestedName, extension, typeName) is not { } path)
        {
            return;
        }

        try
        {
            // The export runs synchronously on the UI thread. Only IOException and
            // UnauthorizedAccessException are caught here, and other exception types are not.
            export(viewModel, path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync("Export failed", exception.Message);
        }
    }

    /// <summary>
    /// Each export handler supplies only the title, suggested file name, extension, type name and
    /// view model call, and the shared helper does the rest.
    /// </summary>
    private async void ExportCurrentResultsMenuItem_Click(object? sender, RoutedEventArgs e) =>
        await ExportToPickedFileAsync("Export Current Results", "current-results.json", "json", "JSON", (viewModel, path) => viewModel.ExportCurrentResults(path));

    private async void ExportLibraryMenuItem_Click(object? sender, RoutedEventArgs e) =>
        await ExportToPickedFileAsync("Export Library Backup", "library-backup.json", "json", "JSON", (viewModel, path) => viewModel.ExportLibrary(path));

    private async void ExportMarkdownMenuItem_Click(object? sender, RoutedEventArgs e) =>
        await ExportToPickedFileAsync("Export Markdown Report", "report.md", "md", "Markdown", (viewModel, path) => viewModel.ExportReportMarkdown(path));

    private async void ExportPdfMenuItem_Click(object? sender, RoutedEventArgs e) =>
        await ExportToPickedFileAsync("Export PDF Report", "report.pdf", "pdf", "PDF", (viewModel, path) => viewModel.ExportReportPdf(path));

    /// <summary>
    /// The archive is created new, so a file the picker agreed to replace is removed first.
    /// </summary>
    private async void ExportDawProjectMenuItem_Click(object? sender, RoutedEventArgs e) =>
        await ExportToPickedFileAsync("Export DAWproject", "scene.dawproject", "dawproject", "DAWproject", (viewModel, path) =>
        {
            // File.Delete does nothing when the file does not exist, so a new path works too. A
            // failed delete lands in the helper's catch like a failed export.
            File.Delete(path);
            viewModel.ExportSelectedSceneAsDawProject(path);
        });

    private async void ImportLibraryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // As with the exports, nothing happens without a view model or a chosen file.
        if (ViewModel is not { } viewModel ||
            await PickOpenFilePathAsync("Import Library Backup", new FilePickerFileType("JSON") { Patterns = ["*.json"] }) is not { } path)
        {
            return;
        }

        try
        {
            // The path is used twice. PreviewLibraryImport builds what the confirmation shows, and
            // ImportLibraryBackup runs only if the user confirms, so declining leaves the library
            // as it was. JsonException covers a file that cannot be parsed as JSON.
            if (await ConfirmImportLibraryBackupAsync(viewModel.PreviewLibraryImport(path)))
            {
                viewModel.ImportLibraryBackup(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            await ShowMessageAsync("Import failed", exception.Message);
        }
    }

    private async void ResetDatabaseMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The reset runs only when the confirmation returns true.
        if (ViewModel is { } viewModel && await ConfirmResetDatabaseAsync())
        {
            viewModel.ResetDatabase();
        }
    }

    private async void DeleteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The property pattern checks CanDeleteSelectedItem before any dialog appears, so nothing
        // is asked when there is nothing deletable. The description and the undo warning shown in
        // the dialog both come from the view model.
        if (ViewModel is { CanDeleteSelectedItem: true } viewModel &&
            await ConfirmDeleteAsync(viewModel.SelectedDeleteItemDescription, viewModel.SelectedDeleteUndoWarningText))
        {
            viewModel.DeleteSelectedItem();
        }
    }

    /// <summary>
    /// These four batch handlers forward straight to the view model, and ?. makes each one a no-op
    /// without it. SelectAll takes true to tick every suggestion and false to clear them.
    /// </summary>
    private void GenerateBatchSuggestionsMenuItem_Click(object? sender, RoutedEventArgs e) => ViewModel?.GenerateBatchCategorySuggestions();

    private void SelectAllBatchSuggestionsButton_Click(object? sender, RoutedEventArgs e) => ViewModel?.SelectAllBatchCategorySuggestions(true);

    private void SelectNoBatchSuggestionsButton_Click(object? sender, RoutedEventArgs e) => ViewModel?.SelectAllBatchCategorySuggestions(false);

    private void ApplyBatchSuggestionsButton_Click(object? sender, RoutedEventArgs e) => ViewModel?.ApplySelectedBatchCategorySuggestions();

    private async void AddRootCategoryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // A null from the prompt means no name was given, and then no category is added.
        if (ViewModel is { } viewModel && await PromptTextAsync("Add Root Category", "Category name") is { } name)
        {
            viewModel.AddRootCategory(name);
        }
    }

    private async void AddChildCategoryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // A child can only go under a category that is not a special node. The prompt title names
        // the parent by its DisplayPath.
        if (ViewModel is { SelectedCategory: { IsSpecialNode: false } parent } viewModel &&
            await PromptTextAsync($"Add Category under {parent.DisplayPath}", "Category name") is { } name)
        {
            viewModel.AddChildCategory(parent, name);
        }
    }

    private void RemoveCategoryMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike adding a child, removal does not filter out special nodes; the selected category
        // is passed on as it is.
        if (ViewModel is { SelectedCategory: { } category } viewModel)
        {
            viewModel.RemoveCategory(category);
        }
    }

    private void RemoveSceneNodeMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Whichever scene node is selected is passed on, scene or block alike; its kind is not
        // checked here.
        if (ViewModel is { SelectedSceneNode: { } node } viewModel)
        {
            viewModel.RemoveSceneNode(node);
        }
    }

    private async void AddDeckButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && await PromptTextAsync("Add Deck", "Deck name") is { } name)
        {
            viewModel.AddDeck(name);
        }
    }

    private void ToggleFavoriteMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Acts on the selected product only, and without one the click does nothing.
        if (ViewModel is { SelectedPlugin: { } product } viewModel)
        {
            viewModel.ToggleProductFavorite(product);
        }
    }

    private async void ChooseImageButton_Click(object? sender, RoutedEventArgs e)
    {
        // A product must be selected before the picker opens, and the filter is Avalonia's
        // ImageAll file type.
        if (ViewModel is not { SelectedPlugin: not null } viewModel ||
            await PickOpenFilePathAsync("Choose Product Image", FilePickerFileTypes.ImageAll) is not { } sourcePath)
        {
            return;
        }

        // The view model picks the destination from the source extension, and a null destination
        // means nothing is copied. The copy comes before the assignment, so the product is pointed
        // at the file only once it exists.
        if (viewModel.CreateManagedImagePathForSelectedPlugin(Path.GetExtension(sourcePath)) is { } destinationPath)
        {
            File.Copy(sourcePath, destinationPath);
            viewModel.AssignManagedImageToSelectedPlugin(destinationPath);
        }
    }

    private async void DownloadImageButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        try
        {
            // An empty text box is passed as an empty string. Invalid URLs, wrong content types
            // and oversize images are reported by the view model through StatusText, as the tests
            // show. The network, timeout and I/O errors caught below also end up in StatusText.
            await viewModel.DownloadImageUrlForSelectedPluginAsync(ImageUrlTextBox.Text ?? "");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // Download failures go to the status bar rather than a dialog.
            viewModel.StatusText = $"Image download failed: {exception.Message}";
        }
    }

    private void AddExistingTagButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only a TagInfo chosen in the combo box is added, and with nothing chosen the click does
        // nothing.
        if (ViewModel is { } viewModel && ExistingTagComboBox.SelectedItem is TagInfo tag)
        {
            viewModel.AddTagToSelectedPlugin(tag);
        }
    }

    private async void MergeProductsButton_Click(object? sender, RoutedEventArgs e)
    {
        // Needs a selected source and a target product. Comparing ids stops a product from being
        // merged into itself.
        if (ViewModel is not { SelectedPlugin: { } source } viewModel ||
            MergeTargetComboBox.SelectedItem is not PluginProduct target ||
            target.Id == source.Id)
        {
            return;
        }

        // The merge runs only after the user confirms it, with both products passed to the dialog.
        if (await ConfirmMergeProductsAsync(source, target))
        {
            viewModel.MergeSelectedProductInto(target);
        }
    }

    private void AddCategoryRuleButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only a CategoryNodeViewModel chosen in the combo box is added as a rule.
        if (ViewModel is { } viewModel && RuleCategoryComboBox.SelectedItem is CategoryNodeViewModel category)
        {
            viewModel.AddCategoryRuleToSelectedSceneBlock(category);
        }
    }

    private void AddTagRuleButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && RuleTagComboBox.SelectedItem is TagInfo tag)
        {
            viewModel.AddTagRuleToSelectedSceneBlock(tag);
        }
    }

    private void AddPresetRuleButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { SelectedPlugin: { } product } viewModel)
        {
            // The preset rule pairs the selected product with whatever NewScenePresetName holds at
            // the moment of the click.
            viewModel.AddProductPresetRuleToSelectedSceneBlock(product, viewModel.NewScenePresetName);
        }
    }
}
