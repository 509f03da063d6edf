/*
 * Shows a modal picker for the scope of a full AFOQT run, offering the three presets "all", "acad"
 * and "special", and hands the chosen key back from ShowAsync only when the continue button closed
 * the dialog. Height is fitted to the host window before showing, then refitted on each host
 * resize while open. Once open, the native button row is collapsed. Pointer presses on the popup
 * overlay outside the dialog hide it as a cancel. Handlers attached after opening are removed in
 * OnClosed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

public sealed partial class FullAfoqtScopeDialog : ContentDialog
{
    /// <summary>
    /// For example, an 800-pixel-tall window gives a dialog max height of 760.
    /// </summary>
    private const double HostHeightUsageRatio = 0.95;
    /// <summary>
    /// Subtracted from the dialog max height to size the content area, so 760 becomes 704.
    /// </summary>
    private const double DialogChromeReserve = 56;

    /// <summary>
    /// Only the continue button sets this true, and an overlay dismiss sets it false. ShowAsync
    /// reads it after the dialog has closed.
    /// </summary>
    private bool _continueChosen;
    /// <summary>
    /// Cleared on close, so any later sizing falls back to the XamlRoot size or 720.
    /// </summary>
    private Window? _hostWindow;
    /// <summary>
    /// Non-null exactly while overlay pointer handlers are attached to this element and its direct
    /// children.
    /// </summary>
    private FrameworkElement? _modalOverlayRoot;

    public string? SelectedPresetKey => _selectedPresetKey;

    /// <summary>
    /// Starts at "all", and OnLoaded selects "all" again each time the dialog loads.
    /// </summary>
    private string? _selectedPresetKey = "all";

    public FullAfoqtScopeDialog()
    {
        InitializeComponent();
        CloseButtonText = "Cancel";
        // With empty primary text, the dialog shows no primary button.
        PrimaryButtonText = string.Empty;
        Loaded += OnLoaded;
        Opened += OnOpened;
        Closed += OnClosed;
    }

    /// <summary>
    /// Returns null without showing anything when there is no XamlRoot. Otherwise it waits for the
    /// dialog to close.
    /// </summary>
    public static async Task<string?> ShowAsync(XamlRoot? xamlRoot)
    {
        if (xamlRoot is null)
        {
            return null;
        }

        var dialog = new FullAfoqtScopeDialog { XamlRoot = xamlRoot };
        // Sizing runs before showing so the first layout already respects the host height. The
        // template surface is skipped if it is not found.
        dialog.PrepareLayoutForHostWindow();
        await dialog.ShowAsync();

        return dialog._continueChosen ? dialog.SelectedPresetKey : null;
    }

    private void PrepareLayoutForHostWindow()
    {
        _hostWindow = App.CurrentWindow;
        ApplyDialogHeightFromHostWindow();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each caption shows the question total that FullAfoqtRunPlan reports for that preset.
        ScopeMetaAllTen.Text = FormatQuestionMeta("all");
        ScopeMetaAcademics.Text = FormatQuestionMeta("acad");
        ScopeMetaSpecial.Text = FormatQuestionMeta("special");

        // Every load resets the selection to "all", replacing any earlier pick.
        SelectPreset("all");
    }

    private static string FormatQuestionMeta(string presetKey) =>
        $"{FullAfoqtRunPlan.QuestionTotalForPreset(presetKey)} questions";

    private void OnContinueButtonClick(object sender, RoutedEventArgs e)
    {
        _continueChosen = true;
        Hide();
    }

    private void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        // Deferred through the dispatcher, so the visual-tree walks below run after the Opened
        // callback has returned.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            CollapseNativeContentDialogButtonRow(this);
            ApplyDialogHeightFromHostWindow();
            HookHostWindowSizeChanged();
            HookModalOverlayLightDismiss();
        });
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // Removes what OnOpened attached: the window resize handler and the overlay press
        // handlers.
        UnhookHostWindowSizeChanged();
        UnhookModalOverlayLightDismiss();
    }

    private void OnOptionPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Each option element carries its preset key in Tag. Presses on elements without a string
        // Tag are ignored.
        if (sender is FrameworkElement { Tag: string presetKey })
        {
            SelectPreset(presetKey);
        }
    }

    /// <summary>
    /// An unknown key is still stored and returned, but it leaves all three radios unchecked and
    /// all borders inactive.
    /// </summary>
    private void SelectPreset(string presetKey)
    {
        _selectedPresetKey = presetKey;
        ScopeRadioAllTen.IsChecked = presetKey == "all";
        ScopeRadioAcademics.IsChecked = presetKey == "acad";
        ScopeRadioSpecial.IsChecked = presetKey == "special";

        ApplyOptionBorder(ScopeOptionAllTen, presetKey == "all");
        ApplyOptionBorder(ScopeOptionAcademics, presetKey == "acad");
        ApplyOptionBorder(ScopeOptionSpecial, presetKey == "special");
    }

    private void ApplyOptionBorder(Microsoft.UI.Xaml.Controls.Border border, bool isSelected)
    {
        border.BorderBrush = (Brush)Resources[
            isSelected ? "ScopeActiveBorderBrush" : "ScopeInactiveBorderBrush"];
        // The selected option gets a 2-pixel border and the others get 1 pixel, so the selected
        // card stands out.
        border.BorderThickness = new Thickness(isSelected ? 2 : 1);
    }

    private void HookHostWindowSizeChanged()
    {
        if (_hostWindow is null)
        {
            return;
        }

        // Removing before adding keeps repeated hook calls from subscribing twice.
        _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
        _hostWindow.SizeChanged += OnHostWindowSizeChanged;
    }

    private void UnhookHostWindowSizeChanged()
    {
        if (_hostWindow is null)
        {
            return;
        }

        _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
        // Nulling the window here also sends later height lookups to the fallbacks.
        _hostWindow = null;
    }

    private void OnHostWindowSizeChanged(object sender, WindowSizeChangedEventArgs args)
    {
        ApplyDialogHeightFromHostWindow();
    }

    private void ApplyDialogHeightFromHostWindow()
    {
        var windowHeight = ResolveHostWindowHeight();
        // A non-positive height leaves the current limits in place.
        if (windowHeight <= 0)
        {
            return;
        }

        var maxHeight = windowHeight * HostHeightUsageRatio;
        // Overrides the ContentDialogMaxHeight theme resource for this dialog only.
        Resources["ContentDialogMaxHeight"] = maxHeight;

        // The floor of 320 wins on short windows. For example, a 300-pixel window gives 285 − 56 =
        // 229, which is raised to 320, taller than the dialog limit.
        var scrollMaxHeight = Math.Max(320, maxHeight - DialogChromeReserve);
        ScopeRootGrid.MaxHeight = scrollMaxHeight;
        ScopeScrollViewer.MaxHeight = scrollMaxHeight;

        // "BackgroundElement" is the name searched for in the dialog's own visual tree.
        var dialogSurface = FindDescendantByName<Border>(this, "BackgroundElement");
        if (dialogSurface is not null)
        {
            dialogSurface.MaxHeight = maxHeight;
        }
    }

    private double ResolveHostWindowHeight()
    {
        if (_hostWindow is { Bounds.Height: > 0 } window)
        {
            return window.Bounds.Height;
        }

        // The lookup order is host window bounds, then XamlRoot size, then a fixed 720.
        return XamlRoot?.Size.Height is > 0 ? XamlRoot.Size.Height : 720;
    }

    private void HookModalOverlayLightDismiss()
    {
        // Clears any earlier wiring first, so hooking twice never leaves duplicate handlers.
        UnhookModalOverlayLightDismiss();

        // Popup child — the overlay that hosts the dim layer and the dialog.
        var current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(this);
        while (current is not null)
        {
            var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
            // The overlay is taken to be the element directly under the first Popup ancestor.
            if (parent is Microsoft.UI.Xaml.Controls.Primitives.Popup)
            {
                _modalOverlayRoot = current as FrameworkElement;
                break;
            }

            current = parent;
        }

        if (_modalOverlayRoot is null)
        {
            // No Popup found — use the outermost element of the unbroken FrameworkElement chain.
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(this);
            // Climbs while parents are FrameworkElements and keeps the last one reached.
            while (current is FrameworkElement element)
            {
                _modalOverlayRoot = element;
                current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
            }
        }

        if (_modalOverlayRoot is null)
        {
            return;
        }

        // The root and its direct children are hooked, but deeper descendants are not.
        _modalOverlayRoot.PointerPressed += OnModalOverlayPointerPressed;
        WireOverlayChildPointerHandlers(_modalOverlayRoot);
    }

    private void WireOverlayChildPointerHandlers(DependencyObject root)
    {
        // Scrim / backdrop fill the overlay — route taps on those children here.
        var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i) is UIElement child)
            {
                child.PointerPressed += OnModalOverlayPointerPressed;
            }
        }
    }

    private void UnhookModalOverlayLightDismiss()
    {
        if (_modalOverlayRoot is null)
        {
            return;
        }

        _modalOverlayRoot.PointerPressed -= OnModalOverlayPointerPressed;
        UnwireOverlayChildPointerHandlers(_modalOverlayRoot);
        _modalOverlayRoot = null;
    }

    private void UnwireOverlayChildPointerHandlers(DependencyObject root)
    {
        var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i) is UIElement child)
            {
                child.PointerPressed -= OnModalOverlayPointerPressed;
            }
        }
    }

    private void OnModalOverlayPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Taps on the scope card reach the overlay only after bubbling; ignore them.
        if (e.OriginalSource is DependencyObject source && IsDescendantOf(this, source))
        {
            return;
        }

        _continueChosen = false;
        Hide();
        // Marking the press handled keeps it from bubbling to the overlay root's handler, so one
        // press runs this method once.
        e.Handled = true;
    }

    /// <summary>
    /// The walk starts at node itself, so a node counts as its own descendant.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject ancestor, DependencyObject node)
    {
        DependencyObject? current = node;
        while (current is not null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Depth-first pre-order search that returns the first element of type T with the given name.
    /// Root is assumed non-null beyond the type check.
    /// </summary>
    private static T? FindDescendantByName<T>(DependencyObject? root, string name)
        where T : FrameworkElement
    {
        if (root is T match && match.Name == name)
        {
            return match;
        }

        var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root!);
        for (var i = 0; i < childCount; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root!, i);
            if (FindDescendantByName<T>(child, name) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the whole tree and handles every Button named "CloseButton". It collapses the button
    /// and its parent, zeroing the parent's height, min height and margin so no empty row remains.
    /// </summary>
    private static void CollapseNativeContentDialogButtonRow(DependencyObject? root)
    {
        if (root is Button { Name: "CloseButton" } closeButton)
        {
            closeButton.Visibility = Visibility.Collapsed;
            if (closeButton.Parent is Microsoft.UI.Xaml.FrameworkElement parent)
            {
                parent.Visibility = Visibility.Collapsed;
                parent.Height = 0;
                parent.MinHeight = 0;
                parent.Margin = new Thickness(0);
            }

            return;
        }

        var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root!);
        for (var i = 0; i < childCount; i++)
        {
            CollapseNativeContentDialogButtonRow(
                Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root!, i));
        }
    }
}
