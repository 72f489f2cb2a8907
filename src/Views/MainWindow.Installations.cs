/*
 * Builds the installation list's name and row templates in code and handles each row's Split
 * button. A row is a five-column grid bound to an installation's format, architecture, version and
 * file path. Every row's button is wired to the same click handler. That handler uses the button's
 * data context to select the row, asks for confirmation, and then runs the view model's split
 * command on the selected installation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared click handler for every row's Split button; it selects the row whose button was
    /// pressed and acts on that installation.
    /// </summary>
    private async void SplitInstallationButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The row is selected first because the split command is executed with no parameter and
        // depends on the current selection, not on the button that was clicked.
        if ((sender as Control)?.DataContext is PluginInstallation installation)
        {
            InstallationList.SelectedItem = installation;
        }

        if (DataContext is not MainWindowViewModel viewModel || !viewModel.HasSelectedInstallation)
        {
            return;
        }

        // Prefers the name from the selected product's installation list that has the same Id,
        // then the selected installation's own name, then a generic phrase.
        var installationName = viewModel.SelectedPluginInstallations.FirstOrDefault(item => item.Id == viewModel.SelectedInstallation?.Id)?.Name
            ?? viewModel.SelectedInstallation?.Name
            ?? "this installation";

        var confirmed = await ShowConfirmationModal(
            "Split Installation",
            $"Split \"{installationName}\" into its own product? The installation moves to a new product record.",
            "Split");
        if (!confirmed)
        {
            return;
        }

        // Reached only after confirmation; a cancelled dialog returns above and changes nothing.
        viewModel.SplitSelectedInstallationCommand.Execute(null);
    }

    private TextBlock BuildInstallationNameTemplate()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        };
    }

    private Grid BuildInstallationRowTemplate()
    {
        // The widths 58, 74, 100, star and 68 hold format, architecture, version, path and the
        // Split button; the path column takes the remaining width and wraps.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("58,74,100,*,68"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var formatText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Format"),
            Opacity = 0.78
        };
        row.Children.Add(formatText);

        var architectureText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Architecture"),
            Opacity = 0.72
        };
        Grid.SetColumn(architectureText, 1);
        row.Children.Add(architectureText);

        var versionText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Version") { TargetNullValue = "-" },
            Opacity = 0.72
        };
        Grid.SetColumn(versionText, 2);
        row.Children.Add(versionText);

        var pathText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("FilePath"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.72
        };
        Grid.SetColumn(pathText, 3);
        row.Children.Add(pathText);

        var splitButton = new Button
        {
            Content = "Split",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(8, 3, 8, 3)
        };
        Grid.SetColumn(splitButton, 4);
        splitButton.Click += SplitInstallationButton_Click;
        ToolTip.SetTip(splitButton, "Move this installation into a separate product record.");
        row.Children.Add(splitButton);

        return row;
    }
}
