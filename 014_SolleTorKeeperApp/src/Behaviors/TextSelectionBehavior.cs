/*
 * Attached property that, when set to true on a TextBlock, hooks a PointerPressed handler that
 * counts left-button presses and selects all of the text on the third quick press. The click
 * count, last press time and last TextBlock are static, so every TextBlock using the behavior
 * shares them, and a press on a different TextBlock restarts the count at 1.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Input;

namespace SolleTor.Keeper.App.Behaviors;

public static class TextSelectionBehavior
{
    public static readonly DependencyProperty EnableTripleClickProperty =
        DependencyProperty.RegisterAttached(
            "EnableTripleClick",
            typeof(bool),
            typeof(TextSelectionBehavior),
            new PropertyMetadata(false, OnEnableTripleClickChanged));

    public static bool GetEnableTripleClick(DependencyObject obj) => (bool)obj.GetValue(EnableTripleClickProperty);
    public static void SetEnableTripleClick(DependencyObject obj, bool value) => obj.SetValue(EnableTripleClickProperty, value);

    /// <summary>
    /// Targets other than TextBlock are ignored; false unhooks the handler.
    /// </summary>
    private static void OnEnableTripleClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBlock textBlock)
        {
            if ((bool)e.NewValue)
            {
                textBlock.PointerPressed += OnPointerPressed;
            }
            else
            {
                textBlock.PointerPressed -= OnPointerPressed;
            }
        }
    }

    private static long _lastClickTicks = 0;
    private static int _clickCount = 0;
    private static TextBlock? _lastTextBlock = null;

    private static void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not TextBlock textBlock) return;

        var pointer = e.GetCurrentPoint(textBlock);
        if (!pointer.Properties.IsLeftButtonPressed) return;

        var now = DateTime.Now.Ticks;
        var timeSinceLast = TimeSpan.FromTicks(now - _lastClickTicks).TotalMilliseconds;

        // The window is measured between consecutive presses, e.g. presses at 0, 300 and 700 ms
        // have gaps of 300 and 400, so the count reaches 3.
        if (textBlock == _lastTextBlock && timeSinceLast < 500)
        {
            _clickCount++;
        }
        else
        {
            _clickCount = 1;
            _lastTextBlock = textBlock;
        }

        _lastClickTicks = now;

        if (_clickCount == 3)
        {
            textBlock.SelectAll();
            // Resetting to zero means a fourth quick press counts as 1, not 4.
            _clickCount = 0;
            // Marking the event handled stops it routing further after the selection.
            e.Handled = true;
        }
    }
}
