/*
 * Voice settings. CHANGE arms the capture of the push-to-talk key: the next key, or the middle or
 * a side mouse button, is passed to the view model as a Windows virtual-key code, the code the
 * voice engine polls. Escape ends the capture without a change.
 */
using System.Windows;
using System.Windows.Input;

namespace FenroNor.Client;

public partial class VoiceWindow : Window
{
    private bool _capturing;

    public VoiceWindow() => InitializeComponent();

    private void OnCapture(object sender, RoutedEventArgs e)
    {
        _capturing = true;
        CaptureText.Text = "Press the talk key or a side mouse button. Escape cancels.";
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (!_capturing) return;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        Take(key == Key.Escape ? 0 : KeyInterop.VirtualKeyFromKey(key));
    }

    private void OnMouse(object sender, MouseButtonEventArgs e)
    {
        if (!_capturing) return;
        int vk = e.ChangedButton switch { MouseButton.Middle => 0x04, MouseButton.XButton1 => 0x05, MouseButton.XButton2 => 0x06, _ => 0 };
        if (vk == 0) return;
        e.Handled = true;
        Take(vk);
    }

    private void Take(int vk)
    {
        _capturing = false;
        CaptureText.Text = "";
        ((MainViewModel)DataContext).SetVoiceKey(vk);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
