/*
 * The main window: everything it shows is bound to the MainViewModel that App sets as its
 * DataContext. Once shown it opens a window for each of the view model's Open events, focuses the
 * join-code box when asked, shows the notice while one is due, and commits the name box on Enter
 * or when it loses focus.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FenroNor.Client;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => OnShown((MainViewModel)DataContext);
    }

    private void OnShown(MainViewModel vm)
    {
        vm.OpenOptions += () => new OptionsWindow { Owner = this, DataContext = vm }.ShowDialog();
        vm.OpenVoice += () => new VoiceWindow { Owner = this, DataContext = vm }.ShowDialog();
        vm.OpenLeaderboards += Open<LeaderboardWindow>;
        vm.OpenReplays += Open<ReplaysWindow>;
        vm.OpenMods += Open<ModsWindow>;
        vm.OpenBugReport += context => new BugReportWindow(context) { Owner = this }.ShowDialog();
        // The box only becomes visible once the card switch has been laid out.
        vm.FocusJoinCode += () => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => { JoinCodeBox.Focus(); JoinCodeBox.SelectAll(); });
        // LogLines is a plain list, so the open log is refreshed with each new line.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.LastEvent) && LogExpander.IsExpanded) LogList.Items.Refresh();
        };
        if (vm.NoticeDue) new NoticeWindow { Owner = this, DataContext = vm }.ShowDialog();
    }

    /// <summary>Brings a list window forward, opening it beside this one the first time.</summary>
    private void Open<T>() where T : Window, new()
    {
        foreach (Window owned in OwnedWindows)
            if (owned is T) { owned.Activate(); return; }
        new T { Owner = this, DataContext = DataContext }.Show();
    }

    private void OnLogExpanded(object sender, RoutedEventArgs e) => LogList.Items.Refresh();

    private void OnNameKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ((MainViewModel)DataContext).CommitName();
    }

    private void OnNameCommit(object sender, RoutedEventArgs e) => ((MainViewModel)DataContext).CommitName();

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
