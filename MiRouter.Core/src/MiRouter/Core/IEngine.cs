namespace MiRouter.Core;

/// <summary>What the filter reports for one console: whether it is attached to it, and its measured rates in Mbps (null when not measured).</summary>
public sealed record ControlFilterHealth(bool Attached, double? DownMbps, double? UpMbps);

/// <summary>The console-control engine: the hotspot network watched, filtering on and off, and each console's block, speed limit and named controls.</summary>
public interface IEngine
{
    bool IsRunning { get; }
    Task StartAsync(CancellationToken token = default);
    Task StopAsync(CancellationToken token = default);
    Task ObserveNetworkAsync(CancellationToken token = default);
    Task<ControlFilterHealth> GetFilterHealthAsync(string ip, CancellationToken token = default);
    Task<IReadOnlySet<string>> GetBlockedIpsAsync(CancellationToken token = default);
    Task<IReadOnlyDictionary<string, bool>> GetControlStatesAsync(string ip, CancellationToken token = default);
    Task<double?> GetSpeedLimitAsync(string ip, CancellationToken token = default);
    Task SetSpeedLimitAsync(string ip, double rate, CancellationToken token = default);
    Task SetDeviceBlockedAsync(string ip, bool on, CancellationToken token = default);
    Task SetControlAsync(string ip, string control, bool on, string? mac = null, CancellationToken token = default);
}
