/*
 * Shows the results of a finished Full TBAS run by passing each leg's data in the snapshot to its
 * own card. It keeps the snapshot and run ID so the report button can open a report sheet for that
 * run.
 */
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

public sealed partial class FullTBASResultView : UserControl
{
    public event EventHandler? DoneRequested;

    private FullTbasResultSnapshot? _snapshot;
    private Guid _runSessionId;

    public FullTBASResultView() { InitializeComponent(); }

    public void Configure(FullTbasResultSnapshot snapshot, Guid runSessionId = default)
    {
        _snapshot = snapshot;
        _runSessionId = runSessionId;
        UavCard.UAVTestData = snapshot.Uav;
        MtsCard.MTSTestData = snapshot.Mts;
        RcsCard.RCSTestData = snapshot.Rcs;
    }

    private void OnDoneClick(object sender, RoutedEventArgs e) => DoneRequested?.Invoke(this, EventArgs.Empty);

    private async void OnReportNavClick(object sender, RoutedEventArgs e)
    {
        // Does nothing if Configure has not yet supplied a snapshot.
        if (_snapshot == null) { return; }
        // Exceptions are caught here because the handler is async void. An exception left uncaught
        // would be rethrown on the UI context instead of reaching a caller.
        try
        {
            await Feedback.ReportSheetPresenter.ShowFullTbasTestAsync(_snapshot, XamlRoot, _runSessionId);
        }
        catch (Exception) { }
    }
}
