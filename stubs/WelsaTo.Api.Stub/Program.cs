// Stand-in for the WelsaTo API server: a small working replacement, not the real service.
// Start: dotnet run --project stubs/WelsaTo.Api.Stub -- --urls http://127.0.0.1:5080
using WelsaTo.Api.Stub;

var builder = WebApplication.CreateBuilder(args);
var seedPath = builder.Configuration["Seed:File"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var state = StubState.Load(seedPath);
builder.Services.AddSingleton(state);

var app = builder.Build();
var signingKey = app.Configuration["Rbac:SigningKey"];

// Every route needs a bearer token: one listed in the seed, or an RBAC token signed with the
// configured key.
app.Use(async (context, next) =>
{
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    var caller = token is null ? null : state.FindCaller(token) ?? RbacToken.Read(token, signingKey, app.Configuration["Rbac:Issuer"], app.Configuration["Rbac:Audience"]);
    if (caller is null)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    context.Items[nameof(Caller)] = caller;
    await next();
});

app.MapCoreRoutes(state);
app.MapWorkItemsRoutes(state);
app.MapCoachingAnalyticsRoutes(state);
app.MapMarketplaceRoutes(state);
app.MapTemplatesRoutes(state);
app.MapClarifierRoutes(state);
app.MapStatusRoutes(state);
app.MapConversationRoutes(state);

app.Run();
