/*
 * Tests the setup tool by starting the built MiRouter.Core.dll under dotnet with a command and a
 * release folder, then checking its exit code, standard output and the files it leaves. Each test
 * builds release folders inside one temporary folder per test class instance, and an environment
 * variable points the tool at that folder's scm subfolder. Service state therefore carries over
 * between runs within a test and is read back through inspect or the service file. The exit codes
 * checked are 0, 1 and 2.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace MiRouter.Tests;

// Runs the built setup tool as a process, as the installer does, over the service control manager
// and registry stand-ins of stubs/ in a folder of its own.
public sealed class SetupToolTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and service
    /// state.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("setup-tool-").FullName;

    public void Dispose() => Directory.Delete(work, true);

    private (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MiRouter.Core.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["MIROUTER_SCM_DIR"] = Path.Combine(work, "scm");
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is drained synchronously, so
        // neither pipe can fill and block the child before WaitForExit.
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }

    /// <summary>
    /// The file is always written at Service/MiRouter.FilterService.exe, but the manifest records
    /// the given path. Passing another path lets a test list a file outside the release root.
    /// </summary>
    private string Release(string name, string path = "Service/MiRouter.FilterService.exe")
    {
        var root = Path.Combine(work, name);
        var file = Path.Combine(root, "Service", "MiRouter.FilterService.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "filter");
        // The hash covers the file as first written, so any later append makes it mismatch.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
        File.WriteAllText(Path.Combine(root, "release-manifest.json"),
            JsonSerializer.Serialize(new { Version = "1.0.0", Files = new[] { new { Path = path, Sha256 = hash } } }));
        return root;
    }

    private JsonElement Inspect(string root)
    {
        var (code, output) = Run("inspect", root);
        Assert.Equal(0, code);
        return JsonDocument.Parse(output).RootElement;
    }

    /// <summary>
    /// Single throws unless the service file has exactly one State= line.
    /// </summary>
    private string ServiceState() => File.ReadLines(Path.Combine(work, "scm", "SOLVOZATrafficFilter")).Single(line => line.StartsWith("State="));

    [Fact]
    public void VerifyPassesAnIntactReleaseAndWritesTheResult()
    {
        var root = Release("good");
        var (code, output) = Run("verify", root);
        Assert.Equal(0, code);
        Assert.Contains("\"PASS\"", output);
        Assert.Contains("\"PASS\"", File.ReadAllText(Path.Combine(root, "setup-verification.json")));
    }

    [Fact]
    public void VerifyFailsAChangedFileAndAPathOutsideTheFolder()
    {
        var changed = Release("changed");
        File.AppendAllText(Path.Combine(changed, "Service", "MiRouter.FilterService.exe"), "!");
        var (code, output) = Run("verify", changed);
        Assert.Equal(1, code);
        Assert.Contains("Archivo no verificado: Service/MiRouter.FilterService.exe", output);
        (code, output) = Run("verify", Release("outside", "../good/Service/MiRouter.FilterService.exe"));
        Assert.Equal(1, code);
        Assert.Contains("Ruta fuera de la instalaci", output);
    }

    [Fact]
    public void WrongArgumentsExitWithTwo()
    {
        // No command, unknown command and an extra argument are each expected to return 2.
        Assert.Equal(2, Run().Code);
        Assert.Equal(2, Run("install", work).Code);
        Assert.Equal(2, Run("verify", work, "extra").Code);
    }

    [Fact]
    public void FinishInspectPrepareAndRemoveDriveTheService()
    {
        var root = Release("release");
        // A tampered release must make finish fail before any service is registered.
        File.AppendAllText(Path.Combine(root, "Service", "MiRouter.FilterService.exe"), "!");
        Assert.Equal(1, Run("finish", root).Code);
        Assert.False(Inspect(root).GetProperty("Exists").GetBoolean());

        // Rebuilding the same folder rewrites the file and manifest, restoring a matching hash.
        root = Release("release");
        Assert.Equal(0, Run("finish", root).Code);
        var state = Inspect(root);
        Assert.True(state.GetProperty("Exists").GetBoolean());
        Assert.True(state.GetProperty("OwnedByThisFolder").GetBoolean());
        Assert.Equal(state.GetProperty("ImagePath").GetString(), state.GetProperty("CurrentImagePath").GetString());
        Assert.Equal("State=4", ServiceState());
        // prepare moves the service from State=4 to State=1, and a second finish restores State=4.
        Assert.Equal(0, Run("prepare", root).Code);
        Assert.Equal("State=1", ServiceState());
        Assert.Equal(0, Run("finish", root).Code);
        Assert.Equal("State=4", ServiceState());
        Assert.Equal(0, Run("remove", root).Code);
        Assert.False(Inspect(root).GetProperty("Exists").GetBoolean());
        // Removing an absent service still succeeds.
        Assert.Equal(0, Run("remove", root).Code);
    }

    [Fact]
    public void AServiceOfAnotherFolderIsLeftUnchanged()
    {
        var first = Release("first");
        var second = Release("second");
        Assert.Equal(0, Run("finish", first).Code);
        // The second folder finds the service owned by the first, so finish fails, writes
        // setup-error.txt and leaves the first folder's service in State=4.
        Assert.Equal(1, Run("finish", second).Code);
        Assert.True(File.Exists(Path.Combine(second, "setup-error.txt")));
        Assert.False(Inspect(second).GetProperty("OwnedByThisFolder").GetBoolean());
        Assert.True(Inspect(first).GetProperty("OwnedByThisFolder").GetBoolean());
        Assert.Equal("State=4", ServiceState());
    }
}
