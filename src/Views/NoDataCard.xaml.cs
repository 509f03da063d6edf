/*
 * Shows a message card in place of an empty User Progress list. It exposes the message as a
 * bindable dependency property whose change callback copies it into the text element.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// The card shown in place of an empty User Progress list.
/// </summary>
public sealed partial class NoDataCard : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so the card shows no text until Message is set.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(NoDataCard),
            new PropertyMetadata(string.Empty, OnMessageChanged));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public NoDataCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every change, including a binding change; a null or non-string value is shown as
    /// empty text.
    /// </summary>
    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((NoDataCard)d).MessageText.Text = e.NewValue as string ?? string.Empty;
    }
}
