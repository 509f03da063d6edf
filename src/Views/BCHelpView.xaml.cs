/*
 * A help page whose back button raises BackRequested so the host can navigate away.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

public sealed partial class BCHelpView : UserControl
{
    public event EventHandler BackRequested;

    public BCHelpView()
    {
        InitializeComponent();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
