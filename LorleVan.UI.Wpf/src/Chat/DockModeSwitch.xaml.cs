using System.Windows;
using System.Windows.Controls;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>Segmented Clashes/Wise control for dock.</summary>
public partial class DockModeSwitch : UserControl
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(DockMode), typeof(DockModeSwitch),
        new FrameworkPropertyMetadata(DockMode.Wise, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnModeChanged));

    // Attention badge on the Clashes segment. Empty hides it.
    public static readonly DependencyProperty ClashesBadgeProperty = DependencyProperty.Register(
        nameof(ClashesBadge), typeof(string), typeof(DockModeSwitch),
        new PropertyMetadata(null, OnBadgeChanged));

    /// <summary>
    /// True while Sync sets IsChecked. The Checked events that raises must not write Mode back
    /// mid-update.
    /// </summary>
    private bool _syncing;

    // The Clashes button's own tooltip, restored when the badge tooltip is cleared.
    private object? _clashesTooltip;

    public DockModeSwitch()
    {
        InitializeComponent();
        // Captured before any badge tooltip can replace it.
        _clashesTooltip = clashesModeButton.ToolTip;
        // The default Mode never triggers OnModeChanged, so the buttons are set to match it here.
        Sync(Mode);
    }

    public DockMode Mode
    {
        get => (DockMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((DockModeSwitch)d).Sync((DockMode)e.NewValue);
    }

    public string? ClashesBadge
    {
        get => GetValue(ClashesBadgeProperty) as string;
        set => SetValue(ClashesBadgeProperty, value);
    }

    /// <summary>Tooltip for the badge; while it is set it also replaces the Clashes
    /// button's own tooltip so the attention reason is the one shown on hover.</summary>
    public string? ClashesBadgeTooltip
    {
        get => clashesBadge.ToolTip as string;
        set
        {
            clashesBadge.ToolTip = value;
            // A null or empty value restores the button's own tooltip.
            clashesModeButton.ToolTip = string.IsNullOrEmpty(value) ? _clashesTooltip : value;
        }
    }

    private static void OnBadgeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        DockModeSwitch self = (DockModeSwitch)d;
        string? text = e.NewValue as string;
        self.clashesBadgeText.Text = text ?? string.Empty;
        // Null and empty both collapse the badge; any other text, even whitespace, shows it.
        self.clashesBadge.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Sync(DockMode mode)
    {
        _syncing = true;
        try
        {
            clashesModeButton.IsChecked = mode == DockMode.Clashes;
            wiseModeButton.IsChecked = mode == DockMode.Wise;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void Segment_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }

        // Only Checked is handled. The radio group unchecks the other segment, and that needs no
        // Mode change.
        Mode = sender == clashesModeButton ? DockMode.Clashes : DockMode.Wise;
    }
}
