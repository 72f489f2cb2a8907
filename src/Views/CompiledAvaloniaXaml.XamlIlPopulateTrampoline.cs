using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PluginBrowser.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_1
        {
            public static object Build_8(IServiceProvider e)
            {
                var rowGrid = new Grid();
                var rowColumns = new ColumnDefinitions();
                rowColumns.Add(new ColumnDefinition(GridLength.Auto));
                // Column 0 takes the checkbox's own width and the two star columns split what is
                // left equally. For a 600 wide row with a 20 wide checkbox, two 10 gaps leave 560,
                // so each column gets 280.
                rowColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                rowColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                rowGrid.ColumnDefinitions = rowColumns;
                rowGrid.ColumnSpacing = 10;
                rowGrid.Margin = new Thickness(0, 0, 0, 6);

                var compareCheckBox = new CheckBox();
                rowGrid.Children.Add(compareCheckBox);
                // Paths without a source resolve against each row's data context, so a misspelt
                // name does not fail the build and only leaves the value unset.
                compareCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelectedForCompare"));
                // Pins the checkbox to the first line when the prompt wraps onto several lines.
                compareCheckBox.VerticalAlignment = VerticalAlignment.Top;

                var promptPanel = new StackPanel();
                rowGrid.Children.Add(promptPanel);
                Grid.SetColumn(promptPanel, 1);
                promptPanel.Spacing = 1;

                var promptText = new TextBlock();
                promptPanel.Children.Add(promptText);
                promptText.Bind(TextBlock.TextProperty, new Binding("PromptPreview"));
                promptText.FontSize = 14;
                promptText.FontWeight = FontWeight.SemiBold;
                promptText.TextWrapping = TextWrapping.Wrap;

                var subtitleText = new TextBlock();
                promptPanel.Children.Add(subtitleText);
                subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                subtitleText.FontSize = 12;
                subtitleText.Opacity = 0.62;
                subtitleText.TextWrapping = TextWrapping.Wrap;

                var detailsPanel = new StackPanel();
                rowGrid.Children.Add(detailsPanel);
                Grid.SetColumn(detailsPanel, 2);
                detailsPanel.Spacing = 1;

                var headerGrid = new Grid();
                detailsPanel.Children.Add(headerGrid);
                var headerColumns = new ColumnDefinitions();
                headerColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                // The Auto column keeps the date at its natural width and never wraps it, while
                // the profile wraps in the space that remains.
                headerColumns.Add(new ColumnDefinition(GridLength.Auto));
                headerGrid.ColumnDefinitions = headerColumns;
                headerGrid.ColumnSpacing = 8;

                var profileText = new TextBlock();
                headerGrid.Children.Add(profileText);
                profileText.Bind(TextBlock.TextProperty, new Binding("LocalProfile"));
                profileText.FontSize = 14;
                profileText.TextWrapping = TextWrapping.Wrap;

                var createdText = new TextBlock();
                headerGrid.Children.Add(createdText);
                Grid.SetColumn(createdText, 1);
                createdText.Bind(TextBlock.TextProperty, new Binding("CreatedDisplay"));
                createdText.FontSize = 12;
                createdText.FontWeight = FontWeight.SemiBold;
                createdText.Opacity = 0.78;

                var referenceText = new TextBlock();
                detailsPanel.Children.Add(referenceText);
                referenceText.Bind(TextBlock.TextProperty, new Binding("ReferenceDisplay"));
                referenceText.FontSize = 12;
                referenceText.Opacity = 0.62;
                referenceText.TextWrapping = TextWrapping.Wrap;

                return rowGrid;
            }

            public static object Build_9(IServiceProvider e)
            {
                // The context is needed only to reach the root object that owns the Apply click
                // handler; the other two layouts have no handlers and never create one.
                var context = CreateContext(e);

                var rowGrid = new Grid();
                var rowColumns = new ColumnDefinitions();
                rowColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                // The button keeps its own width, and the suggestion text wraps in the star column
                // beside it.
                rowColumns.Add(new ColumnDefinition(GridLength.Auto));
                rowGrid.ColumnDefinitions = rowColumns;
                rowGrid.ColumnSpacing = 8;
                rowGrid.Margin = new Thickness(0, 0, 0, 4);

                var suggestionPanel = new StackPanel();
                rowGrid.Children.Add(suggestionPanel);
                suggestionPanel.Spacing = 1;

                var categoryText = new TextBlock();
                suggestionPanel.Children.Add(categoryText);
                categoryText.Bind(TextBlock.TextProperty, new Binding("TargetCategory"));
                categoryText.FontSize = 14;
                categoryText.Opacity = 0.94;
                categoryText.TextWrapping = TextWrapping.Wrap;

                var confidenceText = new TextBlock();
                suggestionPanel.Children.Add(confidenceText);
                confidenceText.Bind(TextBlock.TextProperty, new Binding("ConfidenceDisplay"));
                confidenceText.FontSize = 12;
                confidenceText.FontWeight = FontWeight.SemiBold;
                confidenceText.Opacity = 0.78;

                var summaryText = new TextBlock();
                suggestionPanel.Children.Add(summaryText);
                summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
                summaryText.FontSize = 12;
                summaryText.Opacity = 0.62;
                summaryText.TextWrapping = TextWrapping.Wrap;

                var applyButton = new Button();
                rowGrid.Children.Add(applyButton);
                Grid.SetColumn(applyButton, 1);
                applyButton.Padding = new Thickness(10, 5, 10, 5);
                // The same handler serves the Apply button of every row, so which suggestion was
                // clicked can only be told from the sender, not from the subscription.
                applyButton.Click += context.RootObject.ApplyCategorySuggestionButton_Click;
                ToolTip.SetTip(applyButton, "Assign this suggested category to the selected product.");
                applyButton.Content = new TextBlock { Text = "Apply" };

                return rowGrid;
            }

            public static object Build_10(IServiceProvider e)
            {
                var reasonText = new TextBlock();
                reasonText.Bind(TextBlock.TextProperty, new Binding("ReasonText"));
                // Wrapping keeps a long reason from widening the list past its available width.
                reasonText.TextWrapping = TextWrapping.Wrap;
                return reasonText;
            }
        }
    }
}
