/*
 * Hosts a help page whose back button plays a toggle sound and then raises BackRequested, leaving
 * the subscriber to remove the control and restore whatever it covered.
 */
using System;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSResultHelpView : UserControl
{
	public RCSResultHelpView()
	{
		InitializeComponent();
	}

	public event EventHandler? BackRequested;

	private void OnBackClick(object sender, RoutedEventArgs e)
	{
		AudioService.Instance.PlayToggle();
		BackRequested?.Invoke(this, EventArgs.Empty);
	}
}
