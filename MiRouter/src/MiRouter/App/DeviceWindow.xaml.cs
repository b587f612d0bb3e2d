using System.Windows;
using System.Windows.Controls;
namespace MiRouter.App;
public partial class DeviceWindow : Window {
 DeviceViewModel _device;
 /// <summary>
 /// Unsubscribe on close so the view model's event doesn't keep this window alive after it is gone.
 /// </summary>
 public DeviceWindow(DeviceViewModel device){InitializeComponent();_device=device;DataContext=device;UpdateTitle();device.PropertyChanged += Changed;Closed += (_,_)=>device.PropertyChanged -= Changed;}
 void Changed(object? sender,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName=="DisplayName")UpdateTitle();}
 void UpdateTitle()=>Title="HALLEYCUT · "+_device.DisplayName;
 /// <summary>
 /// A TextBox binding normally commits on focus loss; Enter commits DisplayName at once and drops
 /// focus so the title updates.
 /// </summary>
 void Name_KeyDown(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Enter&&sender is TextBox t){t.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();System.Windows.Input.Keyboard.ClearFocus();e.Handled=true;}}
}
