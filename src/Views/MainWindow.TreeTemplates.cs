/*
 * Builds the visual templates for category and scene tree nodes and for the app version label.
 * Each node template wraps a TextBlock bound to the whole item in a Border. Pointer pressed, moved
 * and released handlers on that Border let the node act as a drag source. Category and scene nodes
 * differ only in their pressed and moved handlers and share the release handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PluginBrowser.Services;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    private Control CreateCategoryNodeTemplate()
    {
        var text = new TextBlock();
        // An empty Binding has no path, so the text is the data item itself converted to a string.
        text.Bind(TextBlock.TextProperty, new Binding());

        // A Transparent background, unlike no background, lets the stretched border receive
        // pointer events across its full width, not just over the text.
        var border = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = text
        };
        border.PointerPressed += CategoryNode_PointerPressed;
        border.PointerMoved += CategoryNode_PointerMoved;
        border.PointerReleased += DragSource_PointerReleased;
        return border;
    }

    private Control CreateSceneNodeTemplate()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding());

        var border = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = text
        };
        border.PointerPressed += SceneNode_PointerPressed;
        border.PointerMoved += SceneNode_PointerMoved;
        border.PointerReleased += DragSource_PointerReleased;
        return border;
    }

    private Control CreateAppVersionTemplate()
    {
        var text = new TextBlock();
        // The AppVersion path resolves against the data context the template is given.
        text.Bind(TextBlock.TextProperty, new Binding("AppVersion"));
        return text;
    }
}
