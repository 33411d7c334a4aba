// Stand-in for the game's online account service (not the real service): hosting, routes and JSON replies.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaradorService;

public static class Program
{
    public static void Main(string[] args)
    {
        bool hasUrls = args.Any(a => a == "--urls" || a.StartsWith("--urls=", StringComparison.Ordinal));
        ServiceHost.Build(args, hasUrls ? null : ServiceHost.DefaultUrl).Run();
    }
}

public static class ServiceHost
{
    public const string DefaultUrl = "http://127.0.0.1:18080";
    const string Expired = "Your session has expired. Please sign in again.";
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, DictionaryKeyPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Regex CharacterName = new(@"^[A-Za-z][A-Za-z -]{2,23}$", RegexOptions.CultureInvariant);

    /// <summary>The configured app bound to url; the caller runs StartAsync / StopAsync.</summary>
    public static WebApplication Create(string url) => Build(Array.Empty<string>(), url);

    /// <summary>Shared by Main and Create. url null leaves the address to --urls / configuration.</summary>
    public static WebApplication Build(string[] args, string url)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (url != null) builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(k => { k.AddServerHeader = false; k.Limits.MaxRequestBodySize = 64 * 1024; });
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (BadHttpRequestException e) when (!context.Response.HasStarted)
            {
                await Write(context, Fail(e.StatusCode, e.StatusCode == 413 ? "payload_too_large" : "bad_request",
                    e.StatusCode == 413 ? "The request body is too large." : "The request could not be read."));
            }
            catch (Exception) when (!context.Response.HasStarted)
            {
                await Write(context, Fail(500, "server_error", "Something went wrong on the server."));
            }
        });
        // Bodiless failures from routing (unknown route, wrong method) still get the error shape.
        app.UseStatusCodePages(async status =>
        {
            int code = status.HttpContext.Response.StatusCode;
            var reply = code switch
            {
                404 => Fail(404, "not_found", "No such endpoint."),
                405 => Fail(405, "method_not_allowed", "That method is not allowed here."),
                _ => Fail(code, "error", "The request could not be completed."),
            };
            await Write(status.HttpContext, reply);
        });
        Map(app.MapGroup("/api/v1"));
        WorldMapService.Map(app);
        app.UseWebSockets(); app.Map("/town", new World().Serve);
        return app;
    }

    static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/health", () => Ok(new { status = "ready", database = "memory" }));
        World.MapTicket(api);

        api.MapPost("/auth/register", async (HttpContext c) =>
        {
            var body = await ReadBody(c);
            if (body == null) return BadBody();
            string name = Str(body, "name").Trim(), email = Str(body, "email").Trim(), password = Str(body, "password");
            var details = new Dictionary<string, string[]>();
            if (name.Length == 0) details["name"] = new[] { "Choose an account name." };
            else if (name.Length > 80) details["name"] = new[] { "Use at most 80 characters for the account name." };
            if (email.IndexOf('@') <= 0 || email.LastIndexOf('@') == email.Length - 1) details["email"] = new[] { "Enter a valid email address." };
            else if (email.Length > 254) details["email"] = new[] { "Use at most 254 characters for the email address." };
            if (!Store.ValidPassword(password)) details["password"] = new[] { "Use 12–72 characters with a letter and a number." };
            if (details.Count > 0) return Fail(422, "validation_failed", "Some details need attention.", details);
            var issued = Store.Register(name, email, password);
            if (issued == null)
                return Fail(422, "email_taken", "That account could not be created.",
                    new() { ["email"] = new[] { "That email is already registered." } });
            return TokenReply(issued, 201);
        });

        api.MapPost("/auth/login", async (HttpContext c) =>
        {
            var body = await ReadBody(c);
            if (body == null) return BadBody();
            var issued = Store.Login(Str(body, "email").Trim(), Str(body, "password"));
            return issued == null ? Fail(401, "invalid_credentials", "The email or password is incorrect.") : TokenReply(issued, 200);
        });

        api.MapPost("/auth/logout", (HttpContext c) =>
            Store.Revoke(Bearer(c)) ? Ok(new { signed_out = true }) : Unauthenticated());

        api.MapGet("/classes", (HttpContext c) =>
            Store.AccountFor(Bearer(c)) == null ? Unauthenticated()
                : Ok(Store.Classes.Select(k => new { id = k.Id, name = k.Name, description = k.Description }).ToArray()));

        api.MapGet("/characters", (HttpContext c) =>
            Store.AccountFor(Bearer(c)) is string account ? Ok(Store.ListCharacters(account)) : Unauthenticated());

        api.MapPost("/characters", async (HttpContext c) =>
        {
            if (Store.AccountFor(Bearer(c)) is not string account) return Unauthenticated();
            var body = await ReadBody(c);
            if (body == null) return BadBody();
            string name = Str(body, "name").Trim();
            var cls = Store.FindClass(Str(body, "class"));
            var details = new Dictionary<string, string[]>();
            if (!CharacterName.IsMatch(name)) details["name"] = new[] { "Use 3–24 letters, spaces or hyphens, starting with a letter." };
            if (cls == null) details["class"] = new[] { "Choose one of the available classes." };
            if (details.Count > 0) return Fail(422, "validation_failed", "Some details need attention.", details);
            var (view, error) = Store.CreateCharacter(account, name, cls);
            return error switch
            {
                null => Ok(view, 201),
                "name_taken" => Fail(422, "name_taken", "That character could not be created.",
                    new() { ["name"] = new[] { "That character name is taken." } }),
                _ => Fail(422, "character_limit", $"You already have the maximum of {Store.MaxCharacters} characters."),
            };
        });

        api.MapGet("/characters/{id}", (HttpContext c, string id) =>
            OwnCharacter(c, id, Store.View));

        api.MapGet("/characters/{id}/inventory", (HttpContext c, string id) =>
            OwnCharacter(c, id, ch => ch.Inventory.Select(i => new { item_code = i.Code, name = i.Name, kind = i.Kind, quantity = i.Quantity }).ToArray()));

        api.MapGet("/characters/{id}/abilities", (HttpContext c, string id) =>
            OwnCharacter(c, id, ch => (Store.FindClass(ch.ClassId)?.Abilities ?? Array.Empty<Ability>())
                .Select(a => new { code = a.Code, name = a.Name, mana_cost = a.ManaCost }).ToArray()));

        Loadouts.Map(api);
        Encounters.Map(api);
    }

    static IResult OwnCharacter(HttpContext c, string id, Func<Character, object> read)
    {
        if (Store.AccountFor(Bearer(c)) is not string account) return Unauthenticated();
        var data = Store.WithCharacter(account, id, read);
        return data == null ? Fail(404, "not_found", "That character was not found.") : Ok(data);
    }

    internal static string Bearer(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
    }

    /// <summary>The top-level string fields of a JSON object body (non-strings become null); null when malformed.</summary>
    static async Task<Dictionary<string, string>> ReadBody(HttpContext c)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(c.Request.Body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in doc.RootElement.EnumerateObject())
                fields[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
            return fields;
        }
        catch (JsonException) { return null; }
    }

    static string Str(Dictionary<string, string> body, string key) => body.TryGetValue(key, out var v) && v != null ? v : "";

    internal static IResult Ok(object data, int status = 200) => Results.Json(new { data }, Json, statusCode: status);

    static IResult TokenReply(Issued issued, int status) =>
        Ok(new { access_token = issued.Token, expires_at = Store.Iso(issued.ExpiresAt) }, status);

    internal static IResult Fail(int status, string code, string message, Dictionary<string, string[]> details = null) =>
        Results.Json(details == null ? new { error = new { code, message } } : (object)new { error = new { code, message, details } },
            Json, statusCode: status);

    internal static IResult BadBody() => Fail(400, "bad_request", "The request body must be a JSON object.");

    internal static IResult Unauthenticated() => Fail(401, "unauthenticated", Expired);

    static Task Write(HttpContext c, IResult result) => result.ExecuteAsync(c);
}
