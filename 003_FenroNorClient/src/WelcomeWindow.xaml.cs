/*
 * Collects a display name: the box starts with a suggestion, Random fills it from
 * NameGenerator.Next, and Continue or Enter passes the text to NameGenerator.Clean. A null result
 * shows the error and keeps the window open; otherwise ChosenName takes the cleaned text and the
 * window closes.
 */
using System.Windows;
using System.Windows.Input;

namespace FenroNor.Client;

public partial class WelcomeWindow : Window
{
    /// <summary>
    /// Stays the suggested name unless Continue accepts a cleaned one.
    /// </summary>
    public string ChosenName { get; private set; }

    public WelcomeWindow(string suggested)
    {
        InitializeComponent();
        ChosenName = suggested;
        NameBox.Text = suggested;
        // Selecting all on load lets typing replace the suggestion.
        Loaded += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void OnRandom(object sender, RoutedEventArgs e)
    {
        NameBox.Text = NameGenerator.Next();
        ErrorText.Visibility = Visibility.Collapsed;
        NameBox.Focus(); NameBox.SelectAll();
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        var n = NameGenerator.Clean(NameBox.Text);
        if (n == null)
        {
            ErrorText.Text = "Use 2 to 24 letters or digits (spaces and _-.[]()!' are fine too).";
            ErrorText.Visibility = Visibility.Visible;
            NameBox.Focus();
            return;
        }
        ChosenName = n;
        Close();
    }

    private void OnNameKey(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnContinue(sender, e); }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
