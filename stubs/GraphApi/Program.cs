// Stand-in for the graph API server: the two endpoints that WebSettings names, for the one access
// token it is started with. Each request and each posted log is written to the output.
//   dotnet run --project stubs/GraphApi -- --urls http://127.0.0.1:5080 --token TOKEN
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var token = app.Configuration["token"];
var ids = new Dictionary<string, string>
{
    ["rid"] = NewId(),
    ["platform_rid"] = NewId(),
    ["platform_account_id"] = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString(),
    ["game_specific_id"] = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString(),
};

app.Use(async (context, next) =>
{
    Console.WriteLine($"POST {context.Request.Path} User-Agent: {context.Request.Headers.UserAgent}");
    if (string.IsNullOrEmpty(token) || context.Request.Query["access_token"] != token)
    {
        Console.WriteLine($"refused {context.Request.Path}: access token not accepted");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = new { message = "Invalid OAuth access token." } });
        return;
    }
    await next();
});

app.MapPost("/first_party_game_x_platform_user_get_rid", (GetIdParams request) =>
{
    lock (ids)
    {
        if (request.replace_rid)
            ids["rid"] = NewId();
        Console.WriteLine("ids " + string.Join(" ", ids.Select(id => $"{id.Key}={id.Value}")));
        return Results.Json(new Dictionary<string, string>(ids));
    }
});

app.MapPost("/first_party_x_platform_analytic_events", (AnalyticsBatch batch) =>
{
    if (batch.logs.Any(log => string.IsNullOrEmpty(log.logger)))
    {
        Console.WriteLine("refused batch: a log has no logger");
        return Results.Json(new { success = false, error_message = "Every log needs a logger." });
    }
    foreach (var log in batch.logs)
        Console.WriteLine($"log {log.logger} {log.analytics_event}");
    return Results.Json(new { success = true });
});

app.Run();

static string NewId() => Guid.NewGuid().ToString("N");

record GetIdParams(bool replace_rid);
record AnalyticsLog(string logger, string analytics_event);
record AnalyticsBatch(List<AnalyticsLog> logs);
