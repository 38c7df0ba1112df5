/*
 * A mods window whose Close button closes it; pressing the left mouse button anywhere else on the
 * window drags it.
 */
using System.Windows;
using System.Windows.Input;

namespace FenroNor.Client;

public partial class ModsWindow : Window
{
    public ModsWindow() => InitializeComponent();

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
