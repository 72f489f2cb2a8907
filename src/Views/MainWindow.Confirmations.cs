/*
 * Builds three modal confirmation dialogs for the main window, each assembled in code as a Window
 * whose two-row Grid holds a message stack above a right-aligned Cancel/confirm button row. Each
 * method creates its dialog, finds the button row by its position in the Grid, wires Cancel to
 * close and the confirm button to set a captured flag and then close, and awaits ShowDialog with
 * the main window as owner before returning the flag. Any way of dismissing the dialog other than
 * the confirm click leaves the flag false. A nested settings type holds window geometry and pane
 * sizes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using PluginBrowser.Models;
using PluginBrowser.Services;
using PluginBrowser.ViewModels;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds window size, position, state and pane sizes. Position and state are nullable, so an
    /// absent value can be told apart from zero, while the size fields fall back to 0 when unset.
    /// </summary>
    private sealed class LayoutSettings
    {
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public int? WindowX { get; set; }
        public int? WindowY { get; set; }
        public WindowState? WindowState { get; set; }
        public double LeftPaneWidth { get; set; }
        public double ProductsPaneWidth { get; set; }
        public double MasterLibraryHeight { get; set; }
        public double ScenesHeight { get; set; }
    }

    /// <summary>
    /// Asks whether to delete the described item and returns true only if Delete was clicked.
    /// itemDescription is placed inside "Delete ...?", so passing "the preset" shows "Delete the
    /// preset?", and undoWarningText appears below it, dimmed.
    /// </summary>
    private async Task<bool> ConfirmDeleteAsync(string itemDescription, string undoWarningText)
    {
        // The "*,Auto" rows give the message stack all the height the button row does not use. The
        // button row is sized to its content and pinned to the bottom by Grid.RowProperty = 1.
        var dialog = new Window
        {
            Title = "Confirm Delete",
            Width = 460,
            Height = 240,
            MinWidth = 420,
            MinHeight = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(18),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Delete selected item?",
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                Text = $"Delete {itemDescription}?",
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = undoWarningText,
                                Opacity = 0.72,
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        [Grid.RowProperty] = 1,
                        Children =
                        {
                            new Button { Content = "Cancel", Padding = new Thickness(16, 7) },
                            new Button { Content = "Delete", Padding = new Thickness(16, 7) }
                        }
                    }
                }
            }
        };

        // Captured by the Delete click handler. It stays false on Cancel or when the window is
        // closed from its frame.
        var result = false;
        // Finds the button row by position: it must stay the second child of the Grid. If the
        // children are reordered, the two buttons are not found, no click handlers are attached,
        // neither button closes the dialog, and the method always returns false.
        var buttons = (dialog.Content as Grid)?.Children[1] as StackPanel;
        // OfType keeps only Button children, in declaration order, so index 0 is Cancel and index
        // 1 is Delete. The Count: 2 pattern also fails when the lookup produced null.
        var actionButtons = buttons?.Children.OfType<Button>().ToList();
        if (actionButtons is { Count: 2 })
        {
            // Cancel only closes the dialog and leaves result false.
            actionButtons[0].Click += (_, _) => dialog.Close();
            actionButtons[1].Click += (_, _) =>
            {
                // Set before Close so the value is already true when the awaited ShowDialog
                // completes.
                result = true;
                dialog.Close();
            };
        }

        // Passing this makes the dialog modal to the main window and gives CenterOwner a window to
        // center on. Execution continues only after the dialog has closed.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Shows the counts from an import preview and returns true only when Import is clicked. For
    /// example, ProductCount 12, MatchingProductCount 5 and NewProductCount 7 render as "Products:
    /// 12 (5 match existing, 7 new)", followed by one line each for installations, categories, tags
    /// and scenes.
    /// </summary>
    private async Task<bool> ConfirmImportLibraryBackupAsync(LibraryImportPreview preview)
    {
        // Taller and wider than the delete dialog to make room for the six-line count block and
        // the note beneath it.
        var dialog = new Window
        {
            Title = "Import Library Backup",
            Width = 520,
            Height = 360,
            MinWidth = 460,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(18),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Import Scene Deck library backup?",
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                Text = $"Products: {preview.ProductCount} " +
                                       $"({preview.MatchingProductCount} match existing, {preview.NewProductCount} new)\n" +
                                       $"Installations: {preview.InstallationCount}\n" +
                                       $"Categories: {preview.CategoryCount}\n" +
                                       $"Tags: {preview.TagCount}\n" +
                                       $"Scenes: {preview.SceneCount}",
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = "Import is additive: it will not delete existing data, and matched product metadata only fills blank fields.",
                                Opacity = 0.72,
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        [Grid.RowProperty] = 1,
                        Children =
                        {
                            new Button { Content = "Cancel", Padding = new Thickness(16, 7) },
                            new Button { Content = "Import", Padding = new Thickness(16, 7) }
                        }
                    }
                }
            }
        };

        var result = false;
        // Uses the same positional lookup as the delete dialog, so the button row must stay the
        // Grid's second child for Import to ever return true.
        var buttons = (dialog.Content as Grid)?.Children[1] as StackPanel;
        var actionButtons = buttons?.Children.OfType<Button>().ToList();
        if (actionButtons is { Count: 2 })
        {
            actionButtons[0].Click += (_, _) => dialog.Close();
            actionButtons[1].Click += (_, _) =>
            {
                // Only the Import click sets the flag. Cancel and closing the frame both return
                // false.
                result = true;
                dialog.Close();
            };
        }

        // The await holds this method until the user has dismissed the dialog, so the flag is
        // final when returned.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Argument order sets the direction shown to the user. The first product is named as merged
    /// into the second, so swapping the arguments reverses the message. Returns true only when
    /// Merge is clicked.
    /// </summary>
    private async Task<bool> ConfirmMergeProductsAsync(
        PluginProduct sourceProduct,
        PluginProduct targetProduct)
    {
        // Slightly taller than the delete dialog because the explanatory line describing what the
        // merge moves is longer.
        var dialog = new Window
        {
            Title = "Confirm Merge",
            Width = 460,
            Height = 260,
            MinWidth = 420,
            MinHeight = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Margin = new Thickness(18),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Merge products?",
                                FontSize = 18,
                                FontWeight = FontWeight.SemiBold
                            },
                            new TextBlock
                            {
                                Text = $"Merge \"{sourceProduct.DisplayName}\" into \"{targetProduct.DisplayName}\"?",
                                TextWrapping = TextWrapping.Wrap
                            },
                            new TextBlock
                            {
                                Text = "This moves installations, categories, tags, and product scene rules to the target product, then removes the source product record.",
                                Opacity = 0.72,
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        [Grid.RowProperty] = 1,
                        Children =
                        {
                            new Button { Content = "Cancel", Padding = new Thickness(16, 7) },
                            new Button { Content = "Merge", Padding = new Thickness(16, 7) }
                        }
                    }
                }
            }
        };

        var result = false;
        // Depends on the same child order as the other two dialogs. If the button row moves, Merge
        // can never confirm.
        var buttons = (dialog.Content as Grid)?.Children[1] as StackPanel;
        var actionButtons = buttons?.Children.OfType<Button>().ToList();
        if (actionButtons is { Count: 2 })
        {
            actionButtons[0].Click += (_, _) => dialog.Close();
            actionButtons[1].Click += (_, _) =>
            {
                // The flag is set before closing, matching the other dialogs, so the awaiting code
                // sees true.
                result = true;
                dialog.Close();
            };
        }

        // Awaited modally like the other dialogs, so the returned flag reflects the button the
        // user clicked, or false if none was.
        await dialog.ShowDialog(this);
        return result;
    }
}
