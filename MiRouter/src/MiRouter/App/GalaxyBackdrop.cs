using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
namespace MiRouter.App;
public sealed class GalaxyBackdrop : FrameworkElement {
 public static readonly DependencyProperty AlwaysVisibleProperty=DependencyProperty.Register(nameof(AlwaysVisible),typeof(bool),typeof(GalaxyBackdrop),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));
 public bool AlwaysVisible{get=>(bool)GetValue(AlwaysVisibleProperty);set=>SetValue(AlwaysVisibleProperty,value);}
 public double? PreviewSeconds{get;set;}
 readonly Stopwatch _clock=Stopwatch.StartNew();
 Window? _window;
 Point _pointer=new(.5,.5);
 double _last;
 /// <summary>
 /// ThemeManager.Changed is static, so it is detached on Unloaded; otherwise the static event would
 /// keep this element alive.
 /// </summary>
 public GalaxyBackdrop(){IsHitTestVisible=false;Loaded+=(_,_)=>{_window=Window.GetWindow(this);if(_window!=null)_window.PreviewMouseMove+=Move;ThemeManager.Changed+=Refresh;CompositionTarget.Rendering+=Frame;};Unloaded+=(_,_)=>{if(_window!=null)_window.PreviewMouseMove-=Move;_window=null;ThemeManager.Changed-=Refresh;CompositionTarget.Rendering-=Frame;};}
 public void PreviewPointer(Point p){_pointer=p;InvalidateVisual();}
 void Refresh()=>InvalidateVisual();
 /// <summary>
 /// Stores the pointer as a 0..1 fraction of the control; Math.Max(1, …) avoids dividing by zero
 /// before layout.
 /// </summary>
 void Move(object s,System.Windows.Input.MouseEventArgs e){var q=e.GetPosition(this);_pointer=new(q.X/Math.Max(1,ActualWidth),q.Y/Math.Max(1,ActualHeight));InvalidateVisual();}
 /// <summary>
 /// Redraws at most once per 1/24 s (about 41.7 ms), and only while visible, not minimised,
 /// client-area animation is enabled and the theme shows the backdrop.
 /// </summary>
 void Frame(object? s,EventArgs e){double t=_clock.Elapsed.TotalSeconds;if((AlwaysVisible||ThemeManager.Current!="Los Santos")&&IsVisible&&_window?.WindowState!=WindowState.Minimized&&SystemParameters.ClientAreaAnimation&&t-_last>1.0/24){_last=t;InvalidateVisual();}}
 /// <summary>
 /// The clip pushed here is popped by the last Pop at the end of OnRender; every other Push is
 /// paired locally.
 /// </summary>
 protected override void OnRender(DrawingContext dc) { if(!AlwaysVisible&&ThemeManager.Current=="Los Santos")return; double width=ActualWidth, height=ActualHeight; if(width<1||height<1)return; double time=PreviewSeconds??_clock.Elapsed.TotalSeconds; dc.PushClip(new RectangleGeometry(new(0,0,width,height)));
 // Cover-fit plus 8% overscan so the parallax shift cannot expose an edge, e.g. 1200x800 over
 // 1920x1080: max(0.625, 0.741)*1.08 = 0.8.
 if(!AlwaysVisible){var image=SpaceAssets.Galaxy;double scale=Math.Max(width/image.PixelWidth,height/image.PixelHeight)*1.08;double aw=image.PixelWidth*scale,ah=image.PixelHeight*scale;double px=(_pointer.X-.5)*16+Math.Sin(time*.016)*5,py=(_pointer.Y-.5)*10+Math.Cos(time*.012)*3;dc.PushOpacity(.72);dc.DrawImage(image,new((width-aw)/2+px,(height-ah)/2+py,aw,ah));dc.Pop();}
 Point center=new(width*.64+(_pointer.X-.5)*14,height*.28+(_pointer.Y-.5)*10);RadialGradientBrush glow=new();glow.GradientStops.Add(new(Color.FromArgb(AlwaysVisible?(byte)45:(byte)30,124,74,190),0));glow.GradientStops.Add(new(Colors.Transparent,1));if(!AlwaysVisible)dc.DrawEllipse(glow,null,center,width*.5,height*.52);
 // 2.39996 rad is the golden angle; with radius sqrt(i/n) the points spread evenly over a disc
 // rather than bunching at the centre.
 for(int i=0;i<(AlwaysVisible?80:32);i++){double angle=i*2.39996+time*.005,radius=Math.Sqrt(i/(AlwaysVisible?80.0:32.0));double sx=center.X+Math.Cos(angle)*radius*width*.40,sy=center.Y+Math.Sin(angle)*radius*height*.16;byte alpha=(byte)(28+i%5*13);dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(alpha,183,187,240)),null,new(sx,sy),i%17==0?1.25:.55,i%17==0?1.25:.55);}
 // Sizes grow with width up to 1.4x, reached at 840 px; height follows each image's aspect ratio.
 for(int i=0;i<3;i++){double phase=time*(.018+i*.009)+i*2.1,x=(i==1?.8:i==0?.24:.77)*width+Math.Cos(phase)*width*.035+(_pointer.X-.5)*(i+1)*6;double y=(i==1?.73:i==0?.18:.19)*height+Math.Sin(phase)*height*.035+(_pointer.Y-.5)*(i+1)*5;var asset=i==1?SpaceAssets.Planet:i==0?SpaceAssets.Ocean:SpaceAssets.Moon;double sz=(i==1?170:(i==0?54:33))*Math.Min(1.4,width/600.0);double ah=sz*asset.PixelHeight/asset.PixelWidth;if(AlwaysVisible){sz*=.6;ah*=.6;}dc.PushTransform(new RotateTransform(Math.Sin(time*.012+i)*2,x,y));dc.DrawImage(asset,new(x-sz/2,y-ah/2,sz,ah));dc.Pop();}if(!AlwaysVisible&&ThemeManager.Current=="Cometa Halley"){double size=Math.Min(190,width*.22);double cometHeight=size*SpaceAssets.Comet.PixelHeight/SpaceAssets.Comet.PixelWidth;double x=width*.73+Math.Sin(time*.025)*width*.04;double y=height*.06+Math.Cos(time*.018)*height*.025;dc.PushOpacity(.85);dc.DrawImage(SpaceAssets.Comet,new(x,y,size,cometHeight));dc.Pop();}dc.Pop();}}
