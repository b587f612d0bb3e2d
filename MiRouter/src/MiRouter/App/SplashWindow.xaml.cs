/*
 * Splash window that only loads its XAML layout.
 */
using System.Windows;

namespace MiRouter.App;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
