using System.Collections.ObjectModel;
using System.Windows.Threading;
using MiRouter.Core;

namespace MiRouter.App;

/// <summary>
/// The hotspot's consoles, one DeviceViewModel per MAC kept across refreshes, with what the engine
/// reports for each. A timer refreshes every second.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly IEngine _engine;
    private readonly HotspotService _hotspot;
    private readonly Dictionary<string, DeviceViewModel> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DeviceViewModel? _selectedDevice;
    private bool _refreshing, _observing;

    public MainViewModel(IEngine engine, HotspotService hotspot)
    {
        _engine = engine;
        _hotspot = hotspot;
        _timer.Tick += async (_, _) => await RefreshAsync(false);
        _timer.Start();
    }

    public ObservableCollection<DeviceViewModel> Devices { get; } = [];
    public DeviceViewModel? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            var previous = _selectedDevice;
            if (!SetProperty(ref _selectedDevice, value)) return;
            if (previous != null) previous.IsSelected = false;
            if (value != null) value.IsSelected = true;
        }
    }

    /// <summary>
    /// Consoles that are blocked or have a control on while the filter is not attached to them.
    /// </summary>
    public IReadOnlyList<DeviceViewModel> Incidents => Devices.Where(device => device.HasActiveFilters && !device.FilterAttached).ToList();
    public bool HasActiveFilters => Devices.Any(device => device.HasActiveFilters);

    /// <summary>
    /// A timed refresh is skipped while another runs; a forced one always runs. Everything is read
    /// before the list changes, so an error from the engine or the hotspot leaves it as it was.
    /// </summary>
    public async Task RefreshAsync(bool force)
    {
        if (_refreshing && !force) return;
        _refreshing = true;
        try
        {
            if (!_observing)
            {
                await _engine.ObserveNetworkAsync();
                _observing = true;
            }
            var status = await _hotspot.GetStatusAsync();
            var blocked = await _engine.GetBlockedIpsAsync();
            var read = new List<(HotspotClient Client, string Ip, IReadOnlyDictionary<string, bool> Controls, double? Limit, ControlFilterHealth Health)>();
            foreach (var client in status.Clients)
                if (client.Ip is { } ip)
                    read.Add((client, ip, await _engine.GetControlStatesAsync(ip), await _engine.GetSpeedLimitAsync(ip), await _engine.GetFilterHealthAsync(ip)));
            foreach (var device in Devices.Where(device => !read.Any(item => item.Client.Mac.Equals(device.MAC, StringComparison.OrdinalIgnoreCase))).ToList())
                Devices.Remove(device);
            foreach (var (client, ip, controls, limit, health) in read)
            {
                if (!_known.TryGetValue(client.Mac, out var device))
                    _known[client.Mac] = device = new DeviceViewModel(_engine, () => RefreshAsync(true), client.Mac, ip, client.HostName);
                device.Update(ip, blocked.Contains(ip), controls, limit, health);
                if (!Devices.Contains(device)) Devices.Add(device);
            }
            OnPropertyChanged(nameof(HasActiveFilters));
            OnPropertyChanged(nameof(Incidents));
        }
        catch { }
        finally { _refreshing = false; }
    }
}
