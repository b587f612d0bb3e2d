/*
 * Shows a fixed-size dialog for entering a key, prefilled from LicenseGuard.ReadSaved. Clicking
 * the button passes the key to LicenseGuard.ActivateAsync. Success sets DialogResult to true;
 * failure shows a message and keeps the dialog open for another attempt.
 */
using System.IO;using System.Windows;using System.Windows.Controls;
namespace MiRouter.App;
internal sealed class ActivationWindow:Window
{
 private readonly PasswordBox key=new(){Margin=new Thickness(0,12,0,12),FontSize=16,Padding=new Thickness(8)};
 private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,
  Foreground=System.Windows.Media.Brushes.LightPink};
 private readonly Button activate=new(){Content="ACTIVAR HALLEYCUT",Padding=new Thickness(12),
  Margin=new Thickness(0,4,0,12)};
 public ActivationWindow()
 {
  Title="HALLEYCUT · Activación";Width=460;Height=340;ResizeMode=ResizeMode.NoResize;
  WindowStartupLocation=WindowStartupLocation.CenterScreen;
  Background=new System.Windows.Media.SolidColorBrush(
   System.Windows.Media.Color.FromRgb(0x15,0x11,0x2A));
  Foreground=System.Windows.Media.Brushes.White;
  var panel=new StackPanel{Margin=new Thickness(26)};
  panel.Children.Add(new TextBlock{Text="HALLEYCUT",FontSize=25,FontWeight=FontWeights.Bold});
  panel.Children.Add(new TextBlock{Text="Introduce tu clave. Se vinculará a este equipo y se verificará por Internet.",
   TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)});
  panel.Children.Add(key);panel.Children.Add(activate);panel.Children.Add(status);Content=panel;
  key.Password=LicenseGuard.ReadSaved();activate.Click+=Activate;
 }
 private async void Activate(object sender,RoutedEventArgs e)
 {
  // The button stays disabled while the call runs, which prevents overlapping activations; finally
  // re-enables it whatever the outcome.
  activate.IsEnabled=false;status.Text="Comprobando licencia…";
  // As an async void handler, this method must catch everything itself, because exceptions cannot
  // reach a caller.
  try{await LicenseGuard.ActivateAsync(key.Password);DialogResult=true;}
  catch(Exception exception){
   // Only UnauthorizedAccessException and IOException messages are shown as they are; every other
   // exception gets the generic connection message.
   status.Text=exception is UnauthorizedAccessException or IOException
    ? exception.Message
    : "No se pudo verificar la licencia. Comprueba la conexión y vuelve a intentarlo.";}
  finally{activate.IsEnabled=true;}
 }
}
