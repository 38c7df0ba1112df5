/*
 * Hot-keys, ghost opacity and the desktop shortcut. CHANGE arms the capture for one action; the
 * next key pressed is passed to the view model as the game's key code, and its answer (null, or
 * why the key was refused) is shown under the keys. Escape ends the capture without a change.
 */
using System.Windows;
using System.Windows.Input;

namespace FenroNor.Client;

public partial class OptionsWindow : Window
{
    private string? _capturing;

    public OptionsWindow() => InitializeComponent();

    private void OnCapture(object sender, RoutedEventArgs e)
    {
        _capturing = (string)((FrameworkElement)sender).Tag;
        CaptureText.Text = $"Press the key for {_capturing.ToUpperInvariant()}. Escape cancels.";
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (_capturing is not { } action) return;
        e.Handled = true;
        _capturing = null;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        CaptureText.Text = key == Key.Escape ? "" : ((MainViewModel)DataContext).SetKey(action, KeyNames.FromKey(key)) ?? "";
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
