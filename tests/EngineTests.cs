using System.Diagnostics;
using MiRouter.App;
using MiRouter.Core;

namespace MiRouter.Tests;

// LicensedEngine over FilterServiceEngine over the filter service stand-in, as the app joins them;
// no licence is active in the tests.
public sealed class EngineTests : IDisposable
{
    private const string Ip = "192.168.137.20";
    /// <summary>
    /// A new pipe name per test instance keeps each test's service apart from the others.
    /// </summary>
    private readonly string pipe = "filter-" + Guid.NewGuid().ToString("N");
    private readonly Process service;
    private readonly FilterServiceEngine engine;
    private readonly LicensedEngine licensed;

    public EngineTests()
    {
        service = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "MiRouter.FilterService.dll"), pipe, "Chat", "Descargas"]);
        engine = new FilterServiceEngine(pipe);
        licensed = new LicensedEngine(engine);
    }

    public void Dispose() { service.Kill(); service.WaitForExit(); }

    [Fact]
    public async Task SwitchingOnNeedsALicenceAndLeavesTheServiceUnchanged()
    {
        // The raw engine starts filtering first, so the licensed calls below fail on the licence
        // and not on the service's filter-off error.
        await engine.StartAsync();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => licensed.StartAsync());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => licensed.SetControlAsync(Ip, "Chat", true, "aa-bb-cc-dd-ee-ff"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => licensed.SetDeviceBlockedAsync(Ip, true));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => licensed.SetSpeedLimitAsync(Ip, 5));
        // The reads pass without a licence and show that none of the refused calls changed the
        // service.
        Assert.Empty(await licensed.GetBlockedIpsAsync());
        Assert.All((await licensed.GetControlStatesAsync(Ip)).Values, Assert.False);
        Assert.Null(await licensed.GetSpeedLimitAsync(Ip));
        Assert.False((await licensed.GetFilterHealthAsync(Ip)).Attached);
    }

    [Fact]
    public async Task SwitchingOffAndStoppingWorkWithoutALicence()
    {
        await licensed.ObserveNetworkAsync();
        await engine.StartAsync();
        await engine.SetControlAsync(Ip, "Chat", true);
        await engine.SetDeviceBlockedAsync(Ip, true);
        await engine.SetSpeedLimitAsync(Ip, 5);
        // The wrapper's IsRunning is expected to follow the inner engine, which was started
        // directly.
        Assert.True(licensed.IsRunning);
        Assert.Equal(new Dictionary<string, bool> { ["Chat"] = true, ["Descargas"] = false }, await licensed.GetControlStatesAsync(Ip));
        Assert.Equal([Ip], await licensed.GetBlockedIpsAsync());
        Assert.Equal(5, await licensed.GetSpeedLimitAsync(Ip));
        Assert.Equal(new ControlFilterHealth(true, null, null), await licensed.GetFilterHealthAsync(Ip));

        await licensed.SetControlAsync(Ip, "Chat", false, "aa-bb-cc-dd-ee-ff");
        await licensed.SetDeviceBlockedAsync(Ip, false);
        Assert.False((await licensed.GetControlStatesAsync(Ip))["Chat"]);
        Assert.Empty(await licensed.GetBlockedIpsAsync());
        // Stopping clears every rule in the service, so the limit that was never switched off
        // reads back as null.
        await licensed.StopAsync();
        Assert.False(licensed.IsRunning);
        Assert.Null(await licensed.GetSpeedLimitAsync(Ip));
        Assert.False((await licensed.GetFilterHealthAsync(Ip)).Attached);
    }

    [Fact]
    public async Task TheServicesErrorTextArrivesAsTheMessage()
    {
        // Without a start, the service refuses to switch a control on. Its error text crosses the
        // pipe unchanged, and IsRunning stays false.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SetControlAsync(Ip, "Chat", true));
        Assert.Equal("El filtro está apagado: inícialo antes de activar un control.", error.Message);
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public async Task WithoutAServiceTheEngineGivesUpWithinSeconds()
    {
        var clock = Stopwatch.StartNew();
        // Nothing listens on this name, so the connect waits out the five-second limit. The
        // ten-second bound leaves room for that.
        await Assert.ThrowsAsync<TimeoutException>(() => new FilterServiceEngine("no-service-" + pipe).GetBlockedIpsAsync());
        Assert.InRange(clock.Elapsed.TotalSeconds, 0, 10);
    }
}
