/*
 * Builds small modal windows in code for the main window: a database-reset confirmation, a general
 * yes/no question, a single-line text prompt and a scrolling message. Each method creates a new
 * Window whose Grid has a stretching content row above an auto-sized button row. Button clicks set
 * a captured local and close the window, and the method awaits ShowDialog with the main window as
 * owner before returning that local. Because the result changes only on an explicit button or key,
 * closing a dialog any other way yields the default: false for confirmations, null for the prompt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace PluginBrowser.Views;

public partial class MainWindow
{
    private async Task<bool> ConfirmResetDatabaseAsync()
    {
        // Captured by the Reset click handler; stays false if the user cancels or closes the
        // window from its title bar.
        var result = false;
        var dialog = new Window
        {
            Title = "Reset Database",
            Width = 460,
            Height = 260,
            MinWidth = 420,
            MinHeight = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Row 0 (star) takes the remaining height for the explanatory text, while row 1 (Auto)
        // sizes to the button bar.
        var grid = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        grid.Children.Add(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Reset Scene Deck database?", FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "This clears scanned products, categories, tags, scenes, rules, notes, URLs, favorites, hidden flags, and metadata.", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "This cannot be undone. Export a library backup first if you might need this data later.", Opacity = 0.72, TextWrapping = TextWrapping.Wrap }
            }
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        Grid.SetRow(buttons, 1);
        grid.Children.Add(buttons);

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 7) };
        var reset = new Button { Content = "Reset", Padding = new Thickness(16, 7) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(reset);
        // Cancel only closes the window, so the awaited ShowDialog completes with result still
        // false.
        cancel.Click += (_, _) => dialog.Close();
        reset.Click += (_, _) => { result = true; dialog.Close(); };

        dialog.Content = grid;
        // ShowDialog is modal over this window, and its task completes only after the dialog
        // closes, so result is read after a click handler has run or not at all.
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Shows a modal question and resolves true only when the confirming button was clicked.
    /// </summary>
    private async Task<bool> ShowConfirmationModal(string title, string message, string confirmText)
    {
        var result = false;
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 240,
            MinWidth = 420,
            MinHeight = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
            }
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        Grid.SetRow(buttons, 1);
        grid.Children.Add(buttons);

        var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 7) };
        // The confirm label comes from the caller, so the same layout serves any yes/no question.
        var confirm = new Button { Content = confirmText, Padding = new Thickness(16, 7) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        cancel.Click += (_, _) => dialog.Close();
        confirm.Click += (_, _) => { result = true; dialog.Close(); };

        dialog.Content = grid;
        await dialog.ShowDialog(this);
        return result;
    }

    private async Task<string?> PromptTextAsync(string title, string placeholder)
    {
        // Stays null unless Add or Enter copies the box text into it.
        string? result = null;
        var textBox = new TextBox { Watermark = placeholder, MinWidth = 320 };
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            Height = 180,
            MinWidth = 380,
            MinHeight = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(textBox);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        Grid.SetRow(buttons, 1);
        grid.Children.Add(buttons);

        var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(16, 7) };
        var add = new Button { Content = "Add", Padding = new Avalonia.Thickness(16, 7) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(add);

        cancel.Click += (_, _) => dialog.Close();
        add.Click += (_, _) => { result = textBox.Text; dialog.Close(); };
        // Pressing Enter in the box acts like Add: it copies the text and closes the window.
        textBox.KeyDown += (_, keyArgs) =>
        {
            if (keyArgs.Key == Avalonia.Input.Key.Enter)
            {
                result = textBox.Text;
                dialog.Close();
            }
        };

        dialog.Content = grid;
        await dialog.ShowDialog(this);
        // Empty or whitespace-only input is treated like cancelling; for example "   " returns
        // null, while " tag " is returned untouched, spaces included.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 560,
            Height = 320,
            MinWidth = 420,
            MinHeight = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var grid = new Grid { Margin = new Thickness(18), RowDefinitions = new RowDefinitions("*,Auto") };
        // The message sits in a ScrollViewer so long text scrolls inside the fixed-size window
        // instead of being clipped.
        grid.Children.Add(new ScrollViewer { Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap } });

        // With no button panel, the single OK button is right-aligned directly in row 1.
        var ok = new Button { Content = "OK", Padding = new Thickness(16, 7), HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(ok, 1);
        grid.Children.Add(ok);
        ok.Click += (_, _) => dialog.Close();

        dialog.Content = grid;
        // Completes only once the dialog closes, so callers can await it to pause until the
        // message is dismissed.
        await dialog.ShowDialog(this);
    }
}
