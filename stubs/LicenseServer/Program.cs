// Stand-in for the HALLEYCUT licence server, which cannot be had here. It listens where
// MiRouter/license-endpoint.json points (https://localhost:5443, development certificate) and
// refuses every activation with 403 Forbidden, whatever the key: it never signs a lease.
var app = WebApplication.Create(args);
app.MapPost("/v1/activate", () => Results.StatusCode(StatusCodes.Status403Forbidden));
app.Run("https://localhost:5443");
