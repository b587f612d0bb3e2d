/*
 * Fetches and checks a signed release notice. CheckAsync downloads a small JSON envelope for the
 * product, reads it as a SignedLease and passes it to Verify. Verify checks the ECDSA signature
 * first and then the contents. A notice is returned only if it names the same product, a newer
 * version, an https page on the expected host without user info, and a 64-character hex SHA-256.
 */
using System.Net.Http.Json;using System.Security.Cryptography;using System.Text;using System.Text.Json;
namespace Meldeza.Licensing;
public sealed record ReleaseNotice(string Product, string Version, string PageUrl, string Sha256);
public static class Updates
{
 public static ReleaseNotice Verify(SignedLease signed, string publicKey, string product, Version installed)
 {
  if (signed.Payload.Length > 8192 || signed.Signature.Length > 256)
   throw new CryptographicException();
  using ECDsa verifier=ECDsa.Create(); verifier.ImportFromPem(publicKey);
  byte[] data=Convert.FromBase64String(signed.Payload);
  if(!verifier.VerifyData(data,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256))
   throw new CryptographicException();
  var notice=JsonSerializer.Deserialize<ReleaseNotice>(data)
   ??throw new CryptographicException();
  // Versions compare component by component, so 1.10 is newer than 1.9; an equal version is
  // rejected rather than returned.
  if(notice.Product!=product || !Version.TryParse(notice.Version,out var latest) || latest<=installed ||
   !Uri.TryCreate(notice.PageUrl,UriKind.Absolute,out var uri) || uri.Scheme!="https" ||
   uri.Host!="updates.example" || uri.UserInfo!="" || notice.Sha256.Length!=64 ||
   !notice.Sha256.All(Uri.IsHexDigit))
   throw new CryptographicException();
  return notice;
 }
 public static async Task<ReleaseNotice?> CheckAsync(string publicKey, string product, Version installed)
 {
  try
  {
   using HttpClient http=new(new HttpClientHandler{AllowAutoRedirect=false});
   // An overly large body throws, so the buffer cap ends the check with null.
   http.Timeout=TimeSpan.FromSeconds(5); http.MaxResponseContentBufferSize=12*1024;
   // Any product other than HALLEYCUT reads the editor's notice path.
   string notices=product=="HALLEYCUT"?"halleycut":"meldeza-editor";
   byte[] bytes=await http.GetByteArrayAsync($"https://updates.example/releases/{notices}/latest.json");
   if(bytes.Length>12*1024)return null;
   var signed=JsonSerializer.Deserialize<SignedLease>(bytes,new JsonSerializerOptions{PropertyNameCaseInsensitive=true});
   return signed is null?null:Verify(signed,publicKey,product,installed);
  }catch{return null;}
 }
}
