/*
 * Code-behind for the main window. It saves the window and pane layout to a JSON file under local
 * app data when the window closes, and restores it when the window opens. It also routes keyboard
 * shortcuts (undo, redo and a confirmed Delete) to the MainWindowViewModel. The rest handles menu
 * and button clicks for scan profiles, scan locations and removing hosted content. Every handler
 * reads the view model from DataContext and does nothing when DataContext is not a
 * MainWindowViewModel.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PluginBrowser.ViewModels;
using PluginBrowser.Models;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saved pane sizes below this value are ignored on restore, so a collapsed pane is not
    /// reapplied. For example, a stored LeftPaneWidth of 80 leaves column 0 at its XAML width.
    /// </summary>
    private const double MinimumPersistedPaneSize = 120;
    private const string PluginProductDragFormat = "application/x-scene-deck-plugin-product";
    private const string CategoryDragFormat = "application/x-scene-deck-category";
    private const int CaptureTargetWindowDelayMilliseconds = 2000;

    private PluginProduct? _draggedPlugin;
    private CategoryNodeViewModel? _draggedCategory;
    private SceneNodeViewModel? _draggedScene;
    private Point? _dragStartPoint;
    private PointerPressedEventArgs? _dragPointerPressedArgs;
    private TreeViewItem? _pendingDragExpandItem;
    private DispatcherTimer? _dragExpandTimer;
    private ScrollViewer? _dragScrollViewer;
    private DispatcherTimer? _dragScrollTimer;
    private double _dragScrollDelta;
    private bool _isDraggingPlugin;
    private bool _draggedPluginCopiesToCategory;
    private DispatcherTimer? _captureClipboardTimer;
    private bool _isCheckingCaptureClipboard;
    private WindowState? _windowStateBeforeCapture;
    private bool _restoreWindowAfterCapture;

    public MainWindow()
    {
        // The XAML must load first so that named controls such as MainWorkspaceGrid and
        // LeftNavigationGrid exist before any further setup runs.
        InitializeComponent();
        InitializeTemplatesAndDropTargets();
    }

    private void MainWindow_Opened(object? sender, EventArgs e)
    {
        // Layout is applied once the window has opened rather than during construction.
        RestoreLayoutSettings();
    }

    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Pending plugin details are flushed before the layout is written. Neither step
            // cancels the close, because e.Cancel is never set here.
            viewModel.FlushPendingPluginDetails();
        }

        SaveLayoutSettings();
    }

    private static string LayoutSettingsPath
    {
        get
        {
            // The path is recomputed on each access and is shared by restore and save, so both
            // always use the same per-user SceneDeck folder.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "SceneDeck", "LayoutSettings.json");
        }
    }

    private void RestoreLayoutSettings()
    {
        // Each saved value is applied only if it passes its own check, so a partial or
        // out-of-range file still restores whatever it can. A missing file or JSON that
        // deserializes to null leaves the layout untouched. If an exception occurs partway
        // through, the values applied before it are kept.
        try
        {
            if (!File.Exists(LayoutSettingsPath))
            {
                return;
            }

            var json = File.ReadAllText(LayoutSettingsPath);
            var settings = JsonSerializer.Deserialize<LayoutSettings>(json, LayoutJsonOptions);
            if (settings is null)
            {
                return;
            }

            // A width below the window's MinWidth is skipped. For example, with a MinWidth of 800
            // a saved width of 640 keeps the XAML default.
            if (settings.WindowWidth >= MinWidth)
            {
                Width = settings.WindowWidth;
            }

            if (settings.WindowHeight >= MinHeight)
            {
                Height = settings.WindowHeight;
            }

            // Both coordinates must be present. A layout saved while the window was minimized has
            // both set to null, so the window keeps its default position.
            if (settings.WindowX is not null && settings.WindowY is not null)
            {
                Position = new PixelPoint(settings.WindowX.Value, settings.WindowY.Value);
            }

            if (settings.LeftPaneWidth >= MinimumPersistedPaneSize)
            {
                // These column indexes (0 and 2) and row indexes (1 and 3) must match the ones
                // read in SaveLayoutSettings and the grid definitions in the XAML.
                MainWorkspaceGrid.ColumnDefinitions[0].Width = new GridLength(settings.LeftPaneWidth);
            }

            if (settings.ProductsPaneWidth >= MinimumPersistedPaneSize)
            {
                MainWorkspaceGrid.ColumnDefinitions[2].Width = new GridLength(settings.ProductsPaneWidth);
            }

            if (settings.MasterLibraryHeight >= MinimumPersistedPaneSize)
            {
                LeftNavigationGrid.RowDefinitions[1].Height = new GridLength(settings.MasterLibraryHeight);
            }

            if (settings.ScenesHeight >= MinimumPersistedPaneSize)
            {
                LeftNavigationGrid.RowDefinitions[3].Height = new GridLength(settings.ScenesHeight);
            }

            // This is posted at Loaded priority, so the state change runs after this method
            // returns and after the size and position above are set. A null or Minimized state is
            // never restored.
            Dispatcher.UIThread.Post(() =>
            {
                if (settings.WindowState is WindowState.Normal or WindowState.Maximized or WindowState.FullScreen)
                {
                    WindowState = settings.WindowState.Value;
                }
            }, DispatcherPriority.Loaded);
        }
        catch (Exception)
        {
            // Layout restore should never prevent the app from launching.
        }
    }

    private void SaveLayoutSettings()
    {
        try
        {
            // Pane sizes are read from rendered bounds and actual heights, so star-sized columns
            // are stored as concrete pixels and come back as fixed GridLength values on restore.
            var settings = new LayoutSettings
            {
                WindowWidth = Width,
                WindowHeight = Height,
                // A minimized window's position may lie off screen, so none is saved for it.
                WindowX = WindowState == WindowState.Minimized ? null : Position.X,
                WindowY = WindowState == WindowState.Minimized ? null : Position.Y,
                WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState,
                LeftPaneWidth = LeftPane.Bounds.Width,
                ProductsPaneWidth = ProductsPane.Bounds.Width,
                MasterLibraryHeight = LeftNavigationGrid.RowDefinitions[1].ActualHeight,
                ScenesHeight = LeftNavigationGrid.RowDefinitions[3].ActualHeight
            };

            var directory = Path.GetDirectoryName(LayoutSettingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // The directory is created only when the path has one. CreateDirectory does
                // nothing if the folder already exists.
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(LayoutSettingsPath, JsonSerializer.Serialize(settings, LayoutJsonOptions));
        }
        catch (Exception)
        {
            // Closing should never fail because a layout preference could not be stored.
        }
    }

    private async void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // e.Source can be an element inside a TextBox's template, so ancestors are checked too.
        // Text boxes then keep their own Ctrl+Z, Ctrl+Y and Delete behaviour.
        var isTextEditing = e.Source is Control sourceControl && IsTextEditingControl(sourceControl);

        // Undo and redo are checked first. A handled shortcut returns before the Delete logic
        // runs.
        if (!isTextEditing && TryHandleUndoRedoShortcut(e, viewModel))
        {
            return;
        }

        if (e.Key != Key.Delete || isTextEditing)
        {
            return;
        }

        if (!viewModel.CanDeleteSelectedItem)
        {
            return;
        }

        // Handled is set before the await because routing continues once the handler yields.
        // Setting it afterwards would let the key reach other handlers.
        e.Handled = true;

        // The item is deleted only after the user confirms. Cancelling the dialog leaves the
        // selection and data as they were.
        var confirmed = await ConfirmDeleteAsync(viewModel.SelectedDeleteItemDescription, viewModel.SelectedDeleteUndoWarningText);
        if (confirmed)
        {
            viewModel.DeleteSelectedItem();
        }
    }

    private async void RemoveHostedProductButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || viewModel.SelectedHostedProduct is null)
        {
            return;
        }

        // The name is captured before awaiting the dialog, so the prompt text is fixed even if the
        // selection changes while the dialog is open.
        var productName = viewModel.SelectedHostedProduct.DisplayName;
        var confirmed = await ConfirmDeleteAsync(
            $"hosted content \"{productName}\"",
            "This removes its categories, tags, presets, and scene references. This action cannot currently be undone.");

        if (confirmed)
        {
            viewModel.RemoveSelectedHostedProduct();
        }
    }

    private async void RemoveCurrentHostedProductButton_Click(object? sender, RoutedEventArgs e)
    {
        // The property pattern rejects both a null selection and a selected plugin that is not
        // hosted content.
        if (DataContext is not MainWindowViewModel viewModel || viewModel.SelectedPlugin is not { IsHostedContent: true } product)
        {
            return;
        }

        var confirmed = await ConfirmDeleteAsync(
            $"hosted content \"{product.DisplayName}\"",
            "This removes its categories, tags, presets, and scene references. This action cannot currently be undone.");

        if (confirmed)
        {
            viewModel.RemoveCurrentHostedProduct();
        }
    }

    /// <summary>
    /// Worked cases: Ctrl+Z runs undo. Ctrl+Shift+Z fails the undo test because of Shift, then
    /// matches shiftRedoKey with Shift and runs redo. Ctrl+Y runs redo with or without Shift. Any
    /// other key returns false. A matched shortcut is marked handled even when its command cannot
    /// execute, so it never falls through to the Delete handling.
    /// </summary>
    private static bool TryHandleUndoRedoShortcut(KeyEventArgs e, MainWindowViewModel viewModel)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return false;
        }

        const Key undoKey = Key.Z;
        const Key redoKey = Key.Y;
        const Key shiftRedoKey = Key.Z;

        if (e.Key == undoKey && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            if (viewModel.UndoLastActionCommand.CanExecute(null))
            {
                viewModel.UndoLastActionCommand.Execute(null);
            }

            e.Handled = true;
            return true;
        }

        if (e.Key == redoKey || (e.Key == shiftRedoKey && e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
        {
            if (viewModel.RedoLastActionCommand.CanExecute(null))
            {
                viewModel.RedoLastActionCommand.Execute(null);
            }

            e.Handled = true;
            return true;
        }

        return false;
    }

    private static bool IsTextEditingControl(Control sourceControl)
    {
        // This returns true for a TextBox itself or for any control nested inside one.
        return sourceControl is TextBox ||
               sourceControl.GetVisualAncestors().OfType<TextBox>().Any();
    }



    private void ExitMenuItem_Click(object? sender, RoutedEventArgs e) => Close();

    private void ScanProfileCurrentOsMenuItem_Click(object? sender, RoutedEventArgs e) => SetScanProfile(ScanProfile.CurrentOS);
    private void ScanProfileWindowsMenuItem_Click(object? sender, RoutedEventArgs e) => SetScanProfile(ScanProfile.Windows);
    private void ScanProfileMacOsMenuItem_Click(object? sender, RoutedEventArgs e) => SetScanProfile(ScanProfile.MacOS);
    private void ScanProfileLinuxMenuItem_Click(object? sender, RoutedEventArgs e) => SetScanProfile(ScanProfile.Linux);

    private void SetScanProfile(ScanProfile scanProfile)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Only the profile and the status text change here. No rescan is started from this
            // method.
            viewModel.SelectedScanProfile = scanProfile;
            viewModel.StatusText = $"Scan profile set to {scanProfile}.";
        }
    }

    private async void ShowScanLocationsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // An empty list shows a placeholder message. Otherwise the locations are listed one per
        // line under the profile name.
        var text = viewModel.ScanLocations.Count == 0
            ? "No scan locations configured for this profile."
            : string.Join(Environment.NewLine, viewModel.ScanLocations);

        await ShowMessageAsync("Scan Locations", $"Profile: {viewModel.SelectedScanProfile}{Environment.NewLine}{Environment.NewLine}{text}");
    }

    private async void ConfigureScanLocationsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The dialog is built entirely in code. Both text boxes are prefilled from the view model
        // for the current profile, and edits reach the view model only when Save is clicked.
        // Cancel or closing the window discards them.
        var rootTextBox = new TextBox
        {
            Text = viewModel.ScanRootFolder,
            Watermark = "Optional root folder, for example E:\\MacBackup"
        };

        var customLocationsTextBox = new TextBox
        {
            Text = viewModel.GetCustomScanLocationsText(),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 120,
            Watermark = "One custom scan path per line"
        };

        var browseButton = new Button
        {
            Content = "Browse...",
            Padding = new Thickness(14, 7)
        };
        // Cancelling the picker returns an empty list, so FirstOrDefault yields null and the root
        // text stays unchanged. A picked item with no local path also leaves it unchanged.
        browseButton.Click += async (_, _) =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select scan root folder",
                AllowMultiple = false
            });

            var folder = folders.FirstOrDefault();
            if (folder is not null)
            {
                var path = folder.Path.LocalPath;
                if (!string.IsNullOrEmpty(path))
                {
                    rootTextBox.Text = path;
                }
            }
        };

        var saveButton = new Button { Content = "Save", Padding = new Thickness(18, 8) };
        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(18, 8) };

        var dialog = new Window
        {
            Title = $"Configure {viewModel.SelectedScanProfile} Scan Locations",
            Width = 680,
            Height = 620,
            MinWidth = 560,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(18),
                Children =
                {
                    new ScrollViewer
                    {
                        Content = new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = $"Configure scan locations for {viewModel.SelectedScanProfile}",
                                    FontSize = 18,
                                    FontWeight = FontWeight.SemiBold
                                },
                                new TextBlock
                                {
                                    Text = $"These custom paths apply only to the {viewModel.SelectedScanProfile} scan profile. Add local folders that Scene Deck should scan in addition to this profile's defaults. Put one path per line.",
                                    TextWrapping = TextWrapping.Wrap,
                                    Opacity = 0.78
                                },
                                new TextBlock { Text = "Custom locations", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) },
                                customLocationsTextBox,
                                new TextBlock { Text = "Optional root folder", FontWeight = FontWeight.SemiBold },
                                new TextBlock
                                {
                                    Text = "Use this only when scanning a copied or mounted folder tree from another OS. For example, root E:\\MacBackup maps /Library/Audio/Plug-Ins/VST3 to E:\\MacBackup\\Library\\Audio\\Plug-Ins\\VST3.",
                                    TextWrapping = TextWrapping.Wrap,
                                    Opacity = 0.68
                                },
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    ColumnSpacing = 8,
                                    Children = { rootTextBox, browseButton }
                                },
                                new TextBlock
                                {
                                    Text = $"{viewModel.SelectedScanProfile} default locations",
                                    FontWeight = FontWeight.SemiBold,
                                    Margin = new Thickness(0, 8, 0, 0)
                                },
                                new SelectableTextBlock
                                {
                                    Text = string.Join(Environment.NewLine, viewModel.GetNativeDefaultScanLocations()),
                                    TextWrapping = TextWrapping.Wrap,
                                    Opacity = 0.78
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children = { cancelButton, saveButton },
                        [Grid.RowProperty] = 1
                    }
                }
            }
        };

        // The browse button goes in the Auto column of the inner grid. The root text box stays in
        // column 0 by default and fills the star column.
        Grid.SetColumn(browseButton, 1);

        cancelButton.Click += (_, _) => dialog.Close();
        saveButton.Click += (_, _) =>
        {
            // Null text is passed as an empty string, so the view model always receives two
            // non-null strings.
            viewModel.SaveScanSettingsForSelectedProfile(rootTextBox.Text ?? string.Empty, customLocationsTextBox.Text ?? string.Empty);
            dialog.Close();
        };

        // ShowDialog makes the window modal to this one, and the handler resumes only after the
        // dialog has closed.
        await dialog.ShowDialog(this);
    }
}
