/*
 * Builds Avalonia controls in code for suggestion templates: a two-column row showing a suggested
 * category's text, confidence and reason next to an Apply button, and a bare reason line. Both
 * bind by property name against whatever DataContext the host gives the returned control. Only the
 * row needs the MainWindow from the service provider, to attach the Apply click handler.
 */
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
        private partial class SuggestionRowTemplates
        {
            /// <summary>
            /// The window that owns the templates' handlers, handed in through the service provider.
            /// </summary>
            private sealed record Context(MainWindow RootObject);

            /// <summary>
            /// If the provider has no MainWindow, the cast yields a null root, and the row builder
            /// then throws when it attaches the click handler.
            /// </summary>
            private static Context CreateContext(IServiceProvider services)
                => new((MainWindow)services.GetService(typeof(MainWindow))!);

            public static Control BuildCategorySuggestionRow(IServiceProvider services)
            {
                // The context is needed only to reach the root object that owns the Apply click
                // handler; the reason line has no handler and never creates one.
                var context = CreateContext(services);

                var rowGrid = new Grid();
                var rowColumns = new ColumnDefinitions();
                // The star column takes the remaining width so the text stack can wrap, while the
                // Auto column shrinks to the button's size.
                rowColumns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                rowColumns.Add(new ColumnDefinition(GridLength.Auto));
                rowGrid.ColumnDefinitions = rowColumns;
                rowGrid.ColumnSpacing = 8;
                rowGrid.Margin = new Thickness(0, 0, 0, 4);

                var suggestionPanel = new StackPanel();
                rowGrid.Children.Add(suggestionPanel);
                suggestionPanel.Spacing = 1;

                var categoryText = new TextBlock();
                suggestionPanel.Children.Add(categoryText);
                // These bindings have no explicit source, so they resolve against the row's
                // DataContext, which must expose DisplayText, Confidence and Reason.
                categoryText.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
                categoryText.FontSize = 14;
                categoryText.Opacity = 0.94;
                categoryText.TextWrapping = TextWrapping.Wrap;

                var confidenceText = new TextBlock();
                suggestionPanel.Children.Add(confidenceText);
                confidenceText.Bind(TextBlock.TextProperty, new Binding("Confidence"));
                confidenceText.FontSize = 12;
                confidenceText.FontWeight = FontWeight.SemiBold;
                confidenceText.Opacity = 0.78;

                var reasonText = new TextBlock();
                suggestionPanel.Children.Add(reasonText);
                reasonText.Bind(TextBlock.TextProperty, new Binding("Reason"));
                reasonText.FontSize = 12;
                reasonText.Opacity = 0.62;
                reasonText.TextWrapping = TextWrapping.Wrap;

                var applyButton = new Button();
                rowGrid.Children.Add(applyButton);
                // Index 1 is the Auto column; the text panel stays in column 0 by default.
                Grid.SetColumn(applyButton, 1);
                applyButton.Padding = new Thickness(10, 5, 10, 5);
                // Each built row subscribes its own button, and the window's handler receives that
                // button as sender.
                applyButton.Click += context.RootObject.ApplyCategorySuggestionButton_Click;
                ToolTip.SetTip(applyButton, "Assign this suggested category to the selected product.");
                applyButton.Content = new TextBlock { Text = "Apply" };

                return rowGrid;
            }

            /// <summary>
            /// The services argument is unused here, so this line builds even without a MainWindow
            /// in the provider.
            /// </summary>
            public static Control BuildReasonLine(IServiceProvider services)
            {
                var reasonText = new TextBlock();
                reasonText.Bind(TextBlock.TextProperty, new Binding("Reason"));
                reasonText.TextWrapping = TextWrapping.Wrap;
                return reasonText;
            }
        }
    }
}
