/*
 * Code-behind for the main window: it sets a MainViewModel as DataContext, copies two license
 * texts from LicenseGuard into text blocks once a second, and turns clicks and key presses into
 * view-model changes or child windows. The first refresh runs on Loaded, just before the timer
 * starts, and the timer stops on Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MiRouter.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ticks on the dispatcher thread that created the window, so the handler can write to the text
    /// blocks directly.
    /// </summary>
    private readonly DispatcherTimer licenseTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        licenseTimer.Tick += (_, _) => RefreshLicenseTime();
        Loaded += (_, _) =>
        {
            RefreshLicenseTime();
            licenseTimer.Start();
        };
        Closed += (_, _) => licenseTimer.Stop();
    }

    private void RefreshLicenseTime()
    {
        LicenseTimeText.Text = LicenseGuard.TimeRemainingText;
        LicenseDetailsText.Text = LicenseGuard.LicenseDetailsText;
    }

    private void SelectDevice(object sender, MouseButtonEventArgs e)
    {
        // Acts only when the clicked element's DataContext is a DeviceViewModel and the window
        // still holds a MainViewModel; a double click both selects the device and opens a
        // non-modal DeviceWindow.
        if (sender is FrameworkElement { DataContext: DeviceViewModel device } && DataContext is MainViewModel viewModel)
        {
            viewModel.SelectedDevice = device;
            if (e.ClickCount == 2) new DeviceWindow(device) { Owner = this }.Show();
        }
    }

    private void Name_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox textBox) return;
        // Pushes the typed text to the bound property right away, so Enter commits it whatever the
        // binding's update trigger is.
        textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
        => new SettingsWindow { Owner = this, DataContext = DataContext }.ShowDialog();

    private void Incidents_Click(object sender, RoutedEventArgs e)
        => new IncidentWindow((MainViewModel)DataContext) { Owner = this }.Show();
}
