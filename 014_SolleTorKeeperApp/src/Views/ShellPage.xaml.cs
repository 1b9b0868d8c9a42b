/*
 * Hosts a navigation menu beside a content frame and turns each menu item's string Tag into a page
 * type through a case-insensitive lookup table. Selection changes, the initial load and outside
 * calls to SelectMenuItem all go through NavigateTo. NavigateTo ignores unknown keys and skips
 * navigating when the frame already shows that page type. On load, when nothing is selected yet,
 * the first menu item is selected and shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;

namespace SolleTor.Keeper.App.Views;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Keys are menu Tag strings compared ignoring case, so "Findings" and "findings" both resolve
    /// to FindingsPage.
    /// </summary>
    private readonly Dictionary<string, System.Type> _pageMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["setup"]     = typeof(OnboardingPage),
            ["overview"]  = typeof(OverviewPage),
            ["findings"]  = typeof(FindingsPage),
            ["remote"]    = typeof(RemoteAccessPage),
            ["accounts"]  = typeof(AccountsPage),
            ["services"]  = typeof(ServicesPage),
            ["webguard"]  = typeof(WebGuardPage),
            ["repair"]    = typeof(RepairPage),
        };

    public ShellPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Select the first menu item
        if (AppNavigationView.SelectedItem == null)
        {
            var firstItem = AppNavigationView.MenuItems
                .FirstOrDefault() as NavigationViewItem;

            if (firstItem != null)
            {
                AppNavigationView.SelectedItem = firstItem;
                NavigateTo((string)firstItem.Tag);
            }
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
    }

    private void OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selections whose item lacks a string Tag are ignored.
        if (args.SelectedItem is NavigationViewItem item && item.Tag is string tag)
        {
            NavigateTo(tag);
        }
    }

    public void SelectMenuItem(string tag)
    {
        // Matching here is ordinal and case-sensitive, unlike the map, so
        // SelectMenuItem("Findings") finds no item tagged "findings" and does nothing.
        var item = AppNavigationView.MenuItems
            .OfType<NavigationViewItem>()
            .FirstOrDefault(i => (string)i.Tag == tag);

        if (item != null)
        {
            AppNavigationView.SelectedItem = item;
            NavigateTo(tag);
        }
    }

    private void NavigateTo(string pageKey)
    {
        if (!_pageMap.TryGetValue(pageKey, out var pageType))
            return;

        // Don't re-navigate to the same page
        if (ContentFrame.CurrentSourcePageType == pageType)
            return;

        // Navigate without transition
        ContentFrame.Navigate(pageType);
    }
}
