/*
 * Builds in code the visual tree for one plugin list row, with every text, image and visibility
 * binding resolved against the row's DataContext. An outer transparent Border carries the pointer
 * handlers for pressing, dragging and releasing. Inside it, a two-column grid holds the main area
 * and a right-hand side panel. The main area is a DockPanel with a fallback symbol or a thumbnail
 * on the left, followed by a stack with a title, summaries and description. CreateDetailLine
 * produces the repeated indented, dimmed and ellipsis-trimmed text lines for that stack.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PluginBrowser.Converters;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a fresh, unattached row on each call, so each item gets its own controls and image
    /// instances.
    /// </summary>
    private Control BuildPluginRow()
    {
        // Row bindings ("ImagePath", "DisplayName", "IsFavorite" and so on) all resolve against the row's
        // DataContext, which the caller supplies.
        var row = new Border
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0, 8, 12, 8),
            Background = new ImmutableSolidColorBrush(Colors.Transparent)
        };
        // Handlers are registered for both Direct and Bubble routing, so presses, moves and
        // releases that start on child text or images still reach the row handlers.
        row.AddHandler(PointerPressedEvent, PluginRow_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(PointerMovedEvent, PluginRow_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(PointerReleasedEvent, DragSource_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The first column takes all remaining width for the main content, while the side column
        // is fixed at 150 pixels.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,150"),
            ColumnSpacing = 12
        };
        row.Child = layout;

        var main = new DockPanel();
        layout.Children.Add(main);

        var symbol = new Border
        {
            Width = 30,
            Height = 30,
            Margin = new Thickness(0, 2, 9, 0),
            ClipToBounds = true
        };
        DockPanel.SetDock(symbol, Dock.Left);
        // The symbol's visibility is driven by ImagePath through ImagePathMissingConverter, and
        // the thumbnail uses ImagePathExistsConverter on the same path.
        symbol.Bind(Visual.IsVisibleProperty, new Binding("ImagePath") { Converter = ImagePathMissingConverter.Instance });
        symbol.Child = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://PluginBrowser/Assets/LormeTixSimpleSymbol.png"))),
            Stretch = Stretch.Uniform
        };
        main.Children.Add(symbol);

        var thumbnail = new Border
        {
            Width = 76,
            Height = 58,
            Margin = new Thickness(0, 0, 12, 0),
            ClipToBounds = true
        };
        DockPanel.SetDock(thumbnail, Dock.Left);
        // Binding to the resource observable, rather than reading the brush once, lets the
        // backdrop follow theme changes. The backdrop also shows around an image that Uniform
        // stretch letterboxes.
        thumbnail.Bind(Border.BackgroundProperty, thumbnail.GetResourceObservable("SystemControlBackgroundBaseMediumLowBrush"));
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("ImagePath") { Converter = ImagePathExistsConverter.Instance });
        var thumbnailImage = new Image { Stretch = Stretch.Uniform };
        thumbnailImage.Bind(Image.SourceProperty, new Binding("ImagePath") { Converter = ImagePathToBitmapConverter.Instance });
        thumbnail.Child = thumbnailImage;
        main.Children.Add(thumbnail);

        var info = new StackPanel { Spacing = 2 };
        main.Children.Add(info);

        // The Auto column sizes the badge to its content, and the star column gives the name the
        // rest of the width, where it trims with an ellipsis.
        var title = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6
        };
        info.Children.Add(title);

        var favoriteBadge = new Border
        {
            Padding = new Thickness(5, 1, 5, 1),
            CornerRadius = new CornerRadius(4),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF007A7A)),
            Child = new TextBlock
            {
                Text = "Favorite",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Colors.White)
            }
        };
        favoriteBadge.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        title.Children.Add(favoriteBadge);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.Children.Add(name);

        // Lower opacity values render lines more faintly, so the category and description lines at
        // 0.62 recede more than vendor and availability at 0.7.
        info.Children.Add(CreateDetailLine("VendorSummary", 0.7));
        info.Children.Add(CreateDetailLine("CategorySummary", 0.62));
        info.Children.Add(CreateDetailLine("AvailabilitySummary", 0.7));

        var notice = CreateDetailLine("CategoryContextSummary", 0.78);
        notice.FontWeight = FontWeight.SemiBold;
        // Hidden when CategoryContextSummary is null or empty so it leaves no blank line or spacing gap in the
        // stack.
        notice.Bind(Visual.IsVisibleProperty, new Binding("CategoryContextSummary") { Converter = StringConverters.IsNotNullOrEmpty });
        info.Children.Add(notice);

        info.Children.Add(CreateDetailLine("Description", 0.62));

        var side = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(side, 1);
        layout.Children.Add(side);

        var version = new TextBlock
        {
            Opacity = 0.62,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // StringFormat prefixes the bound value, so a VersionSummary of "2.1" displays as
        // "Version: 2.1".
        version.Bind(TextBlock.TextProperty, new Binding("VersionSummary") { StringFormat = "Version: {0}" });
        side.Children.Add(version);

        var format = new TextBlock
        {
            Opacity = 0.62,
            TextAlignment = TextAlignment.Right
        };
        format.Bind(TextBlock.TextProperty, new Binding("FormatSummary"));
        side.Children.Add(format);

        return row;
    }

    /// <summary>
    /// Adds a 6-pixel left indent so detail lines sit slightly inside the title, then binds Text to
    /// the given property path on the inherited DataContext.
    /// </summary>
    private static TextBlock CreateDetailLine(string path, double opacity)
    {
        var line = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0),
            Opacity = opacity,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        line.Bind(TextBlock.TextProperty, new Binding(path));
        return line;
    }
}
