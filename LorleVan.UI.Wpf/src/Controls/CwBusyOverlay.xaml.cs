/*
 * Shows the control while its IsBusy dependency property is true and collapses it when false, and
 * carries a Message string that defaults to empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorleVan.UI.Wpf.Controls;

public partial class CwBusyOverlay : UserControl
{
    public CwBusyOverlay()
    {
        InitializeComponent();
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// The callback runs only when IsBusy changes, not for its false default, so Visibility keeps
    /// its initial value until IsBusy is first set.
    /// </summary>
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
        nameof(IsBusy),
        typeof(bool),
        typeof(CwBusyOverlay),
        new PropertyMetadata(false, (d, e) =>
        {
            ((CwBusyOverlay)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message),
        typeof(string),
        typeof(CwBusyOverlay),
        new PropertyMetadata(string.Empty));
}
