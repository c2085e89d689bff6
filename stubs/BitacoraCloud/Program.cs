// Stand-in for the cloud log API that BitacoraCloudService calls, for running this project where
// that service can't be had. It issues client-credentials tokens to the one client configured
// with --ClientId and --ClientSecret, and keeps the log entries in memory, printing each entry it
// stores or updates as one JSON line.
//   dotnet run --project stubs/BitacoraCloud -- --urls http://127.0.0.1:<port> --ClientId <id> --ClientSecret <secret>
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string clientId = app.Configuration["ClientId"], clientSecret = app.Configuration["ClientSecret"];
var tokens = new HashSet<string>();
var entries = new Dictionary<int, JsonObject>();
var unauthorized = new Dictionary<string, string> { ["Message"] = "Authorization has been denied for this request." };

app.MapPost("/identity/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(clientId) ||
        form["client_id"] != clientId || form["client_secret"] != clientSecret)
    {
        return Results.BadRequest(new { error = "invalid_client" });
    }

    string token = Guid.NewGuid().ToString("N");
    lock (tokens) tokens.Add(token);
    return Results.Ok(new { access_token = token, expires_in = "3600", token_type = "Bearer" });
});

app.MapPost("/api/v1.0/bitacora/agregar", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Json(unauthorized, statusCode: 401);
    var entry = (JsonObject)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    var errores = new List<string>();
    if (!Guid.TryParse(Text(entry, "clave_cliente"), out _)) errores.Add("clave_cliente debe ser un GUID.");
    if (string.IsNullOrEmpty(Text(entry, "clave_proceso"))) errores.Add("clave_proceso es requerido.");
    // tipo_version, tipo_proceso and situacion take the values of their enums: 1, 2 or 3.
    foreach (var field in new[] { "tipo_version", "tipo_proceso", "situacion" })
    {
        if (!(Text(entry, field) is "1" or "2" or "3")) errores.Add($"{field} no es un valor válido (1, 2, 3).");
    }

    if (errores.Count > 0) return Results.BadRequest(new { errores });
    lock (entries)
    {
        int id = entries.Count + 1;
        entry["id_bitacora"] = id;
        entry["fecha_hora_operacion"] = DateTime.Now;
        entries[id] = entry;
        return Stored(entry);
    }
});

app.MapPost("/api/v1.0/bitacora/actualizar", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Json(unauthorized, statusCode: 401);
    var changes = (JsonObject)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    lock (entries)
    {
        if (!int.TryParse(Text(changes, "id_bitacora"), out int id) || !entries.TryGetValue(id, out var entry))
        {
            return Results.BadRequest(new { errores = new[] { $"No existe la bitácora con id_bitacora {Text(changes, "id_bitacora")}." } });
        }

        foreach (var change in changes.ToList())
        {
            entry[change.Key] = change.Value?.DeepClone();
        }

        entry["fecha_hora_operacion"] = DateTime.Now;
        return Stored(entry);
    }
});

app.Run();

bool Authorized(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    lock (tokens) return header.StartsWith("Bearer ") && tokens.Contains(header.Substring(7));
}

static string Text(JsonObject entry, string field) => entry[field]?.ToString();

static IResult Stored(JsonObject entry)
{
    Console.WriteLine(entry.ToJsonString());
    return Results.Ok(new { id_bitacora = (int)entry["id_bitacora"], fecha_hora_operacion = (DateTime)entry["fecha_hora_operacion"] });
}
