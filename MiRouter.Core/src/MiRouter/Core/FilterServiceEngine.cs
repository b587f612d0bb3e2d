/*
 * Sends each engine call to the filter service as one JSON line over a new named-pipe connection,
 * and turns the single reply line into a result element, an exception or nothing. Every public
 * member goes through Send, which connects, writes, reads and disposes the pipe within one
 * five-second limit. The typed getters then shape the returned element. IsRunning is a local flag
 * set after a start or stop request returns without error, and is never read back from the
 * service.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace MiRouter.Core;

/// <summary>
/// Client of the SOLVOZATrafficFilter service over its named pipe: one JSON request per line
/// (command, ip, control, on, mac, rate), answered by one line holding a result or an error text.
/// </summary>
public sealed class FilterServiceEngine(string pipeName = "SOLVOZATrafficFilter") : IEngine
{
    public bool IsRunning { get; private set; }

    public async Task StartAsync(CancellationToken token = default) { await Send("start", token); IsRunning = true; }
    public async Task StopAsync(CancellationToken token = default) { await Send("stop", token); IsRunning = false; }
    public Task ObserveNetworkAsync(CancellationToken token = default) => Send("observe", token);
    public async Task<ControlFilterHealth> GetFilterHealthAsync(string ip, CancellationToken token = default)
        => (await Send("health", token, ip)).Deserialize<ControlFilterHealth>()!;
    public async Task<IReadOnlySet<string>> GetBlockedIpsAsync(CancellationToken token = default)
        => (await Send("blocked", token)).EnumerateArray().Select(ip => ip.GetString()!).ToHashSet();
    public async Task<IReadOnlyDictionary<string, bool>> GetControlStatesAsync(string ip, CancellationToken token = default)
        => (await Send("controls", token, ip)).EnumerateObject().ToDictionary(control => control.Name, control => control.Value.GetBoolean());
    public async Task<double?> GetSpeedLimitAsync(string ip, CancellationToken token = default)
        => await Send("limit", token, ip) is { ValueKind: JsonValueKind.Number } rate ? rate.GetDouble() : null;
    public Task SetSpeedLimitAsync(string ip, double rate, CancellationToken token = default) => Send("set-limit", token, ip, rate: rate);
    public Task SetDeviceBlockedAsync(string ip, bool on, CancellationToken token = default) => Send("block", token, ip, on: on);
    public Task SetControlAsync(string ip, string control, bool on, string? mac = null, CancellationToken token = default)
        => Send("control", token, ip, control, on, mac);

    private async Task<JsonElement> Send(string command, CancellationToken token, string? ip = null, string? control = null, bool? on = null, string? mac = null, double? rate = null)
    {
        // The linked source cancels when the caller's token does or after five seconds, whichever
        // comes first. That one token bounds the connect, the write and the read together.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        string? line;
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { command, ip, control, on, mac, rate }).AsMemory(), timeout.Token);
            line = await reader.ReadLineAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only a cancellation caused by the five-second limit becomes a TimeoutException. A
            // cancellation of the caller's own token is not caught and propagates as
            // OperationCanceledException.
            throw new TimeoutException("El servicio SOLVOZATrafficFilter no responde.");
        }
        using var reply = JsonDocument.Parse(line ?? throw new IOException("El servicio SOLVOZATrafficFilter cerró la conexión."));
        if (reply.RootElement.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetString());
        // Clone keeps the element usable after the JsonDocument is disposed when this method
        // returns. A reply with neither error nor result gives a default (Undefined) element.
        return reply.RootElement.TryGetProperty("result", out var result) ? result.Clone() : default;
    }
}
