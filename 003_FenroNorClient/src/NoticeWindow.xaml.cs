/*
 * A notice window whose Close button closes it; pressing the left mouse button anywhere else on
 * the window drags it. Confirming marks the notice seen, so it is not shown again until a new
 * notice version; closing without confirming shows it again at the next start.
 */
using System.Windows;
using System.Windows.Input;

namespace FenroNor.Client;

public partial class NoticeWindow : Window
{
    public NoticeWindow() => InitializeComponent();

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        ((MainViewModel)DataContext).MarkNoticeSeen();
        Close();
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
