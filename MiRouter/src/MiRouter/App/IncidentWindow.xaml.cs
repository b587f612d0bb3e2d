using System.Windows;
namespace MiRouter.App;
public partial class IncidentWindow : Window { public IncidentWindow(MainViewModel model){InitializeComponent();DataContext=model;} }
