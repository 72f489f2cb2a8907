/*
 * Builds three shared item templates in code for the main window's lists. Each template creates a
 * new visual tree for every item. Its text blocks bind by property name to that item's data
 * context, so any item type with Title, Subtitle and Note, or with Text, can use the matching
 * template. The template objects are static, so every MainWindow instance shares them.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Two-column suggestion row: the title and subtitle are stacked in the star column and a note
    /// sits in the Auto column. The Auto column is measured to the note's width first, so a long
    /// note shrinks the space the title and subtitle get before their ellipsis trimming starts.
    /// </summary>
    private static readonly FuncDataTemplate<object> SuggestionItemTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var textStack = new StackPanel
        {
            Spacing = 1
        };

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        textStack.Children.Add(titleText);

        var subtitleText = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.62,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        textStack.Children.Add(subtitleText);

        grid.Children.Add(textStack);

        var noteText = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.62,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Column 1 is the Auto column. Without this call the note stays in column 0 and draws over
        // the title stack.
        Grid.SetColumn(noteText, 1);
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        grid.Children.Add(noteText);

        return grid;
    });

    /// <summary>
    /// Bullet row: the glyph takes only its own width in the Auto column, and the text wraps in the
    /// star column, so long lines break beside the bullet.
    /// </summary>
    private static readonly FuncDataTemplate<object> BulletLineTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(4, 3, 4, 3)
        };

        grid.Children.Add(new TextBlock
        {
            Text = "•",
            FontSize = 18,
            Opacity = 0.72,
            VerticalAlignment = VerticalAlignment.Center
        });

        var lineText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lineText, 1);
        lineText.Bind(TextBlock.TextProperty, new Binding("Text"));
        grid.Children.Add(lineText);

        return grid;
    });

    /// <summary>
    /// Unstyled line bound to Text, for items shown without a bullet or spacing.
    /// </summary>
    private static readonly FuncDataTemplate<object> TextLineTemplate = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    });
}
