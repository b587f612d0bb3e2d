/*
 * Holds the state of one hotspot client, keyed by MAC, and turns the user's block, speed-limit and
 * per-control toggles into engine calls. MainViewModel's refresh pushes the engine's state in
 * through Update. Every command goes through Run, which may start the engine first, records any
 * failure in Error, and then awaits the refresh callback. That way the switches show what the
 * engine reports, not what was clicked. Switches are kept by name across updates, and
 * TrafficHistory holds at most the last 60 samples.
 */
using System.Collections.ObjectModel;
using MiRouter.Core;

namespace MiRouter.App;

/// <summary>
/// One console of the hotspot, by MAC: the name the user gives it, what the engine reports for it
/// and its switches, which go through the app's licensed engine.
/// </summary>
public sealed class DeviceViewModel : ObservableObject
{
    private readonly IEngine _engine;
    private readonly Func<Task> _refresh;
    private string _displayName, _ip, _limitText = "";
    private bool _blocked, _filterAttached, _isSelected;
    private double? _speedLimit;
    private string? _error;

    public DeviceViewModel(IEngine engine, Func<Task> refresh, string mac, string ip, string? hostName)
    {
        _engine = engine;
        _refresh = refresh;
        MAC = mac;
        _ip = ip;
        _displayName = string.IsNullOrWhiteSpace(hostName) ? ip : hostName;
        BlockCommand = new AsyncRelayCommand(() =>
        {
            // The target state is read before the call, so the command toggles. Only the blocking
            // direction can start the engine.
            var on = !Blocked;
            return Run(on, () => _engine.SetDeviceBlockedAsync(IP, on));
        });
        LimitCommand = new AsyncRelayCommand(() =>
        {
            // Empty text counts as 0, which removes the limit without starting the engine. Text
            // that does not parse, or a negative number, sets Error and makes no engine call. For
            // example, "5" sends rate 5 and starts the engine if needed.
            if (!double.TryParse(string.IsNullOrWhiteSpace(LimitText) ? "0" : LimitText, out var rate) || rate < 0)
            {
                Error = "Escribe el límite en Mbps, o déjalo vacío para quitarlo.";
                return Task.CompletedTask;
            }
            return Run(rate > 0, () => _engine.SetSpeedLimitAsync(IP, rate));
        });
    }

    public string MAC { get; }
    public string IP { get => _ip; private set => SetProperty(ref _ip, value); }
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public bool Blocked { get => _blocked; private set => SetProperty(ref _blocked, value); }
    public bool FilterAttached { get => _filterAttached; private set => SetProperty(ref _filterAttached, value); }
    /// <summary>
    /// A changed limit rewrites LimitText, so anything the user has typed is replaced when a
    /// refresh brings a different limit. An unchanged limit leaves the text alone.
    /// </summary>
    public double? SpeedLimit { get => _speedLimit; private set { if (SetProperty(ref _speedLimit, value)) LimitText = value?.ToString() ?? ""; } }
    public string LimitText { get => _limitText; set => SetProperty(ref _limitText, value); }
    public string? Error { get => _error; private set => SetProperty(ref _error, value); }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public bool HasActiveFilters => Blocked || Controls.Any(control => control.On);
    public ObservableCollection<ControlSwitch> Controls { get; } = [];
    public List<TrafficPoint> TrafficHistory { get; } = [];
    public AsyncRelayCommand BlockCommand { get; }
    public AsyncRelayCommand LimitCommand { get; }
    public event Action? TrafficChanged;

    internal void Update(string ip, bool blocked, IReadOnlyDictionary<string, bool> controls, double? limit, ControlFilterHealth health)
    {
        IP = ip;
        Blocked = blocked;
        SpeedLimit = limit;
        FilterAttached = health.Attached;
        // Switches whose names the engine no longer reports are removed. ToList copies them first,
        // so the collection is not changed while it is being enumerated.
        foreach (var gone in Controls.Where(control => !controls.ContainsKey(control.Name)).ToList()) Controls.Remove(gone);
        foreach (var (name, on) in controls)
        {
            // Existing switches are updated in place, so their bindings and commands survive each
            // refresh.
            if (Controls.FirstOrDefault(control => control.Name == name) is { } existing) existing.On = on;
            else Controls.Add(new ControlSwitch(name, on, Toggle));
        }
        // Keeps a sliding window of 60 samples, one added per Update, with the oldest dropped
        // first.
        if (TrafficHistory.Count >= 60) TrafficHistory.RemoveAt(0);
        TrafficHistory.Add(new TrafficPoint(DateTimeOffset.UtcNow, health.DownMbps, health.UpMbps));
        TrafficChanged?.Invoke();
    }

    private Task Toggle(ControlSwitch control)
    {
        var on = !control.On;
        return Run(on, () => _engine.SetControlAsync(IP, control.Name, on, MAC));
    }

    /// <summary>
    /// Starts the engine before switching something on, shows what the operation throws, and
    /// re-reads the state so each switch shows what the engine holds.
    /// </summary>
    private async Task Run(bool on, Func<Task> operation)
    {
        Error = null;
        try
        {
            if (on && !_engine.IsRunning) await _engine.StartAsync();
            await operation();
        }
        catch (Exception exception) { Error = exception.Message; }
        // The refresh runs even after a failed operation, so the view goes back to the engine's
        // state.
        await _refresh();
        // Raising Blocked and each On again makes a toggle the user clicked snap back to the
        // stored value, even when the refresh left that value unchanged.
        OnPropertyChanged(nameof(Blocked));
        foreach (var control in Controls) control.Refresh();
    }
}

/// <summary>
/// One named control of a console and its switch.
/// </summary>
public sealed class ControlSwitch : ObservableObject
{
    private bool _on;

    public ControlSwitch(string name, bool on, Func<ControlSwitch, Task> toggle)
    {
        Name = name;
        _on = on;
        ToggleCommand = new AsyncRelayCommand(() => toggle(this));
    }

    public string Name { get; }
    public bool On { get => _on; set => SetProperty(ref _on, value); }
    public AsyncRelayCommand ToggleCommand { get; }
    internal void Refresh() => OnPropertyChanged(nameof(On));
}
