/*
 * Wraps the Windows Runtime tethering manager for the connection profile that has Internet access.
 * It reads the access point settings, lists connected clients with their IPv4 address and host
 * name, and starts or stops sharing. Each call builds a new manager through Manager, so a missing
 * Internet profile shows up as an Unavailable status, a null configuration or an error. Failures
 * reach callers as InvalidOperationException carrying a Spanish message.
 */
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace MiRouter.Core;

public enum HotspotState { Unavailable, Off, Starting, Running }

public sealed record HotspotConfiguration(string Ssid, string Password);

public sealed record HotspotClient(string Mac, string? Ip, string? HostName);

public sealed record HotspotStatus(HotspotState State, string? Ssid, int ClientCount, string? Message, IReadOnlyList<HotspotClient> Clients);

/// <summary>
/// The Windows Mobile Hotspot, shared from the Internet connection profile.
/// </summary>
public sealed class HotspotService
{
    private const string NoInternet = "No hay una conexión a Internet que compartir.";

    /// <summary>
    /// Gives null when Windows reports no Internet connection profile, and callers treat that as
    /// nothing to share.
    /// </summary>
    private static NetworkOperatorTetheringManager? Manager()
        => NetworkInformation.GetInternetConnectionProfile() is { } profile
            ? NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile)
            : null;

    /// <summary>
    /// Task.Run moves the synchronous WinRT calls off the caller's thread.
    /// </summary>
    public Task<HotspotConfiguration?> GetConfigurationAsync() => Task.Run(() =>
        Manager()?.GetCurrentAccessPointConfiguration() is { } current
            ? new HotspotConfiguration(current.Ssid, current.Passphrase)
            : null);

    public Task<HotspotStatus> GetStatusAsync() => Task.Run(() =>
    {
        if (Manager() is not { } manager)
            return new HotspotStatus(HotspotState.Unavailable, null, 0, NoInternet, []);
        // A client without an IPv4 host name gets a null Ip, and MainViewModel's refresh skips
        // such clients.
        var clients = manager.GetTetheringClients().Select(client => new HotspotClient(client.MacAddress,
            client.HostNames.FirstOrDefault(host => host.Type == HostNameType.Ipv4)?.CanonicalName,
            client.HostNames.FirstOrDefault(host => host.Type == HostNameType.DomainName)?.DisplayName)).ToList();
        // Any other operational state, such as Unknown, maps to Unavailable.
        var state = manager.TetheringOperationalState switch
        {
            TetheringOperationalState.On => HotspotState.Running,
            TetheringOperationalState.InTransition => HotspotState.Starting,
            TetheringOperationalState.Off => HotspotState.Off,
            _ => HotspotState.Unavailable
        };
        return new HotspotStatus(state, manager.GetCurrentAccessPointConfiguration().Ssid, clients.Count,
            state == HotspotState.Starting ? "La zona Wi-Fi se está iniciando…" : null, clients);
    });

    /// <summary>
    /// Applies the name and password when they differ from the current ones, then starts the
    /// hotspot unless it is already running.
    /// </summary>
    public async Task StartAsync(string ssid, string password)
    {
        if (string.IsNullOrWhiteSpace(ssid)) throw new InvalidOperationException("Escribe el nombre de la red Wi-Fi.");
        // Eight characters is the minimum length of a WPA2 passphrase.
        if (password.Length < 8) throw new InvalidOperationException("La contraseña Wi-Fi necesita al menos 8 caracteres.");
        var manager = Manager() ?? throw new InvalidOperationException(NoInternet);
        try
        {
            var current = manager.GetCurrentAccessPointConfiguration();
            // The access point is reconfigured only when the name or password differs from the
            // current settings.
            if (current.Ssid != ssid || current.Passphrase != password)
            {
                current.Ssid = ssid;
                current.Passphrase = password;
                await manager.ConfigureAccessPointAsync(current);
            }
            // A start is requested only when sharing is not already on, so a second StartAsync
            // only applies changed settings. InTransition still sends a start request.
            if (manager.TetheringOperationalState != TetheringOperationalState.On)
                Check(await manager.StartTetheringAsync(), "activar");
        }
        catch (Exception exception) when (exception is not InvalidOperationException)
        {
            // Errors other than InvalidOperationException, such as WinRT failures, are wrapped
            // with a prefix. Check's own InvalidOperationException passes through unwrapped
            // because of the filter.
            throw new InvalidOperationException("No se pudo configurar la zona Wi-Fi: " + exception.Message, exception);
        }
    }

    public async Task StopAsync()
    {
        // Without an Internet profile there is no manager, and the call returns without doing
        // anything.
        if (Manager() is { } manager) Check(await manager.StopTetheringAsync(), "apagar");
    }

    private static void Check(NetworkOperatorTetheringOperationResult result, string action)
    {
        // The extra error text is preferred. When it is empty, the name of the status value is
        // shown instead.
        if (result.Status != TetheringOperationStatus.Success)
            throw new InvalidOperationException($"No se pudo {action} la zona Wi-Fi: {(string.IsNullOrEmpty(result.AdditionalErrorMessage) ? result.Status.ToString() : result.AdditionalErrorMessage)}");
    }
}
