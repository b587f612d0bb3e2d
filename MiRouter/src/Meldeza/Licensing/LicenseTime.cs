/*
 * Formats remaining seconds as hh:mm:ss, prefixed with days when any; for example, 90061 gives "1
 * d 01:01:01".
 */
namespace Meldeza.Licensing;
public static class LicenseTime
{
 public static string Format(long seconds)
 {
  if (seconds <= 0) return "Vencida";
  var span = TimeSpan.FromSeconds(seconds);
  return span.Days > 0
   ? $"{span.Days} d {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}"
   : $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
 }
}
