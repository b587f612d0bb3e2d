/*
 * Checks an installation folder against release-manifest.json in its root: the manifest must name
 * a version and at least one file, and each listed file's SHA-256 must match. Any exception ends
 * the check early and becomes a FAIL result holding its message.
 */
using System.Security.Cryptography;using System.Text.Json;
namespace MiRouter.Core{public static class ReleaseVerifier{
/// <summary>
/// The added trailing separator stops a sibling folder from passing the prefix test: with root
/// C:\app, the path C:\app2\x fails.
/// </summary>
public static Verification Verify(string root){try{root=Path.GetFullPath(root);var prefix=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
var manifest=JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(root,"release-manifest.json")),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidDataException("Manifiesto vacío");
if(string.IsNullOrWhiteSpace(manifest.Version)||manifest.Files is null||manifest.Files.Length==0)throw new InvalidDataException("Manifiesto incompleto");
foreach(var file in manifest.Files){var path=Path.GetFullPath(Path.Combine(root,file.Path));if(!path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ruta fuera de la instalación");
// ToHexString yields uppercase hex, so the manifest's hash may be written in either case.
using var stream=File.OpenRead(path);if(!string.Equals(Convert.ToHexString(SHA256.HashData(stream)),file.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Archivo no verificado: "+file.Path);}
return new("PASS",manifest.Version,manifest.Files.Length);}catch(Exception x){return new("FAIL","",0,x.Message);}}
public sealed record Entry(string Path,string Sha256);public sealed record Manifest(string Version,Entry[] Files);public sealed record Verification(string Result,string Version,int VerifiedFiles,string? Error=null);}}
