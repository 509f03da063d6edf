/*
 * Builds the controller-mapping screen in code: a profile list, one card per connected controller
 * with a row for each axis and button, a live preview of the pointers, three status dots and a
 * help panel. The constructor subscribes to the shared RCSControllerManager, and Refresh rebuilds
 * every dynamic element from the manager's state. The rebuilt controls are recorded in
 * _liveContexts, so input updates can move bars and dots without another rebuild. Picking an
 * action writes it straight into the live axis or button, found by the (guid, index) Tag, and then
 * refills every mapping combo. A set of scroll-protection fields keeps MainContentScroller at its
 * offset while combo dropdowns open and close or content is rebuilt.
 */
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSMappingView : UserControl
{
    // -- Brushes -------------------------------------------------------------
    private static readonly SolidColorBrush BrHudGreen = new(Windows.UI.Color.FromArgb(255, 75, 241, 0));
    /// <summary>
    /// These brushes share one green hue and differ only in alpha (128, 38 and 13 out of 255
    /// against the fully opaque BrHudGreen). The dimmer variants are therefore the same colour at
    /// lower opacity. They are static and shared by every element this view creates.
    /// </summary>
    private static readonly SolidColorBrush BrDim = new(Windows.UI.Color.FromArgb(128, 75, 241, 0));
    private static readonly SolidColorBrush BrSubtle = new(Windows.UI.Color.FromArgb(38, 75, 241, 0));
    private static readonly SolidColorBrush BrCard = new(Windows.UI.Color.FromArgb(13, 75, 241, 0));
    private static readonly SolidColorBrush BrTransparent = new(Microsoft.UI.Colors.Transparent);
    /// <summary>
    /// Used as the text colour on the expand button, whose background is BrHudGreen, so the label
    /// reads dark on green.
    /// </summary>
    private static readonly SolidColorBrush BrNavy = new(Windows.UI.Color.FromArgb(255, 7, 2, 56));

    // -- Sensitivity options -------------------------------------------------
    private static readonly (string Label, double Val)[] SensOptions =
    {
        ("0.25x", 0.25), ("0.5x", 0.5), ("0.75x", 0.75), ("1.0x", 1.0),
        ("1.25x", 1.25), ("1.5x", 1.5), ("2.0x", 2.0)
    };

    // -- Private types -------------------------------------------------------
    private enum NotifType { Success, Warning, Error }

    /// <summary>
    /// The four kinds are used differently by the two combo types. In an axis combo, UsedBy means
    /// another axis holds the action and WillUnassign means a button holds it. In a button combo,
    /// UsedBy means an axis holds the action and Mapped means another button holds it. Only Mapped
    /// dims the main label.
    /// </summary>
    private enum ComboItemType { Normal, UsedBy, WillUnassign, Mapped }

    // -- References -----------------------------------------------------------
    private readonly RCSControllerManager _manager = RCSControllerManager.Instance;
    /// <summary>
    /// Invoked by OnBackButtonClick after the manager events are detached.
    /// </summary>
    private readonly Action _onBack;

    // -- State ---------------------------------------------------------------
    private bool _helpVisible = false;
    /// <summary>
    /// Replaced on every Notify call, and the previous timer is stopped first. This keeps an older
    /// timer from hiding a newer message early.
    /// </summary>
    private DispatcherTimer _notificationTimer;
    /// <summary>
    /// Holds the string form of the profile Id whose row shows the rename box, or null when no row
    /// is in rename mode. Only one profile can be renamed at a time.
    /// </summary>
    private string _renamingProfileId = null;
    /// <summary>
    /// Set whenever any mapping combo opens. It is cleared 140 ms after a close, but only if no
    /// other mapping dropdown opened in between.
    /// </summary>
    private bool _mappingComboDropDownOpen;
    /// <summary>
    /// Incremented on every dropdown open. A pending release compares its captured value against
    /// this one and does nothing if a newer open has happened.
    /// </summary>
    private int _mappingComboProtectionToken;
    /// <summary>
    /// True while a programmatic scroll restore or a guarded rebuild is pending. While it is set,
    /// BringIntoView requests are cancelled and OnMainContentScrollerViewChanged does not try to
    /// correct the offset.
    /// </summary>
    private bool _restoringMainContentScroll;
    /// <summary>
    /// The offset captured when a dropdown opens; it is restored when that dropdown closes.
    /// </summary>
    private double _scrollOffsetBeforeComboDropDown;
    /// <summary>
    /// The offset that OnMainContentScrollerViewChanged snaps back to while protection is active.
    /// Both dropdown opening and RestoreMainContentScroll overwrite it.
    /// </summary>
    private double _protectedMainContentScrollOffset;
    /// <summary>
    /// The end of a grace window during which scroll protection stays active after the open flag
    /// clears. Opening sets it 1400 ms ahead and closing sets it 700 ms ahead. MinValue means no
    /// window is active.
    /// </summary>
    private DateTimeOffset _mappingComboGuardUntilUtc = DateTimeOffset.MinValue;

    // -- Help sections with images --------------------------------------------
    private RCSHelpSection _mouseControlSection;
    /// <summary>
    /// These two fields and the one above are assigned by BuildHelpContent. LoadHelpImages uses
    /// them to attach images, so the constructor must call BuildHelpContent first.
    /// </summary>
    private RCSHelpSection _keyboardControlSection;
    private RCSHelpSection _buttonMappingSection;

    // -- Live row contexts ----------------------------------------------------
    // All dynamic card elements are recreated from scratch on BuildControllerCards().
    // These records are lightweight snapshots kept only for the current card-build session.

    private sealed record AxisCtx(
        int Index,
        Microsoft.UI.Xaml.Shapes.Rectangle Bar,
        Grid TrackGrid,
        TextBlock ValueLbl,
        ComboBox ActionCmb,
        ToggleSwitch InvertTgl,
        ComboBox SensCmb);

    /// <summary>
    /// Links a button's index to its live indicator dot and action combo, so UpdateLiveRows and
    /// RefreshAllCombos can reach them without rebuilding.
    /// </summary>
    private sealed record BtnCtx(
        int Index,
        Ellipse Dot,
        ComboBox ActionCmb);

    /// <summary>
    /// One context is created per controller card, in the order of _manager.Controllers at build
    /// time. Matching back to the live controller always goes through Guid, never through position.
    /// </summary>
    private sealed record CardLiveContext(
        string Guid,   // hardware instance GUID used to look up live data in the controller manager
        List<AxisCtx> Axes,
        List<BtnCtx> Buttons);

    /// <summary>
    /// Cleared and refilled by BuildControllerCards. It is read by UpdateLiveRows on each input
    /// update and by RefreshAllCombos after each mapping change.
    /// </summary>
    private readonly List<CardLiveContext> _liveContexts = new();

    /// <summary>
    /// Prevents a second ContentDialog from being shown while one is open, which WinUI does not
    /// allow. Both dialog paths set it before ShowAsync and reset it in finally.
    /// </summary>
    private bool _dialogOpen;

    // ---- Combo item data tag ------------------------------------------------
    private sealed record ComboItemData(string MainText, RCSControllerAction Action)
    {
        /// <summary>
        /// A record's default ToString lists every member. Overriding it gives just the label
        /// wherever the tag is turned into text.
        /// </summary>
        public override string ToString() => MainText;
    }

    // -- Constructor ----------------------------------------------------------
    public RCSMappingView(Action onBack)
    {
        // Must run before anything touches the named XAML elements used below.
        InitializeComponent();
        _onBack = onBack;
        // These two subscriptions are removed in OnBackButtonClick before _onBack runs.
        _manager.ControllersChanged += OnControllersChanged;
        _manager.InputUpdated += OnInputUpdated;
        // BuildHelpContent assigns the section fields that LoadHelpImages fills. LoadHelpImages is
        // async void, so the constructor continues without waiting for the images.
        BuildHelpContent();
        LoadHelpImages();
        // Lets the view cancel bring-into-view requests that would otherwise scroll the main
        // content while a combo dropdown is active.
        MainContentPanel.BringIntoViewRequested += OnMainContentBringIntoViewRequested;
        MainContentScroller.ViewChanged += OnMainContentScrollerViewChanged;
        // Builds the initial profile list and cards, and picks which panel is visible.
        Refresh();
    }

    /// <summary>
    /// Any controller change rebuilds the whole view, including reloading profiles, rather than
    /// patching individual cards.
    /// </summary>
    private void OnControllersChanged(object sender, EventArgs e) => Refresh();
    /// <summary>
    /// Updates only the elements that already exist. Nothing is rebuilt here, so this path never
    /// touches _liveContexts or the combos.
    /// </summary>
    private void OnInputUpdated(object sender, EventArgs e)
    {
        UpdatePreviewCanvas();
        UpdateLiveRows();
        UpdateStatusDots();
    }

    // =========================================================================
    // REFRESH
    // =========================================================================

    private void Refresh()
    {
        // Profiles are reloaded first so the list and compatibility badges reflect stored data.
        // BuildControllerCards then resets _liveContexts. Panel visibility is synced last, because
        // it depends on the current controller count.
        _manager.LoadProfiles();
        BuildProfileList();
        BuildControllerCards();
        SyncPanelVisibility();
    }

    /// <summary>
    /// When help is shown it hides both other panels. Otherwise exactly one of the empty-state
    /// panel and the main scroller is visible, depending on whether any controller is present.
    /// </summary>
    private void SyncPanelVisibility()
    {
        if (_helpVisible)
        {
            HelpPanel.Visibility = Visibility.Visible;
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            MainContentScroller.Visibility = Visibility.Collapsed;
            return;
        }
        HelpPanel.Visibility = Visibility.Collapsed;
        bool hasControllers = _manager.Controllers.Count > 0;
        EmptyStatePanel.Visibility = hasControllers ? Visibility.Collapsed : Visibility.Visible;
        MainContentScroller.Visibility = hasControllers ? Visibility.Visible : Visibility.Collapsed;
    }

    // =========================================================================
    // EVENT HANDLERS
    // =========================================================================

    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        // Detaching before _onBack keeps the manager's events from calling into this view once it
        // has been left.
        _manager.ControllersChanged -= OnControllersChanged;
        _manager.InputUpdated -= OnInputUpdated;
        _onBack();
    }
    private void OnHelpToggleClick(object sender, RoutedEventArgs e)
    {
        // Each time a panel is revealed, it is scrolled to the top without animation.
        _helpVisible = !_helpVisible;
        SyncPanelVisibility();
        if (_helpVisible)
        {
            HelpPanel?.ChangeView(null, 0, null, true);
        }
        else
        {
            MainContentScroller?.ChangeView(null, 0, null, true);
        }
    }
    /// <summary>
    /// Nothing is rebuilt here. Refresh runs when the manager raises ControllersChanged.
    /// </summary>
    private void OnRefreshControllersClick(object sender, RoutedEventArgs e) => _manager.RefreshControllers();

    // =========================================================================
    // PROFILE LIST (left column)
    // =========================================================================

    private void BuildProfileList()
    {
        // The list is always rebuilt from scratch, so every call reflects the current active
        // profile, rename state and unsaved flag.
        ProfileListPanel.Children.Clear();

        // With no profiles there is nothing to save, so the empty state also hides the editing
        // buttons.
        if (_manager.Profiles.Count == 0)
        {
            // Empty state
            var empty = new StackPanel
            {
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(20),
                MinHeight = 180
            };
            // The colour matches BrDim, but a separate brush instance is created.
            var icon = new FontIcon
            {
                Glyph = "\uE8F1",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 48,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 75, 241, 0)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            empty.Children.Add(icon);
            empty.Children.Add(new TextBlock
            {
                Text = "No Profiles Created",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 75, 241, 0)),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            empty.Children.Add(new TextBlock
            {
                Text = "Map your controls and create a new profile to get started",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.Normal,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 75, 241, 0)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            ProfileListPanel.Children.Add(empty);

            // Hide save buttons
            EditingButtonsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Rows follow the manager's Profiles order.
        foreach (var profile in _manager.Profiles)
            ProfileListPanel.Children.Add(MakeProfileRow(profile));

        // Save and save-as-new only make sense against an active profile, so those buttons are
        // shown only when one exists.
        EditingButtonsPanel.Visibility = _manager.ActiveProfile != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private UIElement MakeProfileRow(RCSControllerProfile profile)
    {
        // The active check compares Ids directly. The rename check compares string forms, because
        // _renamingProfileId stores the Id as a string.
        bool isActive = _manager.ActiveProfile?.Id == profile.Id;
        bool compatible = _manager.IsProfileFullyCompatible(profile);
        bool renaming = _renamingProfileId == profile.Id.ToString();

        // An active row gets the subtle fill and a stronger border, with alpha 77 instead of 26.
        var card = new Border
        {
            Background   = isActive ? BrSubtle : BrTransparent,
            CornerRadius = new CornerRadius(8),
            BorderBrush  = new SolidColorBrush(Windows.UI.Color.FromArgb(
                                isActive ? (byte)77 : (byte)26, 75, 241, 0)),
            BorderThickness = new Thickness(1),
            Padding      = new Thickness(14, 10, 14, 10),
            Margin       = new Thickness(0, 2, 0, 2)
        };

        // The star column holds the name or rename box, and the auto column holds the buttons at
        // the right.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // In rename mode the name text and badges are replaced by a text box pre-filled with the
        // current name.
        if (renaming)
        {
            // Editable name box
            var box = new TextBox
            {
                Style = (Style)Resources["HudTextBoxStyle"],
                Text = profile.Name,
                Width = 200,
                VerticalAlignment = VerticalAlignment.Center
            };
            var confirmBtn = MakeIconBtn("\uE73E", 15);
            // The new name is trimmed, and RenameProfile is skipped when it is empty. Either way
            // rename mode ends and the list is rebuilt. For example, entering "   " keeps the old
            // name and closes the box.
            confirmBtn.Click += (_, _) =>
            {
                var n = box.Text.Trim();
                if (!string.IsNullOrEmpty(n)) _manager.RenameProfile(profile, n);
                _renamingProfileId = null;
                BuildProfileList();
            };

            var nameRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            nameRow.Children.Add(box);
            nameRow.Children.Add(confirmBtn);
            Grid.SetColumn(nameRow, 0);
            row.Children.Add(nameRow);
        }
        else
        {
            var nameStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameStack.Children.Add(new TextBlock
            {
                Text = profile.Name,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = BrHudGreen,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Alphas 26, 51 and 38 give the three badges different strengths. Modified shows only
            // on the active row while the manager reports unsaved changes.
            if (compatible) nameStack.Children.Add(Badge("Compatible", 26));
            if (isActive) nameStack.Children.Add(Badge("Active", 51));
            if (_manager.HasUnsavedChanges && isActive) nameStack.Children.Add(Badge("Modified", 38));

            Grid.SetColumn(nameStack, 0);
            row.Children.Add(nameStack);
        }

        // Buttons
        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The edit button is hidden while renaming, because the confirm button takes its place.
        // Delete and Load stay in both modes.
        if (!renaming)
        {
            var editBtn = MakeIconBtn("\uE70F", 15);
            // Setting the id replaces any other row's rename state, so at most one row is
            // editable.
            editBtn.Click += (_, _) => { _renamingProfileId = profile.Id.ToString(); BuildProfileList(); };
            btns.Children.Add(editBtn);
        }

        var delBtn = MakeIconBtn("\uE74D", 15);
        // The delete handler is async because it awaits the confirmation dialog.
        delBtn.Click += async (_, _) =>
        {
            // A dialog needs the view's XamlRoot. A null root means the view is not in a live
            // tree, so the request is dropped.
            if (_dialogOpen || XamlRoot == null) return;
            _dialogOpen = true;
            // DefaultButton is Close, so pressing Enter cancels rather than deletes.
            var dlg = new ContentDialog
            {
                Title = "Delete Profile",
                Content = $"Delete \"{profile.Name}\"? This cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            try
            {
                var res = await dlg.ShowAsync();
                if (res == ContentDialogResult.Primary)
                {
                    // Refresh runs after deletion instead of only BuildProfileList, because
                    // removing a profile can change the active profile and the mappings shown on
                    // the cards.
                    _manager.DeleteProfile(profile);
                    Refresh();
                }
            }
            catch
            {
                // Dialog was dismissed abnormally (e.g. app closing) - safe to ignore
            }
            finally
            {
                // Reset in finally so a thrown or dismissed dialog does not leave deletes and
                // save-as-new blocked.
                _dialogOpen = false;
            }
        };
        btns.Children.Add(delBtn);

        var loadBtn = new Button
        {
            Style = (Style)Resources["HudButtonStyle"],
            FontSize = 13,
            Padding = new Thickness(12, 4, 12, 4),
            Content = new TextBlock { Text = "Load", Foreground = BrHudGreen }
        };
        loadBtn.Click += (_, _) =>
        {
            // Refresh rebuilds the cards after loading, so the combos, invert toggles and
            // sensitivity choices show the loaded profile's mappings.
            _manager.LoadProfile(profile);
            Refresh();
            Notify(NotifType.Success, $"Profile '{profile.Name}' loaded");
        };
        btns.Children.Add(loadBtn);

        Grid.SetColumn(btns, 1);
        row.Children.Add(btns);
        card.Child = row;
        return card;
    }

    // =========================================================================
    // CREATE PROFILE
    // =========================================================================

    private void OnCreateProfileClick(object sender, RoutedEventArgs e)
    {
        // The checks run in order: empty name, then required mappings, then a duplicate name. Only
        // the first failure is reported.
        string name = ProfileNameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            Notify(NotifType.Error, "Enter a profile name first");
            return;
        }

        // Validate required controls using comprehensive mapping check
        var missing = new List<string>();
        // Each required control is satisfied either by an axis mapping or by both buttons of its
        // pair. For example, X counts as mapped with only MainPointerLeft and MainPointerRight on
        // buttons, but not with MainPointerLeft alone.
        bool mainXMapped = _manager.IsActionMapped(RCSControllerAction.MainPointerHorizontal)
                        || (_manager.IsButtonMapped(RCSControllerAction.MainPointerLeft) &&
                            _manager.IsButtonMapped(RCSControllerAction.MainPointerRight));
        bool mainYMapped = _manager.IsActionMapped(RCSControllerAction.MainPointerVertical)
                        || (_manager.IsButtonMapped(RCSControllerAction.MainPointerUp) &&
                            _manager.IsButtonMapped(RCSControllerAction.MainPointerDown));
        bool horizMapped = _manager.IsActionMapped(RCSControllerAction.HorizontalPointerAxis)
                        || (_manager.IsButtonMapped(RCSControllerAction.HorizontalPointerLeft) &&
                            _manager.IsButtonMapped(RCSControllerAction.HorizontalPointerRight));

        // Every missing control is reported at once. With nothing mapped the message lists all
        // three names, comma-separated.
        if (!mainXMapped) missing.Add("Main X-Axis");
        if (!mainYMapped) missing.Add("Main Y-Axis");
        if (!horizMapped) missing.Add("Horizontal Control");

        if (missing.Count > 0)
        {
            Notify(NotifType.Error, $"Map required controls first: {string.Join(", ", missing)}");
            return;
        }

        // The comparison ignores case, so "Alpha" is rejected when "alpha" exists.
        if (_manager.Profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Notify(NotifType.Warning, $"A profile named '{name}' already exists");
            return;
        }

        // The text box is cleared only after a successful create, so a rejected name stays for the
        // user to edit.
        _manager.CreateProfile(name);
        ProfileNameTextBox.Text = string.Empty;
        Refresh();
        Notify(NotifType.Success, $"Profile '{name}' created");
    }

    /// <summary>
    /// The list is rebuilt after saving so the Modified badge reflects the manager's new state.
    /// </summary>
    private void OnSaveChangesClick(object sender, RoutedEventArgs e)
    {
        if (_manager.ActiveProfile == null) { Notify(NotifType.Error, "No active profile to save"); return; }
        _manager.SaveProfileChanges();
        BuildProfileList();
        Notify(NotifType.Success, "Changes saved");
    }

    /// <summary>
    /// Async void event handler that shares the _dialogOpen guard with the delete dialog.
    /// </summary>
    private async void OnSaveAsNewClick(object sender, RoutedEventArgs e)
    {
        if (_dialogOpen || XamlRoot == null) return;
        _dialogOpen = true;
        var tb = new TextBox
        {
            Style = (Style)Resources["HudTextBoxStyle"],
            PlaceholderText = "New Profile Name"
        };
        // Hidden until validation fails; it shows the reason inside the dialog rather than as a
        // banner.
        var errorLbl = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 96, 96)),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        var content = new StackPanel { Spacing = 8, MinWidth = 260 };
        content.Children.Add(tb);
        content.Children.Add(errorLbl);
        var dlg = new ContentDialog
        {
            Title = "Save As New Profile",
            Content = content,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };
        // Validation runs inside PrimaryButtonClick. Setting args.Cancel keeps the dialog open
        // with the error shown, so ShowAsync only returns Primary for a non-empty, unused name.
        // Unlike OnCreateProfileClick, required mappings are not checked here.
        dlg.PrimaryButtonClick += (_, args) =>
        {
            string name = tb.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                errorLbl.Text = "Please enter a profile name.";
                errorLbl.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            if (_manager.Profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                errorLbl.Text = $"A profile named \"{name}\" already exists. Please choose a different name.";
                errorLbl.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            else
            {
                errorLbl.Visibility = Visibility.Collapsed;
            }
        };
        try
        {
            // The name is read again from the box; the PrimaryButtonClick check has already
            // accepted it.
            var res = await dlg.ShowAsync();
            if (res == ContentDialogResult.Primary)
            {
                string name = tb.Text.Trim();
                _manager.SaveAsNewProfile(name);
                Refresh();
                Notify(NotifType.Success, $"Saved as '{name}'");
            }
        }
        catch
        {
            // Dialog was dismissed abnormally - safe to ignore
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    // =========================================================================
    // CONTROLLER CARDS (centre column)
    // =========================================================================

    private void BuildControllerCards()
    {
        // Contexts are cleared together with the panel, so no context refers to controls that are
        // no longer shown.
        _liveContexts.Clear();
        ControllersSectionPanel.Children.Clear();

        // The empty state is handled by SyncPanelVisibility, so with no controllers the panel is
        // simply left empty.
        if (_manager.Controllers.Count == 0)
        {
            return;
        }

        foreach (var ctrl in _manager.Controllers)
        {
            // Each card and its context are added in step, keeping _liveContexts in controller
            // order.
            var (card, liveCtx) = BuildCard(ctrl);
            _liveContexts.Add(liveCtx);
            ControllersSectionPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Assembles one controller card: a header with the connection label, the name and an expand
    /// button, a divider, and a collapsible two-column grid of button and axis rows. It returns the
    /// card together with the context used for live updates.
    /// </summary>
    private (UIElement card, CardLiveContext liveCtx) BuildCard(RCSLiveController ctrl)
    {
        var axisCtxList = new List<AxisCtx>();
        var btnCtxList = new List<BtnCtx>();

        // ------ Axes column ---------------------------------------------------
        var axesStack = new StackPanel { Spacing = 8 };
        axesStack.Children.Add(Heading("Axes", 17));
        // Each axis row also yields an AxisCtx holding the bar, label and inputs that later
        // updates need.
        foreach (var axis in ctrl.Axes)
        {
            var (row, ctx) = BuildAxisRow(ctrl, axis);
            axisCtxList.Add(ctx);
            axesStack.Children.Add(row);
        }

        // ------ Buttons column ------------------------------------------------
        var btnsStack = new StackPanel { Spacing = 8 };
        btnsStack.Children.Add(Heading("Buttons", 17));
        foreach (var btn in ctrl.Buttons)
        {
            var (row, ctx) = BuildButtonRow(ctrl, btn);
            btnCtxList.Add(ctx);
            btnsStack.Children.Add(row);
        }

        // Buttons on the left, axes on the right, in one two-column grid.
        var twoColGrid = new Grid();
        twoColGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        twoColGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetColumn(btnsStack, 0);
        btnsStack.Margin = new Thickness(0, 0, 8, 0);
        twoColGrid.Children.Add(btnsStack);

        Grid.SetColumn(axesStack, 1);
        axesStack.Margin = new Thickness(8, 0, 0, 0);
        twoColGrid.Children.Add(axesStack);

        // Wrap the two-column grid in a container that can be toggled
        var twoColWrap = new StackPanel { Spacing = 0 };
        twoColWrap.Children.Add(twoColGrid);

        // Expand / collapse toggle: restore last-used state for this controller
        bool startExpanded = _manager.GetControllerExpanded(ctrl.HardwareGuid);
        // The stored expanded state, keyed by HardwareGuid, is copied onto the live controller so
        // the toggle below flips from the same value it started with.
        ctrl.IsExpanded = startExpanded;
        twoColWrap.Visibility = startExpanded ? Visibility.Visible : Visibility.Collapsed;

        var chevronIcon = new FontIcon
        {
            Glyph = startExpanded ? "\uE70E" : "\uE70D",   // ChevronUp / ChevronDown
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = BrNavy,
            Margin = new Thickness(0, 0, 4, 0)
        };
        var expandLbl = new TextBlock
        {
            Text = startExpanded ? "Collapse" : "Expand",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = BrNavy
        };
        var expandContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        expandContent.Children.Add(chevronIcon);
        expandContent.Children.Add(expandLbl);

        var expandBtn = new Button
        {
            Background = BrHudGreen,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 6, 12, 6),
            Content = expandContent,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The toggle flips the state, stores it in the manager under the hardware GUID, and
        // updates the wrapper, chevron and label together. A later rebuild therefore opens the
        // card the same way.
        expandBtn.Click += (_, _) =>
        {
            ctrl.IsExpanded = !ctrl.IsExpanded;
            _manager.SetControllerExpanded(ctrl.HardwareGuid, ctrl.IsExpanded);   // persist
            twoColWrap.Visibility = ctrl.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            chevronIcon.Glyph = ctrl.IsExpanded ? "\uE70E" : "\uE70D";
            expandLbl.Text = ctrl.IsExpanded ? "Collapse" : "Expand";
        };

        // Header row: connection state left, name centre, Expand button right
        var headerRow = new Grid();
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The dot and "Connected" text are fixed here; UpdateLiveRows does not change them.
        var connStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var connDot = new Ellipse { Width = 8, Height = 8, Fill = BrHudGreen, VerticalAlignment = VerticalAlignment.Center };
        connStack.Children.Add(connDot);
        connStack.Children.Add(new TextBlock { Text = "Connected", FontFamily = new FontFamily("Segoe UI"), FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = BrHudGreen, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(connStack, 0); headerRow.Children.Add(connStack);
        var nameLbl = new TextBlock { Text = ctrl.Name, FontFamily = new FontFamily("Segoe UI"), FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = BrHudGreen, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(nameLbl, 1); headerRow.Children.Add(nameLbl);
        Grid.SetColumn(expandBtn, 2); headerRow.Children.Add(expandBtn);
        var ctrlDivider = new Microsoft.UI.Xaml.Shapes.Rectangle {
            Fill   = new SolidColorBrush(Windows.UI.Color.FromArgb(77, 75, 241, 0)),
            Height = 1,
            Margin = new Thickness(0, 8, 0, 8),
        };
        var cardContent = new StackPanel { Padding = new Thickness(20) };
        cardContent.Children.Add(headerRow);
        cardContent.Children.Add(ctrlDivider);
        cardContent.Children.Add(twoColWrap);

        // The card is a 2 px border at half-opacity green around the content stack.
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 75, 241, 0)),
            BorderThickness = new Thickness(2),
            Background = BrTransparent,
            Child = cardContent
        };

        // The context stores the hardware GUID rather than the controller object, and each update
        // looks the controller up again by that GUID.
        return (card, new CardLiveContext(ctrl.HardwareGuid, axisCtxList, btnCtxList));
    }

    /// <summary>
    /// Builds one axis row: a name with an optional Trigger badge and a value label, a bar over a
    /// track with a centre mark, scale labels, the action combo, and an invert toggle and
    /// sensitivity combo on one line.
    /// </summary>
    private (UIElement row, AxisCtx ctx) BuildAxisRow(RCSLiveController ctrl, RCSLiveAxis axis)
    {
        // ----- Track + fill bar ---------------------------------------------
        var track = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = BrSubtle, Height = 12, RadiusX = 6, RadiusY = 6 };
        // Left alignment makes the fill grow from the track's left edge as UpdateLiveRows widens
        // it.
        var fill = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = BrHudGreen, Height = 12, HorizontalAlignment = HorizontalAlignment.Left, Width = 0, RadiusX = 6, RadiusY = 6 };  // starts at 0, live-updated
        var center = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = BrDim, Width = 2, HorizontalAlignment = HorizontalAlignment.Center };

        // All three shapes share one grid cell and are drawn in insertion order: the track, then
        // the fill over it, then the 2 px centre mark on top.
        var trackGrid = new Grid { Height = 12 };
        trackGrid.Children.Add(track);
        trackGrid.Children.Add(fill);
        trackGrid.Children.Add(center);

        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        nameRow.Children.Add(new TextBlock { Text = axis.Name, FontFamily = new FontFamily("Segoe UI"), FontSize = 13, Foreground = BrHudGreen, VerticalAlignment = VerticalAlignment.Center });
        if (axis.IsTrigger)
            nameRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock { Text = "Trigger", FontFamily = new FontFamily("Segoe UI"), FontSize = 11, Foreground = BrDim },
                VerticalAlignment = VerticalAlignment.Center,
            });
        Grid.SetColumn(nameRow, 0); topRow.Children.Add(nameRow);

        // Placeholder until the first input update writes the real percentage.
        var valueLbl = new TextBlock { Text = "Value: 0.0%", FontFamily = new FontFamily("Segoe UI"), FontSize = 11, Foreground = BrDim, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valueLbl, 2);
        topRow.Children.Add(valueLbl);

        // The star columns between the labels push -100%, 0% and +100% to the left, centre and
        // right edges.
        var col = new Grid { Margin = new Thickness(4, 4, 4, 0) };
        col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var minLbl = new TextBlock { Text = "-100%", FontFamily = new FontFamily("Segoe UI"), FontSize = 10, Foreground = BrDim };
        var midLbl = new TextBlock { Text = "0%", FontFamily = new FontFamily("Segoe UI"), FontSize = 10, Foreground = BrDim };
        var maxLbl = new TextBlock { Text = "+100%", FontFamily = new FontFamily("Segoe UI"), FontSize = 10, Foreground = BrDim };
        Grid.SetColumn(minLbl, 0);
        Grid.SetColumn(midLbl, 2);
        Grid.SetColumn(maxLbl, 4);
        col.Children.Add(minLbl);
        col.Children.Add(midLbl);
        col.Children.Add(maxLbl);

        // The dropdown guard is wired, the combo filled, and only then SelectionChanged attached.
        // The initial selection made while filling therefore does not call OnAxisActionChanged and
        // does not mark the profile as modified.
        var actionCmb = new ComboBox { Style = (Style)Resources["HudComboBoxStyle"], Width = 360, Height = 32, HorizontalAlignment = HorizontalAlignment.Center };
        WireMappingComboBox(actionCmb);
        FillAxisCombo(actionCmb, ctrl, axis);
        // The (string, int) tuple is read back by the handlers through the ITuple pattern to find
        // this axis again.
        actionCmb.Tag = (ctrl.HardwareGuid, axis.Index);
        actionCmb.SelectionChanged += OnAxisActionChanged;

        // IsOn is set before Toggled is attached, so showing the stored value does not count as a
        // change.
        var invertToggle = new ToggleSwitch
        {
            Style = (Style)Resources["HudToggleStyle"],
            IsOn = axis.IsInverted,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = (ctrl.HardwareGuid, axis.Index),
        };
        invertToggle.Toggled += OnAxisInvertToggled;

        // Also wired to the dropdown guard, so opening it does not move the main scroller.
        var sensCmb = new ComboBox { Style = (Style)Resources["HudComboBoxStyle"], Width = 70, Height = 32,  VerticalAlignment = VerticalAlignment.Center, };
        WireMappingComboBox(sensCmb);
        // Each option is selected if it lies within 0.001 of the axis sensitivity, which tolerates
        // floating-point drift. For example, a stored 1.2500001 still selects "1.25x".
        foreach (var (label, val) in SensOptions)
        {
            var item = new ComboBoxItem { Content = label, Tag = val };
            sensCmb.Items.Add(item);
            if (Math.Abs(val - axis.Sensitivity) < 0.001) sensCmb.SelectedItem = item;
        }
        // With no match, such as a stored 0.8, index 3 (1.0x) is shown. Because the handler is
        // attached afterwards, axis.Sensitivity itself is not changed.
        if (sensCmb.SelectedItem == null && sensCmb.Items.Count >= 4) sensCmb.SelectedIndex = 3;   // default 1.0x

        sensCmb.Tag = (ctrl.HardwareGuid, axis.Index);
        sensCmb.SelectionChanged += OnAxisSensChanged;

        // Fixed at 360 to line up under the action combo. The star middle column pushes invert to
        // the left and sensitivity to the right.
        var bottomRow = new Grid
        {
            Margin              = new Thickness(0, 4, 0, 0),
            Height              = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width               = 360,   // same width as the action combo above
        };

        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var invertRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        invertRow.Children.Add(new TextBlock
        {
            Text              = "Invert",
            FontFamily        = new FontFamily("Segoe UI"),
            FontSize          = 13,
            Foreground        = BrHudGreen,
            VerticalAlignment = VerticalAlignment.Center,
        });
        invertRow.Children.Add(invertToggle);
        Grid.SetColumn(invertRow, 0);
        bottomRow.Children.Add(invertRow);

        var sensRow = new StackPanel
        {
            Orientation       = Orientation.Horizontal,
            Spacing           = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sensRow.Children.Add(new TextBlock
        {
            Text              = "Sensitivity",
            FontFamily        = new FontFamily("Segoe UI"),
            FontSize          = 13,
            Foreground        = BrHudGreen,
            VerticalAlignment = VerticalAlignment.Center,
        });
        sensRow.Children.Add(sensCmb);
        Grid.SetColumn(sensRow, 2);
        bottomRow.Children.Add(sensRow);

        // The children are stacked top to bottom in the order added.
        var storyPanel = new StackPanel { Spacing = 6, Padding = new Thickness(12) };
        storyPanel.Children.Add(topRow);
        storyPanel.Children.Add(trackGrid);
        storyPanel.Children.Add(col);
        storyPanel.Children.Add(actionCmb);
        storyPanel.Children.Add(bottomRow);

        // MinHeight keeps axis rows a similar height whether or not the Trigger badge is present.
        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0)),
            BorderThickness = new Thickness(1),
            Background = BrCard,
            Child = storyPanel,
            MinHeight = 160,
        };

        return (row, new AxisCtx(axis.Index, fill, trackGrid, valueLbl, actionCmb, invertToggle, sensCmb));
    }

    /// <summary>
    /// Builds one button row: a press indicator dot, the button name, and an action combo pushed to
    /// the right. It follows the same wiring order as the axis rows.
    /// </summary>
    private (UIElement row, BtnCtx ctx) BuildButtonRow(RCSLiveController ctrl, RCSLiveButton btn)
    {
        // The dot starts subtle; UpdateLiveRows turns it green while the button is pressed.
        var dot = new Ellipse { Width = 8, Height = 8, Fill = BrSubtle, VerticalAlignment = VerticalAlignment.Center };
        var nameLbl = new TextBlock { Text = btn.Name, FontFamily = new FontFamily("Segoe UI"), FontSize = 13,  Foreground = BrHudGreen, VerticalAlignment = VerticalAlignment.Center };

        var actionCmb = new ComboBox { Style = (Style)Resources["HudComboBoxStyle"], MinWidth = 200, Height = 32, HorizontalAlignment = HorizontalAlignment.Right };
        WireMappingComboBox(actionCmb);
        FillButtonCombo(actionCmb, ctrl, btn);
        actionCmb.Tag = (ctrl.HardwareGuid, btn.Index);
        // As with the axis combo, SelectionChanged is attached after filling so the initial
        // selection does not change the mapping.
        actionCmb.SelectionChanged += OnButtonActionChanged;

        // Column 2 is an empty star column that pushes the combo to the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(nameLbl, 1);
        Grid.SetColumn(actionCmb, 3);
        dot.Margin = new Thickness(0, 0, 12, 0);
        nameLbl.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(dot);
        grid.Children.Add(nameLbl);
        grid.Children.Add(actionCmb);

        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0)),
            BorderThickness = new Thickness(1),
            Background = BrCard,
            Child = grid,
            Padding = new Thickness(12),
            MinHeight = 44,
        };

        return (row, new BtnCtx(btn.Index, dot, actionCmb));
    }

    // =========================================================================
    // COMBO FILLING
    // =========================================================================

    private void FillAxisCombo(ComboBox cmb, RCSLiveController ctrl, RCSLiveAxis axis)
    {
        // The combo is rebuilt from scratch. Index 0 is always Unassigned, and the other items
        // follow the order of AllAxisActions.
        cmb.Items.Clear();

        cmb.Items.Add(CreateComboItem("Unassigned", RCSControllerAction.Unassigned, ComboItemType.Normal));

        // For each action, every controller's axes are searched for one that already holds it,
        // other than the axis this combo belongs to. The first match across all controllers is
        // used; despite the variable name, it is not limited to this controller.
        foreach (var action in RCSControllerActionExtensions.AllAxisActions)
        {
            string displayName = action.GetDisplayName();

            // Determine status
            ComboItemType type = ComboItemType.Normal;
            string secondary = null;

            RCSLiveAxis mappedOnThisController = null;
            foreach (var c in _manager.Controllers)
            {
                foreach (var a in c.Axes)
                {
                    if (a.MappedAction == action)
                    {
                        // The combo's own axis is skipped so its current mapping is not labelled
                        // as used.
                        if (a.Index != axis.Index || c.HardwareGuid != ctrl.HardwareGuid)
                        {
                            mappedOnThisController = a;
                            break;
                        }
                    }
                }
                if (mappedOnThisController != null) break;
            }
            // A null result means no button holds the action.
            string buttonMapping = _manager.GetButtonMappingInfo(action);

            // An axis conflict takes precedence over a button conflict. If axis A holds the action
            // and a button also holds it, the item shows "Used by A" rather than "Will unassign".
            if (mappedOnThisController != null)
            {
                type = ComboItemType.UsedBy;
                secondary = $"Used by {mappedOnThisController.Name}";
            }
            else if (buttonMapping != null)
            {
                type = ComboItemType.WillUnassign;
                secondary = $"Will unassign {buttonMapping}";
            }

            cmb.Items.Add(CreateComboItem(displayName, action, type, secondary));
        }

        // Select current
        foreach (ComboBoxItem item in cmb.Items)
        {
            // The item whose action equals the axis mapping is selected. If none matches, index 0
            // (Unassigned) is shown, but the axis model is left unchanged.
            if (item.Tag is ComboItemData data && data.Action == axis.MappedAction)
            {
                cmb.SelectedItem = item;
                break;
            }
        }

        if (cmb.SelectedItem == null)
            cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Mirrors FillAxisCombo, but the precedence is reversed: an axis holding the action wins over
    /// another button holding it.
    /// </summary>
    private void FillButtonCombo(ComboBox cmb, RCSLiveController ctrl, RCSLiveButton btn)
    {
        cmb.Items.Clear();

        cmb.Items.Add(CreateComboItem("Unassigned", RCSControllerAction.Unassigned, ComboItemType.Normal));

        foreach (var action in RCSControllerActionExtensions.AllButtonActions)
        {
            string displayName = action.GetDisplayName();
            ComboItemType type = ComboItemType.Normal;
            string secondary = null;

            // A null result means no axis holds this action.
            string mappedAxisName = _manager.GetAxisMappingInfo(action);

            // Check if this action is mapped on any other button across all controllers
            RCSLiveButton mappedOnThisController = null;
            foreach (var c in _manager.Controllers)
            {
                foreach (var b in c.Buttons)
                {
                    if (b.MappedAction == action)
                    {
                        if (b.Index != btn.Index || c.HardwareGuid != ctrl.HardwareGuid)
                        {
                            mappedOnThisController = b;
                            break;
                        }
                    }
                }
                if (mappedOnThisController != null) break;
            }
            // For example, when the action is on an axis and on another button, the item reads
            // "Used by axis: …", not "Mapped".
            if (mappedAxisName != null)
            {
                type = ComboItemType.UsedBy;
                secondary = $"Used by axis: {mappedAxisName}";
            }
            else if (mappedOnThisController != null)
            {
                type = ComboItemType.Mapped;
                secondary = "Mapped";
            }

            cmb.Items.Add(CreateComboItem(displayName, action, type, secondary));
        }

        // Select current
        foreach (ComboBoxItem item in cmb.Items)
        {
            // As with axes, an action absent from the list falls back to showing Unassigned
            // without touching the button's mapping.
            if (item.Tag is ComboItemData data && data.Action == btn.MappedAction)
            {
                cmb.SelectedItem = item;
                break;
            }
        }

        if (cmb.SelectedItem == null)
            cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// The action travels in the item's Tag as ComboItemData, which the SelectionChanged handlers
    /// read back. The content is a four-column grid: the name, a star spacer, an optional note in
    /// parentheses, and an optional icon.
    /// </summary>
    private ComboBoxItem CreateComboItem(string mainText, RCSControllerAction action, ComboItemType type, string secondaryText = null)
    {
        var data = new ComboItemData(mainText, action);
        var item = new ComboBoxItem { Tag = data };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameBlock = new TextBlock
        {
            Text = mainText,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = type == ComboItemType.Mapped ? BrDim : BrHudGreen,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameBlock, 0);
        grid.Children.Add(nameBlock);

        // The note and icon appear only when secondary text is given. A Normal item with secondary
        // text would get the note but no icon, because its glyph is empty.
        if (!string.IsNullOrEmpty(secondaryText))
        {
            var infoText = new TextBlock
            {
                Text = $"({secondaryText})",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Foreground = BrDim,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 4, 0)
            };
            Grid.SetColumn(infoText, 2);
            grid.Children.Add(infoText);

            string iconGlyph = type switch
            {
                ComboItemType.WillUnassign => "\uE895",
                ComboItemType.UsedBy => "\uE895",
                ComboItemType.Mapped => "\uE7BA",
                _ => ""
            };

            if (!string.IsNullOrEmpty(iconGlyph))
            {
                var icon = new FontIcon
                {
                    Glyph = iconGlyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Foreground = BrDim,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(icon, 3);
                grid.Children.Add(icon);
            }
        }

        item.Content = grid;
        return item;
    }

    /// <summary>
    /// SelectionChanged is detached while each combo is refilled. Clearing the items and setting
    /// SelectedItem raise that event, which would otherwise write the mapping again and call this
    /// method recursively.
    /// </summary>
    private void RefreshAllCombos()
    {
        foreach (var live in _liveContexts)
        {
            // Contexts whose controller has gone are skipped, and so are rows whose axis or button
            // index no longer exists.
            var ctrl = _manager.Controllers.FirstOrDefault(c => c.HardwareGuid == live.Guid);
            if (ctrl == null) continue;
            foreach (var ac in live.Axes)
            {
                var axis = ctrl.Axes.FirstOrDefault(a => a.Index == ac.Index);
                if (axis == null) continue;
                ac.ActionCmb.SelectionChanged -= OnAxisActionChanged;
                FillAxisCombo(ac.ActionCmb, ctrl, axis);
                ac.ActionCmb.SelectionChanged += OnAxisActionChanged;
            }
            foreach (var bc in live.Buttons)
            {
                var btn = ctrl.Buttons.FirstOrDefault(b => b.Index == bc.Index);
                if (btn == null) continue;
                bc.ActionCmb.SelectionChanged -= OnButtonActionChanged;
                FillButtonCombo(bc.ActionCmb, ctrl, btn);
                bc.ActionCmb.SelectionChanged += OnButtonActionChanged;
            }
        }
    }

    // =========================================================================
    // ACTION CHANGED HANDLERS
    // =========================================================================

    private void OnAxisActionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null while Items.Clear runs, so this first guard also ignores events
        // raised during a refill.
        if (sender is not ComboBox cmb || cmb.SelectedItem is not ComboBoxItem item) return;
        // Events without the (guid, index) tag, or with a tag of the wrong shape, are ignored.
        if (cmb.Tag is not ITuple { Length: 2 } t || t[0] is not string guid || t[1] is not int idx) return;
        if (item.Tag is not ComboItemData data) return;

        var action = data.Action;
        var axis = FindAxis(guid, idx);
        // The axis is looked up again by GUID and index. If the controller has disappeared since
        // the card was built, the change is dropped.
        if (axis == null) return;

        // Both manager calls run before the assignment, so whatever they change is done before
        // this axis takes the action. Unassigned also goes through them.
        _manager.ClearConflicts(action);
        _manager.ClearDuplicateAxisAction(action);
        axis.MappedAction = action;
        // This flag drives the Modified badge that BuildProfileList draws on the active profile.
        _manager.HasUnsavedChanges = true;

        // Refilling every combo and rebuilding the profile list changes layout. Running them
        // inside PreserveMainContentScroll keeps the scroller at its current offset.
        PreserveMainContentScroll(() =>
        {
            RefreshAllCombos();
            UpdateStatusDots();
            BuildProfileList();
        });
    }

    /// <summary>
    /// Only the profile list is rebuilt, so the Modified badge appears. Inversion is not shown in
    /// any combo, so the combos are left as they are.
    /// </summary>
    private void OnAxisInvertToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch ts) return;
        if (ts.Tag is not ITuple { Length: 2 } t || t[0] is not string guid || t[1] is not int idx) return;

        var axis = FindAxis(guid, idx);
        if (axis == null) return;

        axis.IsInverted = ts.IsOn;
        _manager.HasUnsavedChanges = true;
        PreserveMainContentScroll(BuildProfileList);
    }

    private void OnAxisSensChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox cmb || cmb.SelectedItem is not ComboBoxItem item) return;
        if (cmb.Tag is not ITuple { Length: 2 } t || t[0] is not string guid || t[1] is not int idx) return;
        // Sensitivity items carry their multiplier as a double Tag; any other tag is ignored.
        if (item.Tag is not double val) return;

        var axis = FindAxis(guid, idx);
        if (axis == null) return;

        axis.Sensitivity = val;
        _manager.HasUnsavedChanges = true;
        PreserveMainContentScroll(BuildProfileList);
    }

    /// <summary>
    /// Same flow as OnAxisActionChanged, but it clears duplicate button actions instead of
    /// duplicate axis actions before assigning.
    /// </summary>
    private void OnButtonActionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox cmb || cmb.SelectedItem is not ComboBoxItem item) return;
        if (cmb.Tag is not ITuple { Length: 2 } t || t[0] is not string guid || t[1] is not int idx) return;
        if (item.Tag is not ComboItemData data) return;

        var action = data.Action;
        var btn = FindButton(guid, idx);
        if (btn == null) return;

        _manager.ClearConflicts(action);
        _manager.ClearDuplicateButtonAction(action);
        btn.MappedAction = action;
        _manager.HasUnsavedChanges = true;

        PreserveMainContentScroll(() =>
        {
            RefreshAllCombos();
            UpdateStatusDots();
            BuildProfileList();
        });
    }

    /// <summary>
    /// Returns the axis with the given index on the first controller with that GUID, or null if
    /// either is missing.
    /// </summary>
    private RCSLiveAxis FindAxis(string guid, int idx)
    {
        var ctrl = _manager.Controllers.FirstOrDefault(c => c.HardwareGuid == guid);
        return ctrl?.Axes.FirstOrDefault(a => a.Index == idx);
    }

    /// <summary>
    /// Same lookup as FindAxis, over buttons instead of axes.
    /// </summary>
    private RCSLiveButton FindButton(string guid, int idx)
    {
        var ctrl = _manager.Controllers.FirstOrDefault(c => c.HardwareGuid == guid);
        return ctrl?.Buttons.FirstOrDefault(b => b.Index == idx);
    }

    // =========================================================================
    // LIVE UPDATE (called on InputUpdated event)
    // =========================================================================

    private void UpdatePreviewCanvas()
    {
        // Preview values are treated as percentages of the canvas. For example, MainPointerX 50
        // places the pointer's left edge at 273 of 546 pixels, and MainPointerY 50 places its top
        // at 167.5 of 335.
        var state = _manager.PreviewState;
        const double CanvasW = 546;
        const double MainAreaH = 335;
        double mainX = (state.MainPointerX / 100.0) * CanvasW;
        double mainY = (state.MainPointerY / 100.0) * MainAreaH;
        Canvas.SetLeft(MainPointerCanvas, mainX);
        Canvas.SetTop(MainPointerCanvas, mainY);

        // Subtracting 17.5, half of the 35 pixel clamp margin, centres the rudder rectangle on the
        // value. The clamp keeps it inside the canvas: 50 gives 255.5, 0 gives -17.5 clamped to 0,
        // and 100 gives 528.5 clamped to 511.
        double rudLeft = (state.HorizontalPointer / 100.0) * CanvasW - 17.5;
        Canvas.SetLeft(RudderPointerRect, Math.Clamp(rudLeft, 0, CanvasW - 35));
        Canvas.SetTop(RudderPointerRect, 339);
    }

    /// <summary>
    /// Walks the live contexts and updates each axis bar, value label and button dot from the
    /// controller's current values. Controllers or indexes that have vanished are skipped.
    /// </summary>
    private void UpdateLiveRows()
    {
        foreach (var live in _liveContexts)
        {
            var ctrl = _manager.Controllers.FirstOrDefault(c => c.HardwareGuid == live.Guid);
            if (ctrl == null) continue;

            foreach (var ac in live.Axes)
            {
                var axis = ctrl.Axes.FirstOrDefault(a => a.Index == ac.Index);
                if (axis == null) continue;

                // Compute display position fraction (0..1) and percentage value
                double pos, pct;
                // For triggers, the bar and the percentage both come from the 0..1 position. A
                // value of 0 gives 0.5 and 50%. An inverted trigger at -1 gives normalized 0,
                // position 1 and 100%.
                if (axis.IsTrigger)
                {
                    // Triggers report -1 at rest, +1 fully pulled.
                    // Convert to 0..1 range: (value + 1) / 2
                    double normalized = (axis.Value + 1.0) / 2.0;
                    pos = axis.IsInverted ? 1.0 - normalized : normalized;
                    pct = pos * 100.0;
                }
                else
                {
                    // Regular stick axes: value is -1..+1
                    pos = (axis.Value + 1.0) / 2.0;
                    if (axis.IsInverted) pos = 1.0 - pos;
                    pct = (axis.IsInverted ? -axis.Value : axis.Value) * 100.0;
                }
                ac.ValueLbl.Text = $"Value: {pct:F1}%";

                // fill grows from 0 upward to track width
                double trackW = Math.Max(ac.TrackGrid.ActualWidth > 0 ? ac.TrackGrid.ActualWidth : 200, 1);
                ac.Bar.Width = Math.Clamp(pos * trackW, 0, trackW);
            }

            foreach (var bc in live.Buttons)
            {
                var btn = ctrl.Buttons.FirstOrDefault(b => b.Index == bc.Index);
                if (btn == null) continue;
                // The dot shows green while pressed and subtle otherwise, so it mirrors the button
                // state on every update.
                bc.Dot.Fill = btn.Pressed ? BrHudGreen : BrSubtle;
            }
        }
    }

    // Status dots (dark/green) indicate which of the three required controls are mapped.
    private void UpdateStatusDots()
    {
        // The dots read the manager's preview flags rather than re-running the checks used in
        // OnCreateProfileClick.
        var state = _manager.PreviewState;
        StatusDotMainX.Fill = state.IsMainXAxisMapped ? BrHudGreen : BrSubtle;
        StatusDotMainY.Fill = state.IsMainYAxisMapped ? BrHudGreen : BrSubtle;
        StatusDotHorizontal.Fill = state.IsHorizontalAxisMapped ? BrHudGreen : BrSubtle;
    }

    // =========================================================================
    // HELP CONTENT
    // =========================================================================

    private void BuildHelpContent()
    {
        // Help is rebuilt from scratch, with sections in the order added. Three of them are kept
        // in fields so images can be attached later.
        HelpContent.Children.Clear();
        AddQuickStartSection();
        AddExpandableHelpSection("Understanding the Simulator",
            "Preview Window Elements:\n• Main Pointer (Circular Crosshair) - Represents stick movement\n• Horizontal Pointer (Rectangle) - Represents rudder control\n• Status Indicators - Show required control mappings\n\nRequired Controls:\n1. Main Pointer X-Axis (Left/Right)\n2. Main Pointer Y-Axis (Up/Down)\n3. Horizontal (Rudder) Control\n\nControl Types:\n• Analog Sticks/Axes - Smooth, variable control\n• Button Pairs - Fixed-speed directional control\n• Mixed - Combination of both types");
        AddExpandableHelpSection("Requirements",
            "To properly use the simulator with a controller(s), you must map:\n• Main Pointer X-Axis (Left/Right movement)\n• Main Pointer Y-Axis (Up/Down movement)\n• Horizontal (Rudder) Control\n\nThe preview window provides real-time feedback of your inputs, showing both the main pointer (circular crosshair) and rudder control (rectangular indicator).\n\nYou have ability to connect more than one controller to the computer. The simulator will automatically detect the controllers. This allows you to map the main pointer and rudder controls to separate devices. This is ideal if you intend to use a joystick for the main pointer and rudder pedals for the rudder control.");
        AddExpandableHelpSection("Setting Up Your Controller(s)",
            "1. Connect your game controller to your PC\n2. Map the main pointer controls:\n   • Use a joystick/analog stick for X and Y\n   • Or use button pairs (Left/Right, Up/Down)\n3. Map the rudder controls:\n   • Use a slider, trigger, or separate joystick\n   • Or use button pairs (Left/Right)\n4. Adjust sensitivity (0.25x to 2.0x) and invert if needed");
        _mouseControlSection = AddExpandableHelpSectionWithRef("Mouse Control Reference",
            "The mouse control system provides intuitive control over both the main Target (TGT) Pointer and Rudder TGT Pointer.\n\nMAIN TGT POINTER CONTROL:\n• Click and hold anywhere within the game window to activate pointer control\n• While holding, move your mouse to control the main TGT Pointer\n• The pointer's movement follows an inverse Y-axis configuration\n\nRUDDER TGT POINTER CONTROL:\n• Press and hold 'A' key to move the Rudder TGT Pointer left\n• Press and hold 'D' key to move the Rudder TGT Pointer right\n\nSee the diagram below for a visual reference.");
        _keyboardControlSection = AddExpandableHelpSectionWithRef("Keyboard Control Reference",
            "The keyboard control system offers precise digital control over both the main Target (TGT) Pointer and Rudder TGT Pointer.\n\nMAIN TGT POINTER CONTROL:\n• Use the arrow keys to control the main TGT Pointer\n• UP ARROW: Moves the pointer downward (inverse Y-axis)\n• DOWN ARROW: Moves the pointer upward (inverse Y-axis)\n• LEFT ARROW: Moves the pointer left\n• RIGHT ARROW: Moves the pointer right\n\nRUDDER TGT POINTER CONTROL:\n• Press and hold 'A' key to move the Rudder TGT Pointer left\n• Press and hold 'D' key to move the Rudder TGT Pointer right\n\nSee the diagram below for a visual reference.");
        AddExpandableHelpSection("Replicating TBAS Controls",
            "Remember: The goal is to replicate the feel of actual TBAS controls, regardless of your controller type.\n\nMain Stick - Main Pointer - (X-Axis):\n• Move stick LEFT → Pointer moves LEFT\n• Move stick RIGHT → Pointer moves RIGHT\n• Matches natural directional movement\n\nMain Stick - Main Pointer - (Y-Axis):\n• Default: Inverted like real aircraft controls\n• Pull BACK on stick → Pointer moves UP\n• Push FORWARD on stick → Pointer moves DOWN\n• Use the \"Invert\" toggle to change this behavior\n• Test your preference in the preview window\n\nRudder Pointer - (Horizontal Pointer Control - Rudder) - (X-Axis):\n• Ideal: Use actual rudder pedals\n• Right pedal → Horizontal pointer moves RIGHT\n• Left pedal → Horizontal pointer moves LEFT\n\nAlternative Rudder Controls:\n• Joystick twist axis\n• Slider or trigger\n• Separate analog stick\n• Button pairs");
        _buttonMappingSection = AddExpandableHelpSectionWithRef("Button Mapping Guide",
            "Button Pair Mapping Instructions:\n\nImportant Notes:\n• Each direction requires its own dedicated button\n• Both buttons in a pair must be mapped for proper control\n• Test button pairs in the preview window before saving\n• Can be combined with analog controls in the same profile\n\nMain Pointer Control:\n• X-Axis Buttons:\n    - Map one button to \"Main Pointer Left\"\n    - Map another button to \"Main Pointer Right\"\n• Y-Axis Buttons:\n    - Map one button to \"Main Pointer Up\"\n    - Map another button to \"Main Pointer Down\"\n\nHorizontal (Rudder) Control:\n• X-Axis Buttons:\n    - Map one button to \"Horizontal Pointer Left\"\n    - Map another button to \"Horizontal Pointer Right\"\n\nExample Setups:\n1. PS5 Game Controller:\n    - D-pad Left/Right → Main Pointer X-Axis\n    - D-pad Up/Down → Main Pointer Y-Axis\n    - Bumper Buttons → Horizontal Control");
        AddExpandableHelpSection("Creating Profiles",
            "Profiles allow you to:\n• Save multiple controller configurations\n• Quickly switch between different controllers\n• Share settings across sessions\n\nTo create a profile:\n1. Enter a unique profile name\n2. Configure your controller mappings\n3. Click \"Create Profile\" to save\n4. Use \"Load\" to switch between profiles");
        AddExpandableHelpSection("Activating Controller Profiles",
            "Before Starting the Simulator:\n• A controller profile MUST be activated\n• Activate a profile by clicking \"Load\" at the right hand side of the profile.\n• Look for the \"Active\" tag next to your profile\n• If no profile is active, the simulator controls won't respond\n\nManaging Profiles:\n• Edit: Click the pencil icon to rename profiles\n• Delete: Use the trash icon to remove unused profiles\n• Load: Press \"Load\" to activate a profile\n\nProfile Status:\n• \"Compatible\" - All mapped controls are available\n• \"Active\" - Profile is currently in use\n• Warning icon - Some mapped controls are missing");
        AddExpandableHelpSection("TBAS Practice Tips",
            "• Start with low sensitivity\n• Use preview window to perfect control\n• Practice coordinated movements");
        AddExpandableHelpSection("Troubleshooting",
            "Common issues and solutions:\n\nNo Controller Detected:\n• Check controller connection\n• Disconnect and reconnect\n• Verify controller drivers\n\nErratic Movement:\n• Lower sensitivity\n• Check axis mappings\n• Look for conflicting assignments\n\nProfile Issues:\n• Verify all required axes are mapped\n• Use unique profile names\n• Check for mapping conflicts");
    }

    /// <summary>
    /// Adds a non-expandable card with four numbered steps at the top of the help content.
    /// </summary>
    private void AddQuickStartSection()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 75, 241, 0)),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(new TextBlock
        {
            Text = "Quick Start",
            FontFamily = new FontFamily("Times New Roman"),
            FontSize = 28,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = BrHudGreen,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var steps = new[] { "Connect your controller", "Map main pointer X and Y axes", "Map horizontal rudder control", "Create a profile to save settings" };
        // Steps are shown 1-based inside circles of 28 px with a 14 px radius.
        for (int i = 0; i < steps.Length; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            var numBorder = new Border
            {
                Width = 28,
                Height = 28,
                BorderBrush = BrHudGreen,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = 20,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = BrHudGreen,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            row.Children.Add(numBorder);
            row.Children.Add(new TextBlock
            {
                Text = steps[i],
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 16,
                Foreground = BrHudGreen,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(row);
        }

        card.Child = stack;
        HelpContent.Children.Add(card);
    }

    private void AddExpandableHelpSection(string title, string content)
    {
        // Used for sections that never receive an image, so no reference is kept.
        HelpContent.Children.Add(new RCSHelpSection { Title = title, SectionContent = content, HorizontalAlignment = HorizontalAlignment.Stretch });
    }
    private RCSHelpSection AddExpandableHelpSectionWithRef(string title, string content)
    {
        // Returns the section so the caller can store it and LoadHelpImages can set its image
        // later.
        var sec = new RCSHelpSection { Title = title, SectionContent = content, HorizontalAlignment = HorizontalAlignment.Stretch };
        HelpContent.Children.Add(sec);
        return sec;
    }

    /// <summary>
    /// Each image loads in its own try block, so a failure on one does not stop the others. A null
    /// result or a null section field leaves that section without an image. Because the method is
    /// async void, these assignments can happen after the constructor returns.
    /// </summary>
    private async void LoadHelpImages()
    {
        try
        {
            var src = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/Mouse/rc_simulator_mouse_single_tgt_keyboard_explanation_image.png");
            if (src != null && _mouseControlSection != null) _mouseControlSection.ImageSource = src;
        }
        catch (Exception) { }

        try
        {
            var src = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/Keyboard/rc_simulator_keyboard_explanation_image.png");
            if (src != null && _keyboardControlSection != null) _keyboardControlSection.ImageSource = src;
        }
        catch (Exception) { }

        try
        {
            var src = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Diagrams/rc_button_mapping_instructions.png");
            if (src != null && _buttonMappingSection != null) _buttonMappingSection.ImageSource = src;
        }
        catch (Exception) { }
    }

    // =========================================================================
    // NOTIFICATIONS
    // =========================================================================

    private void Notify(NotifType type, string msg)
    {
        // Error also covers any unlisted type through the discard arm. Each call overwrites the
        // current message instead of queueing it.
        NotificationText.Text = msg;
        (string glyph, SolidColorBrush brush) = type switch
        {
            NotifType.Success => ("\uE73E", BrHudGreen),
            NotifType.Warning => ("\uE7BA", BrDim),
            _ => ("\uEA39", new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 96, 96)))
        };
        NotificationIcon.Glyph = glyph;
        NotificationBanner.BorderBrush = brush;
        NotificationBanner.Visibility = Visibility.Visible;
        _notificationTimer?.Stop();
        // A fresh 3 second timer is made for each message, so the banner hides 3 seconds after the
        // latest Notify.
        _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The tick hides the banner and stops the timer, so each message hides only once.
        _notificationTimer.Tick += (_, _) => { NotificationBanner.Visibility = Visibility.Collapsed; _notificationTimer?.Stop(); };
        _notificationTimer.Start();
    }

    /// <summary>
    /// Stopping the timer keeps a pending tick from running after the user has already closed the
    /// banner.
    /// </summary>
    private void OnDismissNotificationClick(object sender, RoutedEventArgs e)
    {
        _notificationTimer?.Stop();
        NotificationBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The wheel event is marked handled so the combo does not consume it, and the main scroller is
    /// moved instead. Each 120-unit notch moves 60 pixels: a delta of +240 lowers the offset by
    /// 120, scrolling toward the top.
    /// </summary>
    private void ComboBox_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Suppress combo box scroll wheel - scroll the main content instead
        e.Handled = true;
        int delta = e.GetCurrentPoint(null).Properties.MouseWheelDelta;
        if (delta == 0) return;
        double newOffset = MainContentScroller.VerticalOffset - (delta / 120.0) * 60;
        MainContentScroller.ChangeView(null, newOffset, null, false);
    }

    /// <summary>
    /// Applied to every action and sensitivity combo, so all of them share one dropdown-guard
    /// state.
    /// </summary>
    private void WireMappingComboBox(ComboBox comboBox)
    {
        comboBox.DropDownOpened += OnMappingComboDropDownOpened;
        comboBox.DropDownClosed += OnMappingComboDropDownClosed;
    }

    /// <summary>
    /// The offset is captured before the dropdown can move the scroller. It becomes both the value
    /// restored on close and the value that protection snaps back to. The open flag and a 1400 ms
    /// grace window start together.
    /// </summary>
    private void OnMappingComboDropDownOpened(object sender, object e)
    {
        _mappingComboProtectionToken++;
        _scrollOffsetBeforeComboDropDown = MainContentScroller.VerticalOffset;
        _protectedMainContentScrollOffset = _scrollOffsetBeforeComboDropDown;
        _mappingComboDropDownOpen = true;
        _mappingComboGuardUntilUtc = DateTimeOffset.UtcNow.AddMilliseconds(1400);
    }

    /// <summary>
    /// The current token is captured, a 700 ms grace window starts from the close, and the offset
    /// from before the open is restored. The open flag is cleared later by the deferred release.
    /// </summary>
    private void OnMappingComboDropDownClosed(object sender, object e)
    {
        int tokenAtClose = _mappingComboProtectionToken;
        _mappingComboGuardUntilUtc = DateTimeOffset.UtcNow.AddMilliseconds(700);
        RestoreMainContentScroll(_scrollOffsetBeforeComboDropDown);
        DeferMappingDropDownProtectionRelease(tokenAtClose);
    }

    /// <summary>
    /// A one-shot 140 ms timer clears the open flag only if no other dropdown opened since this
    /// close. For example, if A closes at token 5 and B opens, making it 6, the tick sees 5 ≠ 6 and
    /// leaves the flag set for B.
    /// </summary>
    private void DeferMappingDropDownProtectionRelease(int tokenAtClose)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(140);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (tokenAtClose == _mappingComboProtectionToken)
                _mappingComboDropDownOpen = false;
        };
        timer.Start();
    }

    /// <summary>
    /// Protection is active while a dropdown is open, or until the grace window set on open or
    /// close has passed.
    /// </summary>
    private bool IsMappingScrollProtectionActive()
    {
        if (_mappingComboDropDownOpen)
            return true;

        return DateTimeOffset.UtcNow < _mappingComboGuardUntilUtc;
    }

    /// <summary>
    /// Cancels bring-into-view requests, such as those from a focused combo or a rebuilt row, while
    /// protection or a restore is active, so the main content does not jump.
    /// </summary>
    private void OnMainContentBringIntoViewRequested(UIElement sender, BringIntoViewRequestedEventArgs args)
    {
        if (IsMappingScrollProtectionActive() || _restoringMainContentScroll)
            args.Handled = true;
    }

    /// <summary>
    /// A correction is made only when the scroll has settled, is not the view's own restore,
    /// happens while protection is active, and differs from the protected offset by at least 0.5
    /// px.
    /// </summary>
    private void OnMainContentScrollerViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        if (e.IsIntermediate)
            return;

        if (_restoringMainContentScroll)
            return;

        if (!IsMappingScrollProtectionActive())
            return;

        if (Math.Abs(MainContentScroller.VerticalOffset - _protectedMainContentScrollOffset) < 0.5)
            return;

        // The flag is cleared from a low-priority dispatcher item. If this correction's own
        // ViewChanged arrives before that item runs, it returns at the _restoringMainContentScroll
        // check instead of correcting again.
        _restoringMainContentScroll = true;
        MainContentScroller.ChangeView(null, _protectedMainContentScrollOffset, null, true);
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _restoringMainContentScroll = false;
        });
    }

    /// <summary>
    /// The offset is captured before the update runs, and the restore flag is set during it.
    /// Bring-into-view requests from rebuilt controls are therefore cancelled, and the scroller is
    /// then returned to where it was.
    /// </summary>
    private void PreserveMainContentScroll(Action update)
    {
        double targetOffset = MainContentScroller.VerticalOffset;
        _restoringMainContentScroll = true;
        update();
        RestoreMainContentScroll(targetOffset);
    }

    /// <summary>
    /// Restores the offset in two nested low-priority passes. The second ChangeView runs after the
    /// work queued by the first, so an offset disturbed by layout in between is corrected again.
    /// The restore flag clears only after the second pass, and the open flag also clears there when
    /// clearDropDownState is true.
    /// </summary>
    private void RestoreMainContentScroll(double targetOffset, bool clearDropDownState = false)
    {
        _restoringMainContentScroll = true;
        _protectedMainContentScrollOffset = targetOffset;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            MainContentScroller.ChangeView(null, targetOffset, null, true);
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                MainContentScroller.ChangeView(null, targetOffset, null, true);
                _restoringMainContentScroll = false;
                if (clearDropDownState)
                    _mappingComboDropDownOpen = false;
            });
        });
    }

    // =========================================================================
    // UI HELPERS
    // =========================================================================

    private static TextBlock Heading(string text, int size) => new TextBlock
    {
        Text = text,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = BrHudGreen,
    };

    /// <summary>
    /// Builds a button from the view's HudIconButtonStyle resource, so it needs that resource
    /// present when called.
    /// </summary>
    private Button MakeIconBtn(string glyph, int size)
    {
        var b = new Button { Style = (Style)Resources["HudIconButtonStyle"] };
        b.Content = new FontIcon { Glyph = glyph, FontSize = size, Foreground = BrHudGreen };
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>
    /// Only alpha varies between badges: the same green background at the given opacity, with
    /// full-green text.
    /// </summary>
    private static Border Badge(string text, byte alpha) => new Border
    {
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, 75, 241, 0)),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 3, 8, 3),
        Child = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Foreground = BrHudGreen,
        },
    };
}
