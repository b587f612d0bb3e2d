/*
 * Signs and verifies a short-lived lease. Sign serialises a Lease to UTF-8 JSON, signs those exact
 * bytes with ECDSA over SHA-256 and base64-encodes both. Verify reverses this: it checks the
 * signature over the decoded bytes against a PEM public key before deserialising. It then requires
 * the lease to match the given product, device and nonce, and to be valid now for at most 300
 * seconds.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Meldeza.Licensing;
public sealed record Lease(string Product, string LicenseId, string Device, string Nonce, long Issued,
 long Expires, int MaxConsoles = 0, long? LicenseExpires = null, string? Plan = null);
public sealed record SignedLease(string Payload, string Signature);
public sealed record ActivationRequest(string Key, string Device, string Nonce,
 string Product = "MeldezaEditor");
public static class LeaseCrypto
{
 /// <summary>
 /// Gives the SHA-256 of the UTF-8 text as 64 uppercase hex characters.
 /// </summary>
 public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
 public static SignedLease Sign(Lease lease, ECDsa signer)
 {
  byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(lease);
  return new(Convert.ToBase64String(bytes), Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256)));
 }
 public static Lease Verify(SignedLease signed, string publicPem, string device, string nonce,
  DateTimeOffset now, string product = "MeldezaEditor")
 {
  // The size caps are checked before base64 decoding or key import, so oversized input is rejected
  // early.
  if (signed.Payload.Length > 4096 || signed.Signature.Length > 256)
   throw new CryptographicException("Respuesta no válida.");
  using ECDsa verifier = ECDsa.Create();
  verifier.ImportFromPem(publicPem);
  byte[] bytes = Convert.FromBase64String(signed.Payload);
  if (!verifier.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
   throw new CryptographicException("Firma de licencia no válida.");
  Lease lease = JsonSerializer.Deserialize<Lease>(bytes) ?? throw new CryptographicException();
  long seconds = now.ToUnixTimeSeconds();
  // Example with now = 1000: Issued 1010 and Expires 1200 passes, since issue may be up to 30 s
  // ahead and the lifetime of 190 is within 300. Expires 1000 fails, because expiry must be
  // strictly after now.
  if (lease.Product != product || lease.Device != device || lease.Nonce != nonce ||
   lease.Expires <= seconds || lease.Issued > seconds + 30 || lease.Expires - lease.Issued > 300 ||
   lease.Expires <= lease.Issued)
   throw new CryptographicException("Licencia vencida o no válida para este equipo.");
  // A null LicenseExpires skips this check; a paid-until time earlier than the lease's own expiry
  // is rejected.
  if (lease.LicenseExpires is long paidUntil && paidUntil < lease.Expires)
   throw new CryptographicException("Plazo de licencia no válido.");
  return lease;
 }
}
