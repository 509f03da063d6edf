/*
 * Help screen shown as an overlay by the menu. Its back button only raises BackRequested, and the
 * host removes the control and unsubscribes.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.UI;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.Input;
using WinRT;

namespace AFOQTTBASPrep.Views;

public sealed partial class ICHelpView : Microsoft.UI.Xaml.Controls.UserControl
{
    public event EventHandler BackRequested;

    public ICHelpView()
    {
        InitializeComponent();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Null-conditional, so a click with no subscriber is ignored.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
