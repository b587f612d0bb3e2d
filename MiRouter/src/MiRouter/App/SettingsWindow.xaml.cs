/*
 * Lets the user choose a theme: the list opens on the current theme, and each later pick is
 * applied and saved through ThemeManager, with failures shown in a message box.
 */
using System.Windows;
using System.Windows.Controls;

namespace MiRouter.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// False during construction, so setting the initial selection does not re-apply the theme.
    /// </summary>
    private bool _ready;
    public SettingsWindow()
    {
        InitializeComponent();
        ThemeBox.SelectedItem = ThemeManager.Current;
        _ready = true;
    }

    private void ThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || ThemeBox.SelectedItem is not string candidate) return;
        try { ThemeManager.Apply(candidate, true); }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, "No se pudo guardar el tema: " + ex.Message, "SOLVOZA"); }
    }
}
