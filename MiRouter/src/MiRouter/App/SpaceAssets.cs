/*
 * Lazily loads five bundled space images, each decoded once at a fixed pixel width and kept in a
 * static field. OnLoad reads the whole image at EndInit and Freeze makes it read-only, so one
 * instance can be shared by every user.
 */
using System.Windows.Media.Imaging;

namespace MiRouter.App;

public static class SpaceAssets
{
    private static BitmapSource? _comet, _galaxy, _planet, _ocean, _moon;
    public static BitmapSource Comet => _comet ??= Load("comet-real-v1.png", 700);
    public static BitmapSource Galaxy => _galaxy ??= Load("galaxy-real-v1.png", 1680);
    public static BitmapSource Ocean => _ocean ??= Load("ocean-real-v1.png", 500);
    public static BitmapSource Moon => _moon ??= Load("moon-real-v1.png", 400);
    public static BitmapSource Planet => _planet ??= Load("planet-real-v1.png", 800);
    private static BitmapSource Load(string name, int width)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/MiRouter;component/Resources/space-real/" + name);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
