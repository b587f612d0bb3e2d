/*
 * Switches the app among three named colour palettes by rewriting brush resources in the
 * application resource dictionary. It saves the chosen name as a JSON string under the user's
 * roaming app-data folder and raises Changed so custom-drawn controls can repaint. Initialize
 * restores the saved name at startup without writing it back.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace MiRouter.App;

public static class ThemeManager
{
    public static IReadOnlyList<string> Themes { get; } = ["Los Santos", "Espacio", "Cometa Halley"];
    public static string Current { get; private set; } = "Espacio";
    public static event Action? Changed;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLVOZA", "interface.json");

    public static void Initialize()
    {
        try
        {
            // A missing file or a JSON null both fall back to "Espacio".
            var saved = File.Exists(FilePath) ? JsonSerializer.Deserialize<string>(File.ReadAllText(FilePath)) ?? "Espacio" : "Espacio";
            // A saved name outside Themes, for example from a hand-edited file, is ignored rather
            // than thrown on.
            Apply(Themes.Contains(saved) ? saved : "Espacio", false);
        }
        catch { Apply("Espacio", false); }
    }

    public static void Apply(string theme, bool save = true)
    {
        if (!Themes.Contains(theme))
            throw new ArgumentException("Tema no válido");
        Current = theme;
        // Each palette's order must match the names array below, because entry i colours resource
        // names[i].
        var palette = theme switch
        {
            "Espacio" => new[] { "#080D20", "#111A32", "#344978", "#EDF4FF", "#A5B9DE", "#8AA5FF", "#D982FF", "#1E294D" },
            "Cometa Halley" => new[] { "#07171D", "#10262C", "#31525F", "#E8FCFF", "#9BBCC7", "#45F2D0", "#F8B55F", "#143E42" },
            _ => new[] { "#15112A", "#211A3C", "#624C84", "#FFF3FA", "#C5B5D8", "#38DDE8", "#FF4B9B", "#14384A" }
        };
        var names = new[] { "WindowBackground", "CardBackground", "CardBorder", "TextPrimary", "TextSecondary", "Accent", "NeonPink", "SelectedRow" };
        for (var i = 0; i < names.Length; i++)
        {
            var color = (Color)ColorConverter.ConvertFromString(palette[i])!;
            // Unfrozen brushes are recoloured in place so existing references update, while frozen
            // ones cannot change and are replaced.
            if (Application.Current.Resources[names[i]] is SolidColorBrush brush && !brush.IsFrozen)
                brush.Color = color;
            else Application.Current.Resources[names[i]] = new SolidColorBrush(color);
        }
        // Cuadrícula tipo mapa para Los Santos; ausente en Espacio/Cometa Halley.
        if (Application.Current.Resources["CityGrid"] is DrawingBrush grid)
        {
            // Cloning gives a modifiable copy, and storing it back under the same key lets
            // resource lookups pick it up.
            var cityGrid = grid.Clone();
            cityGrid.Opacity = theme == "Los Santos" ? 0.12 : 0.0;
            Application.Current.Resources["CityGrid"] = cityGrid;
        }
        Application.Current.Resources["BrandTagline"] = theme == "Los Santos" ? "LOS SANTOS / NETWORK CONTROL" : "DEEP SPACE / NETWORK CONTROL";
        if (save)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(theme));
        }
        // Changed fires only after resources are updated and any save has finished.
        Changed?.Invoke();
    }

    public static Color ColorFor(string key, Color fallback)
        => Application.Current?.TryFindResource(key) is SolidColorBrush brush ? brush.Color : fallback;
}
