/*
 * Provides a themed modal replacement for MessageBox. Show builds the dialog, sets an optional
 * owner, blocks in ShowDialog and returns the result that a button, the Escape key or the close
 * button recorded. Buttons are generated from the MessageBoxButton value with localized labels,
 * and the icon tile from the MessageBoxImage value.
 */
using System.Windows;

namespace SafeSweep;

public partial class AppDialog : Window
{
    /// <summary>
    /// Starts as MessageBoxResult.None and stays None if the window closes by any path that does
    /// not set it.
    /// </summary>
    private MessageBoxResult _result;

    private AppDialog(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        InitializeComponent();
        CaptionText.Text = caption;
        TitleText.Text = caption;
        MessageText.Text = message;
        ConfigureIcon(icon);
        ConfigureButtons(buttons, defaultResult);
        // Preview (tunnelling) key handling sees Escape before the focused child control does.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dialog = new AppDialog(message, caption, buttons, icon, defaultResult);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
        return dialog._result;
    }

    private void ConfigureIcon(MessageBoxImage icon)
    {
        // Any image value not listed, including None and Information, falls to the last branch.
        // Each brush key must exist as a resource, because FindResource throws on a missing key.
        var (glyph, brushKey, backgroundColor) = icon switch
        {
            MessageBoxImage.Error => ("\uEA39", "DangerBrush", System.Windows.Media.Color.FromRgb(55, 27, 34)),
            MessageBoxImage.Warning => ("\uE7BA", "WarningBrush", System.Windows.Media.Color.FromRgb(54, 43, 24)),
            MessageBoxImage.Question => ("\uE897", "PrimaryBrush", System.Windows.Media.Color.FromRgb(20, 52, 44)),
            _ => ("\uE946", "PrimaryBrush", System.Windows.Media.Color.FromRgb(20, 52, 44))
        };
        IconText.Text = glyph;
        IconText.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
        IconTile.Background = new System.Windows.Media.SolidColorBrush(backgroundColor);
    }

    private void ConfigureButtons(MessageBoxButton buttons, MessageBoxResult defaultResult)
    {
        // Unlisted button sets, such as plain OK, give a single OK button. The primary button is
        // always added last.
        var definitions = buttons switch
        {
            MessageBoxButton.OKCancel => new[] { ("Cancel", MessageBoxResult.Cancel, false), ("OK", MessageBoxResult.OK, true) },
            MessageBoxButton.YesNo => new[] { ("No", MessageBoxResult.No, false), ("Yes", MessageBoxResult.Yes, true) },
            MessageBoxButton.YesNoCancel => new[] { ("Cancel", MessageBoxResult.Cancel, false), ("No", MessageBoxResult.No, false), ("Yes", MessageBoxResult.Yes, true) },
            _ => new[] { ("OK", MessageBoxResult.OK, true) }
        };

        foreach (var (label, result, primary) in definitions)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = Services.LocalizationService.T(label),
                MinWidth = 92,
                Margin = new Thickness(8, 0, 0, 0),
                Style = (Style)FindResource(primary ? "PrimaryButton" : "SecondaryButton"),
                IsDefault = result == defaultResult || (defaultResult == MessageBoxResult.None && primary),
                IsCancel = result == MessageBoxResult.Cancel || (buttons == MessageBoxButton.YesNo && result == MessageBoxResult.No)
            };
            button.Click += (_, _) => Complete(result);
            ButtonPanel.Children.Add(button);
        }
    }

    private void Complete(MessageBoxResult result)
    {
        _result = result;
        // Setting DialogResult closes the modal window, which returns control from ShowDialog in
        // Show.
        DialogResult = true;
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape always yields Cancel, even in OK or YesNo dialogs that have no Cancel button.
            _result = MessageBoxResult.Cancel;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.Cancel;
        Close();
    }
}
