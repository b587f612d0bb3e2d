// Stand-in for the SOLVOZATrafficFilter Windows service (Service/MiRouter.FilterService.exe), which
// is not part of this source. It serves the service's named pipe and keeps its rules in memory;
// it measures and filters no traffic.
// Usage: MiRouter.FilterService [pipe name] [control names…]
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

// Each line a client writes to the pipe is handled as one JSON request under a single lock and
// answered with one JSON line holding either result or error. The rules are kept only in memory,
// and stop clears them all. Health reports attached whenever filtering is on and the IP has a
// block, a control or a limit, and both rates are always null.
var pipeName = args.Length > 0 ? args[0] : "SOLVOZATrafficFilter";
var offered = args.Skip(1).ToArray();
var blocked = new HashSet<string>();
var controls = new Dictionary<string, HashSet<string>>();
var limits = new Dictionary<string, double>();
bool observing = false, filtering = false;

var gate = new object();
// The next listener is made before a connection is served: on Linux, a pipe whose last listener
// closes drops the connections still waiting on it.
var listener = Listener();
while (true)
{
    await listener.WaitForConnectionAsync();
    var connected = listener;
    listener = Listener();
    _ = Serve(connected);
}

NamedPipeServerStream Listener() => new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

async Task Serve(NamedPipeServerStream pipe)
{
    await using (pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            while (await reader.ReadLineAsync() is { } line)
            {
                string reply;
                lock (gate) reply = Handle(line);
                await writer.WriteLineAsync(reply);
            }
        }
        catch (IOException) { }
    }
}

string Handle(string line)
{
    try
    {
        var request = JsonNode.Parse(line)!;
        var ip = (string?)request["ip"] ?? "";
        var on = (bool?)request["on"] ?? false;
        var active = controls.GetValueOrDefault(ip) ?? [];
        object? result = (string?)request["command"] switch
        {
            "observe" => Observe(),
            "start" => filtering = true,
            "stop" => Stop(),
            "health" => new { Attached = filtering && (blocked.Contains(ip) || active.Count > 0 || limits.ContainsKey(ip)), DownMbps = (double?)null, UpMbps = (double?)null },
            "blocked" => blocked,
            "controls" => offered.ToDictionary(name => name, active.Contains),
            "limit" => limits.TryGetValue(ip, out var rate) ? rate : null,
            "set-limit" => SetLimit(ip, (double?)request["rate"] ?? 0),
            "block" => RequireFiltering(on) && (on ? blocked.Add(ip) : blocked.Remove(ip)),
            "control" => SetControl(ip, (string?)request["control"] ?? "", on),
            var command => throw new InvalidOperationException($"Orden desconocida: {command}.")
        };
        return JsonSerializer.Serialize(new { result });
    }
    catch (Exception exception) { return JsonSerializer.Serialize(new { error = exception.Message }); }
}

bool Observe()
{
    if (!observing) Console.WriteLine("Observando la red de la zona Wi-Fi.");
    return observing = true;
}

bool RequireFiltering(bool on) => !on || filtering ? true : throw new InvalidOperationException("El filtro está apagado: inícialo antes de activar un control.");

bool Stop()
{
    filtering = false;
    blocked.Clear(); controls.Clear(); limits.Clear();
    return true;
}

bool SetLimit(string ip, double rate)
{
    RequireFiltering(rate > 0);
    return rate > 0 ? (limits[ip] = rate) > 0 : limits.Remove(ip);
}

bool SetControl(string ip, string control, bool on)
{
    if (!offered.Contains(control)) throw new InvalidOperationException($"Control desconocido: {control}.");
    RequireFiltering(on);
    if (!controls.TryGetValue(ip, out var active)) controls[ip] = active = [];
    return on ? active.Add(control) : active.Remove(control);
}
