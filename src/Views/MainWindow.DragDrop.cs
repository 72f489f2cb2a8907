/*
 * Runs drag-and-drop for the main window from pointer events on product rows, category nodes and
 * scene nodes. A press records the start point and the candidate payload in window fields. Once
 * the pointer has moved far enough, RunDragAsync stores the payload under a format string and runs
 * the drag, and the state is reset when the drag ends or the button is released. The three trees
 * share the DragOver, Drop and DragLeave handlers. ApplyTreeDrop chooses the effect while hovering
 * and performs the change on drop, while two DispatcherTimers expand hovered nodes and scroll near
 * a tree's edges.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Views;

/// <summary>
/// Drag sources (product rows, category and scene nodes) and the drop side of the three trees:
/// a product dropped on a category moves it there (Ctrl copies), a product or category dropped on a
/// scene block adds a rule, a scene dropped on a deck adds it to the deck.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Format name for scene payloads; in ApplyTreeDrop only the deck tree reads it.
    /// </summary>
    private const string SceneDragFormat = "application/x-scene-deck-scene";
    /// <summary>
    /// Measured as |dx| + |dy| in window coordinates, so a move of 4 right and 2 down just reaches
    /// it.
    /// </summary>
    private const double DragStartDistance = 6;
    /// <summary>
    /// Height of the band at the top and at the bottom of a tree's scroll viewer that starts
    /// auto-scrolling.
    /// </summary>
    private const double DragScrollEdge = 28;

    private void PluginRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginPendingDrag(e);
        // Set after BeginPendingDrag, because that call clears every drag field. A row without a
        // PluginProduct context leaves the field null.
        _draggedPlugin = (sender as Control)?.DataContext as PluginProduct;
    }

    private async void PluginRow_PointerMoved(object? sender, PointerEventArgs e)
    {
        // _isDraggingPlugin is an extra guard that stops the same press from starting a second
        // plugin drag.
        if (_draggedPlugin is not { } plugin || _isDraggingPlugin || !HasPassedDragStartDistance(e))
        {
            return;
        }

        _isDraggingPlugin = true;
        // Ctrl is read once when the drag starts, so a copy stays a copy even if Ctrl is released
        // mid-drag. Ctrl held at drop time also copies; see ApplyTreeDrop.
        _draggedPluginCopiesToCategory = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        await RunDragAsync(e, PluginProductDragFormat, plugin);
    }

    private void CategoryNode_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginPendingDrag(e);
        // Special category nodes cannot be dragged and leave _draggedCategory null.
        _draggedCategory = (sender as Control)?.DataContext as CategoryNodeViewModel is { IsSpecialNode: false } category ? category : null;
    }

    private async void CategoryNode_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggedCategory is { } category && HasPassedDragStartDistance(e))
        {
            await RunDragAsync(e, CategoryDragFormat, category);
        }
    }

    private void SceneNode_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginPendingDrag(e);
        // Only whole scenes can be dragged; a block leaves _draggedScene null.
        _draggedScene = (sender as Control)?.DataContext as SceneNodeViewModel is { Kind: SceneNodeKind.Scene } scene ? scene : null;
    }

    private async void SceneNode_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggedScene is { } scene && HasPassedDragStartDistance(e))
        {
            await RunDragAsync(e, SceneDragFormat, scene);
        }
    }

    /// <summary>
    /// A release without a drag clears the pending state, so a later move cannot start a drag from
    /// an old press.
    /// </summary>
    private void DragSource_PointerReleased(object? sender, PointerReleasedEventArgs e) => ResetDragState();

    private void BeginPendingDrag(PointerPressedEventArgs e)
    {
        ResetDragState();
        // Only a left-button press arms a drag. Other buttons still clear the old state but record
        // nothing, so HasPassedDragStartDistance stays false.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _dragStartPoint = e.GetPosition(this);
            _dragPointerPressedArgs = e;
        }
    }

    private bool HasPassedDragStartDistance(PointerEventArgs e)
    {
        if (_dragPointerPressedArgs is null || _dragStartPoint is not { } start)
        {
            return false;
        }

        var offset = e.GetPosition(this) - start;
        return Math.Abs(offset.X) + Math.Abs(offset.Y) >= DragStartDistance;
    }

    private async Task RunDragAsync(PointerEventArgs e, string format, object payload)
    {
        // Cleared first so further moves during the drag do not start a second one.
        _dragPointerPressedArgs = null;
        // The payload object is stored under its format, and ApplyTreeDrop gets it back by the
        // same format and casts it.
        var data = new DataObject();
        data.Set(format, payload);
        try
        {
            // Both Move and Copy are allowed, and the effect the target reports in DragOver picks
            // between them.
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move | DragDropEffects.Copy);
        }
        finally
        {
            // The finally block resets the state even when the drag throws, so no old payload or
            // running timer is left behind.
            ResetDragState();
        }
    }

    private void ResetDragState()
    {
        _draggedPlugin = null;
        _draggedCategory = null;
        _draggedScene = null;
        _dragStartPoint = null;
        _dragPointerPressedArgs = null;
        _isDraggingPlugin = false;
        _draggedPluginCopiesToCategory = false;
        StopDragTimers();
    }

    private void Tree_DragOver(object? sender, DragEventArgs e)
    {
        // The same decision runs with apply false, so the cursor shows what a drop here would do
        // without changing anything.
        e.DragEffects = ApplyTreeDrop(sender, e, apply: false);
        UpdateDragExpand(e.Source as Control);
        UpdateDragScroll(e);
    }

    private void Tree_DragLeave(object? sender, DragEventArgs e) => StopDragTimers();

    private void Tree_Drop(object? sender, DragEventArgs e)
    {
        // The timers stop first, so no pending expand or scroll fires after the drop.
        StopDragTimers();
        e.DragEffects = ApplyTreeDrop(sender, e, apply: true);
        // Marking the event handled keeps it from reaching further handlers up the route.
        e.Handled = true;
    }

    /// <summary>
    /// Works out what a drop on the given tree does, and does it when apply is set.
    /// </summary>
    private DragDropEffects ApplyTreeDrop(object? tree, DragEventArgs e, bool apply)
    {
        if (ViewModel is not { } viewModel)
        {
            return DragDropEffects.None;
        }

        var source = e.Source as Control;
        // The product payload is read once because both category drops and scene-block drops
        // accept it.
        var plugin = e.Data.Get(PluginProductDragFormat) as PluginProduct;

        // A product counts on the category tree only over a non-special category it is not already
        // in. Otherwise the drop falls through and ends as None.
        if (ReferenceEquals(tree, CategoryTree) && plugin is not null &&
            FindTreeViewItemFromSource(source)?.DataContext is CategoryNodeViewModel { IsSpecialNode: false } targetCategory &&
            !viewModel.ProductIsAssignedToCategory(plugin, targetCategory))
        {
            // Ctrl held at drag start but not at drop still copies, and with Ctrl held at neither
            // time the product is moved.
            var copies = _draggedPluginCopiesToCategory || e.KeyModifiers.HasFlag(KeyModifiers.Control);
            if (apply && copies)
            {
                viewModel.AssignPluginToCategory(plugin, targetCategory);
            }
            else if (apply)
            {
                // The move removes the product from whatever GetPluginMoveSourceCategory returns.
                // The tests show that is the selected category, else the product's only category,
                // else null.
                viewModel.MovePluginToCategory(plugin, viewModel.GetPluginMoveSourceCategory(plugin), targetCategory);
            }

            return copies ? DragDropEffects.Copy : DragDropEffects.Move;
        }

        // Products are checked before categories. Either one only adds a rule to the block, so the
        // effect is Copy.
        if (ReferenceEquals(tree, SceneTree) && ResolveSceneBlockDropTarget(FindSceneNodeFromSource(source)) is { } block)
        {
            if (plugin is not null)
            {
                if (apply)
                {
                    viewModel.AddProductRuleToSceneBlock(plugin, block);
                }

                return DragDropEffects.Copy;
            }

            if (e.Data.Get(CategoryDragFormat) is CategoryNodeViewModel { IsSpecialNode: false } category)
            {
                if (apply)
                {
                    viewModel.AddCategoryRuleToSceneBlock(category, block);
                }

                return DragDropEffects.Copy;
            }
        }

        // Only a scene payload over a node that resolves to a deck is accepted.
        if (ReferenceEquals(tree, DeckTree) &&
            e.Data.Get(SceneDragFormat) is SceneNodeViewModel scene &&
            ResolveDeckDropTarget(viewModel, FindDeckNodeFromSource(source)) is { } deck)
        {
            if (apply)
            {
                viewModel.AddSceneToDeck(scene, deck);
            }

            return DragDropEffects.Copy;
        }

        return DragDropEffects.None;
    }

    /// <summary>
    /// Hovering over a collapsed node with children expands it after a short pause.
    /// </summary>
    private void UpdateDragExpand(Control? source)
    {
        var item = FindTreeViewItemFromSource(source);
        // Leaving a node, hovering one that is already expanded, or hovering one that
        // HasExpandableDragTarget rejects cancels any pending expand.
        if (item is null || item.IsExpanded || !HasExpandableDragTarget(item.DataContext))
        {
            _pendingDragExpandItem = null;
            _dragExpandTimer?.Stop();
            return;
        }

        // When the pointer stays on the same item the timer keeps running, so resting there for
        // 600 ms expands it.
        if (ReferenceEquals(item, _pendingDragExpandItem))
        {
            return;
        }

        _pendingDragExpandItem = item;
        // The timer is created once and reused. Its callback stops the timer and expands whichever
        // item is pending when it fires.
        _dragExpandTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Normal, (_, _) =>
        {
            _dragExpandTimer?.Stop();
            if (_pendingDragExpandItem is not null)
            {
                _pendingDragExpandItem.IsExpanded = true;
            }
        });
        // Stop then Start restarts the 600 ms count for the newly hovered item.
        _dragExpandTimer.Stop();
        _dragExpandTimer.Start();
    }

    /// <summary>
    /// Near the top or bottom edge of a tree the list scrolls while the pointer stays there.
    /// </summary>
    private void UpdateDragScroll(DragEventArgs e)
    {
        _dragScrollViewer = FindScrollViewerFromSource(e.Source as Control);
        if (_dragScrollViewer is null)
        {
            _dragScrollTimer?.Stop();
            return;
        }

        var y = e.GetPosition(_dragScrollViewer).Y;
        // In a viewer 300 high, y = 10 scrolls up by 16, y = 290 (above 272) scrolls down by 16,
        // and y = 150 stops the timer.
        _dragScrollDelta = y < DragScrollEdge ? -16 : y > _dragScrollViewer.Bounds.Height - DragScrollEdge ? 16 : 0;
        if (_dragScrollDelta == 0)
        {
            _dragScrollTimer?.Stop();
            return;
        }

        _dragScrollTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Normal, (_, _) =>
        {
            if (_dragScrollViewer is { } viewer)
            {
                // Each 60 ms tick moves the offset by _dragScrollDelta, and scrolling up is
                // clamped at 0. Because the tick reads the shared fields, later DragOver events
                // steer a timer that is already running.
                viewer.Offset = viewer.Offset.WithY(Math.Max(0, viewer.Offset.Y + _dragScrollDelta));
            }
        });
        _dragScrollTimer.Start();
    }

    private void StopDragTimers()
    {
        _dragExpandTimer?.Stop();
        _dragScrollTimer?.Stop();
        // With these cleared, a timer tick that still arrives does nothing.
        _pendingDragExpandItem = null;
        _dragScrollViewer = null;
    }
}
