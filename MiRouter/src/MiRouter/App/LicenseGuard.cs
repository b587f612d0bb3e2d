using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Meldeza.Licensing;

namespace MiRouter.App;

/// <summary>
/// Keeps license state for the whole process: ActivateAsync sets validUntil, timing and currentKey
/// after a verified lease, and IsValid, EnsureValid and the text properties read them.
/// </summary>
internal static class LicenseGuard
{
    /// <summary>
    /// Redirects are off, a request gives up after 8 seconds, and response buffering is capped at
    /// 8192 bytes, the same limit ActivateAsync checks again on the body.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 8192 };
    /// <summary>
    /// Monotonic clock, so changing the system time cannot stretch validUntil; validUntil and
    /// CapturedMilliseconds are both offsets on it.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Deadline in Clock milliseconds; zero means not valid. Always accessed through Interlocked.
    /// </summary>
    private static long validUntil;
    private static string? currentKey;
    /// <summary>
    /// KeySuffix holds the last six characters of the normalized key, or an empty string if the key
    /// is shorter than six.
    /// </summary>
    private sealed record Timing(Lease Lease, long CapturedMilliseconds, string KeySuffix);
    private static Timing? timing;
    /// <summary>
    /// The key is stored encrypted with DPAPI for the current user, so other Windows accounts
    /// cannot read it back.
    /// </summary>
    private static readonly string Saved = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "HALLEYCUT", "activation.dat");

    public static string TimeRemainingText
    {
        get
        {
            var timing = Volatile.Read(ref LicenseGuard.timing);
            if (timing?.Lease.LicenseExpires is not { } expires) return "Plazo pendiente de verificar";
            // Counts from the lease's own Issued time plus local elapsed seconds. For example,
            // Issued 1000, LicenseExpires 4600 and 600000 ms elapsed give 4600 - 1000 - 600 = 3000
            // seconds; the result never drops below zero.
            var elapsed = (Clock.ElapsedMilliseconds - timing.CapturedMilliseconds) / 1000;
            long remaining = Math.Max(0, expires - timing.Lease.Issued - elapsed);
            return "Tiempo restante · " + LicenseTime.Format(remaining);
        }
    }

    public static string LicenseDetailsText
    {
        get
        {
            var timing = Volatile.Read(ref LicenseGuard.timing);
            if (timing is null) return "Comprobando licencia…";
            string plan = timing.Lease.Plan switch
            {
                "halley-trial-12h" => "Prueba de 12 horas",
                "halley-2d" => "2 días",
                "halley-1w" => "1 semana",
                "halley-1m" => "1 mes",
                "halley-3m" => "3 meses",
                "halley-1y" => "1 año",
                _ => "Licencia HALLEYCUT"
            };
            string expires = timing.Lease.LicenseExpires is { } seconds
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("dd/MM/yyyy HH:mm zzz")
                : "pendiente";
            // The pending note appears whenever validUntil has passed, such as when no renewal has
            // run within the five-minute window.
            return $"{plan} · Clave …{timing.KeySuffix} · Vence {expires}{(IsValid ? "" : " · Verificación pendiente")}";
        }
    }

    private static string Device()
    {
        // The 64-bit registry view lets a 32-bit process read the same MachineGuid. If the value
        // is missing, an IOException propagates out of ActivateAsync.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string value = key?.GetValue("MachineGuid") as string
            ?? throw new IOException("No se pudo identificar este equipo.");
        return LeaseCrypto.Hash("HALLEYCUT|" + value);
    }

    public static bool IsValid => Interlocked.Read(ref validUntil) > Clock.ElapsedMilliseconds;

    /// <summary>
    /// Returns an empty string on any failure, such as a missing file, a file from another user or
    /// corrupt data.
    /// </summary>
    public static string ReadSaved()
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(Saved), null, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    public static async Task ActivateAsync(string key)
    {
        string endpointPath = Path.Combine(AppContext.BaseDirectory, "license-endpoint.json");
        using var settings = JsonDocument.Parse(File.ReadAllText(endpointPath));
        // Rejects a non-absolute or non-https URI, a host ending in .invalid and embedded user
        // info, all before any network call.
        if (!Uri.TryCreate(settings.RootElement.GetProperty("Endpoint").GetString(),
                UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != "https" || endpoint.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(endpoint.UserInfo))
            throw new IOException("El servicio de activación aún no está configurado por el editor.");
        string device = Device();
        // A fresh 32-byte nonce is passed to Verify along with the device hash, which ties the
        // returned lease to this request.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Taken before the request, so network delay counts against the five-minute cap.
        long started = Clock.ElapsedMilliseconds;
        using var response = await Http.PostAsJsonAsync(new Uri(endpoint, "/v1/activate"),
            new ActivationRequest(key.Trim().ToUpperInvariant(), device, nonce, "HALLEYCUT"));
        // A 403 clears validity at once. Other error statuses throw at EnsureSuccessStatusCode and
        // leave the current deadline as it was.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            Interlocked.Exchange(ref validUntil, 0);
            throw new UnauthorizedAccessException("Clave inválida, vencida o bloqueada por un intento desde otro equipo. Solicita una revisión.");
        }
        response.EnsureSuccessStatusCode();
        byte[] body = await response.Content.ReadAsByteArrayAsync();
        if (body.Length > 8192) throw new IOException("Respuesta de activación demasiado grande.");
        var signed = JsonSerializer.Deserialize<SignedLease>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new IOException("Respuesta de activación no válida.");
        string publicKey = "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJ+M2mLsaUxrMme4AQQ7+YlqYqfJn\n" +
            "bxur1JsyeYCZYA3sDmrZNzMpqsPqSU0a+FX4Z6A/1zv/mURh7fDMoJJIug==\n" +
            "-----END PUBLIC KEY-----";
        var lease = LeaseCrypto.Verify(signed, publicKey, device, nonce,
            DateTimeOffset.UtcNow, "HALLEYCUT");
        // Uses the smaller of the time left until Expires and the lease length. For example,
        // Issued 1000, Expires 1300 and now 1100 give min(200, 300) = 200 s, which is 200000 ms.
        long remainingMilliseconds = Math.Min(lease.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            lease.Expires - lease.Issued) * 1000;
        // Capped at five minutes after the request started, so callers must renew periodically.
        // For example, started 10000, now 10500 and 200000 ms remaining give min(310000, 210500) =
        // 210500.
        Interlocked.Exchange(ref validUntil, Math.Min(started + 300_000, Clock.ElapsedMilliseconds + remainingMilliseconds));
        currentKey = key.Trim().ToUpperInvariant();
        Volatile.Write(ref LicenseGuard.timing, new Timing(lease, started,
            currentKey.Length < 6 ? "" : currentKey[^6..]));
        Directory.CreateDirectory(Path.GetDirectoryName(Saved)!);
        File.WriteAllBytes(Saved, ProtectedData.Protect(Encoding.UTF8.GetBytes(currentKey),
            null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Uses the key already in memory first and falls back to the saved file; an empty result still
    /// goes to the server.
    /// </summary>
    public static Task RenewAsync() => ActivateAsync(currentKey ?? ReadSaved());

    public static void EnsureValid()
    {
        if (!IsValid) throw new UnauthorizedAccessException(
            "Activa HALLEYCUT con una licencia válida antes de conectar o aplicar cambios.");
    }
}
