// Stand-in for the Windows registry, compiled into the setup tool off Windows only. A service's key,
// SYSTEM/CurrentControlSet/Services/<name>, is read from the file that the service control manager
// stand-in (stubs/ServiceControl) keeps for it in MIROUTER_SCM_DIR; the key is absent once the
// service is deleted.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("");
}

internal sealed class RegistryKey(string path) : IDisposable
{
    private static string Folder => Environment.GetEnvironmentVariable("MIROUTER_SCM_DIR") is { Length: > 0 } folder ? folder : "/tmp/mirouter-scm";

    public RegistryKey? OpenSubKey(string name)
    {
        var parts = Path.Combine(path, name).Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || !string.Join('/', parts[..3]).Equals("SYSTEM/CurrentControlSet/Services", StringComparison.OrdinalIgnoreCase)) return null;
        var file = Path.Combine(Folder, parts[3]);
        return File.Exists(file) ? new RegistryKey(file) : null;
    }

    public object? GetValue(string name)
        => File.ReadLines(path).FirstOrDefault(line => line.StartsWith(name + "="))?[(name.Length + 1)..];

    public void Dispose() { }
}
