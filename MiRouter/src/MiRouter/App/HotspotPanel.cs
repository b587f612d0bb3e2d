using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using MiRouter.Core;
namespace MiRouter.App;
public sealed class HotspotPanel:UserControl{
 readonly HotspotService service=new();readonly TextBox ssid;readonly PasswordBox password;readonly TextBlock status;bool loaded;
 public HotspotPanel(){ssid=new(){MinWidth=160,MaxWidth=270,Margin=new(0,4,14,8)};password=new(){MinWidth=160,MaxWidth=270,Margin=new(0,4,14,8)};status=new(){TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new(0,8,0,8)};
  var panel=new StackPanel{Margin=new(12)};panel.Children.Add(status);var fields=new WrapPanel();var nameBox=new StackPanel();nameBox.Children.Add(new TextBlock{Text="Nombre de la red"});nameBox.Children.Add(ssid);fields.Children.Add(nameBox);var passwordBox=new StackPanel();passwordBox.Children.Add(new TextBlock{Text="Contraseña Wi-Fi"});passwordBox.Children.Add(password);fields.Children.Add(passwordBox);panel.Children.Add(fields);
  var commands=new WrapPanel();commands.Children.Add(ActionButton("Activar / comprobar",Start));commands.Children.Add(ActionButton("Guardar y activar",Save));commands.Children.Add(ActionButton("Reparar zona Wi-Fi",Repair));commands.Children.Add(ActionButton("Apagar zona Wi-Fi",Stop));panel.Children.Add(commands);
  panel.Children.Add(new TextBlock{Text="Se reutiliza la red configurada en Windows. Si no existe, se propone HALLEYCUT con una contraseña aleatoria. Cambiar los datos o reparar con reinicio requiere que todos los controles estén apagados.",TextWrapping=TextWrapping.Wrap,FontSize=10,Margin=new(0,8,0,0)});
  Content=new Expander{Header="ZONA WI-FI · ACTIVAR Y REPARAR",Content=panel,Margin=new(0,8,0,10)};
  // Loaded fires again whenever the control re-enters the visual tree, so the flag limits
  // configuration reading to the first time.
  Loaded+=async(_,_)=>{if(loaded)return; loaded=true;try{await ReadConfiguration();}catch{status.Text="No se pudo leer la zona Wi-Fi. Comprueba que el PC tenga Internet y un adaptador compatible.";}};
 }
 /// <summary>
 /// Disabling the whole panel stops actions from overlapping; the licence is checked before each
 /// one and any exception text is shown in the status line.
 /// </summary>
 Button ActionButton(string text,Func<Task> action){var b=new Button{Content=text,Margin=new(0,0,8,6),Padding=new(10,7,10,7)};b.Click+=async(_,_)=>{IsEnabled=false;try{MiRouter.App.LicenseGuard.EnsureValid();await action();}catch(Exception ex){status.Text=ex.Message;}finally{IsEnabled=true;}};return b;}
 /// <summary>
 /// Eight characters is the WPA2 minimum; otherwise the fallback password is 8 random bytes written
 /// as 16 hex characters.
 /// </summary>
 async Task ReadConfiguration(){var configuration=await service.GetConfigurationAsync();if(configuration!=null&&!string.IsNullOrWhiteSpace(configuration.Ssid)&&configuration.Password.Length>=8){ssid.Text=configuration.Ssid;password.Password=configuration.Password;}else{ssid.Text="HALLEYCUT";password.Password=Convert.ToHexString(RandomNumberGenerator.GetBytes(8));}await RefreshStatus();}
 async Task RefreshStatus(){var s=await service.GetStatusAsync();status.Text=s.State==HotspotState.Running?$"Zona Wi-Fi activa · {s.Ssid} · {s.ClientCount} dispositivo(s)":s.Message??"Zona Wi-Fi apagada. Puedes activarla desde aquí.";if(DataContext is MainViewModel m)await m.RefreshAsync(true);}
 /// <summary>
 /// Throws rather than returning so the button handler shows the message and the action does not
 /// run.
 /// </summary>
 void RequireNoFilters(){if(DataContext is MainViewModel m&&m.HasActiveFilters)throw new InvalidOperationException("Hay controles de consola activos. Se mantiene la conexión y el bloqueo: apaga todos los controles antes de reiniciar o editar la zona Wi-Fi.");}
 async Task Start(){await service.StartAsync(ssid.Text,password.Password);await RefreshStatus();}
 /// <summary>
 /// Saving is refused while running, so the new name and password only take effect through a fresh
 /// start.
 /// </summary>
 async Task Save(){RequireNoFilters();if((await service.GetStatusAsync()).State==HotspotState.Running)throw new InvalidOperationException("Apaga primero la zona Wi-Fi con el botón de este panel. Después guarda los cambios y vuelve a activarla.");await service.StartAsync(ssid.Text,password.Password);await RefreshStatus();}
 /// <summary>
 /// Asks for confirmation only when clients are connected; with none it stops without asking.
 /// </summary>
 async Task Stop(){RequireNoFilters();var current=await service.GetStatusAsync();if(current.ClientCount>0&&MessageBox.Show(Window.GetWindow(this),"Las consolas perderán temporalmente la conexión. ¿Apagar la zona Wi-Fi?","HALLEYCUT",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;await service.StopAsync();await RefreshStatus();}
 /// <summary>
 /// Repair restarts with the stored Windows settings when they are usable and falls back to the
 /// field values, then reloads the fields from what was applied.
 /// </summary>
 async Task Repair(){RequireNoFilters();var s=await service.GetStatusAsync(); if(s.State==HotspotState.Running&&MessageBox.Show(Window.GetWindow(this),"La reparación reiniciará solo la zona Wi-Fi y desconectará temporalmente sus dispositivos. ¿Continuar?","HALLEYCUT",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;var configuration=await service.GetConfigurationAsync();var usable=configuration!=null&&!string.IsNullOrWhiteSpace(configuration.Ssid)&&configuration.Password.Length>=8;string name=usable?configuration!.Ssid:ssid.Text;string secret=usable?configuration!.Password:password.Password;await service.StopAsync();await service.StartAsync(name,secret);await ReadConfiguration();}
}
