/*
 * Close-button prompt that sets Quit from the chosen button. Ticking DontAsk saves CloseTipSeen.
 * Both buttons set DialogResult true, so callers tell the choices apart by Quit.
 */
using System.Windows;
using RalveMex.Theme;

namespace RalveMex.Views;

public partial class CloseTipWindow : Window
{
    public bool Quit { get; private set; }

    public CloseTipWindow()
    {
        InitializeComponent();
        TitleBar.Attach(this);
    }

    private void OnOk(object sender, RoutedEventArgs e) => Finish(false);
    private void OnQuit(object sender, RoutedEventArgs e) => Finish(true);

    private void Finish(bool quit)
    {
        Quit = quit;
        if (DontAsk.IsChecked == true)
        {
            UiSettings.Current.CloseTipSeen = true;
            UiSettings.Current.Save();
        }
        DialogResult = true;
        Close();
    }
}
