/*
 * Drag-and-drop helpers for the main window map a drag event's source control to the view model or
 * container under the pointer, walking up the visual tree when the control itself doesn't carry
 * it. Other helpers decide whether a hovered node can expand and narrow a hovered deck or scene
 * node to the node a drop should land on. All methods are static and keep no state.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

public partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions LayoutJsonOptions = new()
    {
        WriteIndented = true
    };

    private static SceneNodeViewModel? FindSceneNodeFromSource(Control? sourceControl)
    {
        // The control's own DataContext wins; otherwise the nearest ancestor control whose
        // DataContext is a SceneNodeViewModel is used, and null results when the source is null or
        // nothing matches.
        return (sourceControl?.DataContext as SceneNodeViewModel)
               ?? sourceControl?
                   .GetVisualAncestors()
                   .OfType<Control>()
                   .Select(control => control.DataContext)
                   .OfType<SceneNodeViewModel>()
                   .FirstOrDefault();
    }

    private static DeckNodeViewModel? FindDeckNodeFromSource(Control? sourceControl)
    {
        // Same lookup order as the scene search, but for deck nodes.
        return (sourceControl?.DataContext as DeckNodeViewModel)
               ?? sourceControl?
                   .GetVisualAncestors()
                   .OfType<Control>()
                   .Select(control => control.DataContext)
                   .OfType<DeckNodeViewModel>()
                   .FirstOrDefault();
    }

    private static TreeViewItem? FindTreeViewItemFromSource(Control? sourceControl)
    {
        return sourceControl as TreeViewItem
               ?? sourceControl?
                   .GetVisualAncestors()
                   .OfType<TreeViewItem>()
                   .FirstOrDefault();
    }

    private static ScrollViewer? FindScrollViewerFromSource(Control? sourceControl)
    {
        return sourceControl as ScrollViewer
               ?? sourceControl?
                   .GetVisualAncestors()
                   .OfType<ScrollViewer>()
                   .FirstOrDefault();
    }

    private static bool HasExpandableDragTarget(object? dataContext)
    {
        // Only nodes with at least one child qualify; any other data context, including null,
        // gives false.
        return dataContext switch
        {
            CategoryNodeViewModel category => category.Children.Count > 0,
            SceneNodeViewModel scene => scene.Children.Count > 0,
            DeckNodeViewModel deck => deck.Children.Count > 0,
            _ => false
        };
    }

    private static DeckNodeViewModel? ResolveDeckDropTarget(MainWindowViewModel viewModel, DeckNodeViewModel? deckNode)
    {
        if (viewModel == null || deckNode == null)
        {
            return null;
        }

        // A non-deck node is redirected to the deck in viewModel.Decks whose Id equals its DeckId,
        // or null if none matches.
        return deckNode.Kind != DeckNodeKind.Deck
            ? viewModel.Decks.FirstOrDefault(deck => deck.Id == deckNode.DeckId)
            : deckNode;
    }

    private static SceneNodeViewModel? ResolveSceneBlockDropTarget(SceneNodeViewModel? sceneNode)
    {
        // A scene with exactly one child resolves to that child; a scene with zero or several
        // children gives null.
        return sceneNode switch
        {
            { Kind: SceneNodeKind.Scene, Children.Count: 1 } scene => scene.Children[0],
            { Kind: SceneNodeKind.Block } block => block,
            _ => null
        };
    }
}
