// Stand-ins, on this machine, for the hosts that WebHook2019 talks to (see the README):
//  - login.windows.net: Azure AD sign-in, a plain stand-in (instance discovery and client-credential tokens);
//  - manage.office.com: a small working replacement of the Office 365 Management Activity API;
//  - graph.microsoft.com: a small working replacement of Microsoft Graph's users.
// Listens on 127.0.0.1:443 over TLS and answers by the request's Host; its data come from data.json.
// Usage: dotnet Stubs.dll <data.json> <certificate.pem> <key.pem> (stubs/run.sh starts it).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var data = JsonNode.Parse(File.ReadAllText(args[0]))!;
string strTenant = (string)data["tenant"]!;
JsonArray apps = data["apps"]!.AsArray();
JsonArray users = data["users"]!.AsArray();
int nBlobsPerPage = (int)data["blobsPerPage"]!, nRecordsPerBlob = (int)data["recordsPerBlob"]!, nUsersPerPage = (int)data["usersPerPage"]!;
string[] contentTypes = { "Audit.AzureActiveDirectory", "Audit.Exchange", "Audit.SharePoint", "Audit.General", "DLP.All" };
string[] graphDefaultProperties = { "businessPhones", "displayName", "givenName", "jobTitle", "mail", "mobilePhone", "officeLocation", "preferredLanguage", "surname", "userPrincipalName", "id" };

var tokens = new ConcurrentDictionary<string, (string Tenant, string ClientId, string Resource)>();
var subscriptions = new ConcurrentDictionary<(string Tenant, string ContentType), string>();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(X509Certificate2.CreateFromPemFile(args[1], args[2]))));
var app = builder.Build();

// the app whose bearer token was issued for this resource (and, where given, this tenant), if the data file grants it the right
bool Granted(HttpContext ctx, string? strPathTenant, string strResource, string strRight)
{
    string strAuth = ctx.Request.Headers.Authorization.ToString();
    if (!strAuth.StartsWith("Bearer ") || !tokens.TryGetValue(strAuth.Substring(7), out var token)
        || token.Resource != strResource || (strPathTenant != null && strPathTenant != token.Tenant))
    {
        return false;
    }
    return apps.Any(a => (string)a!["clientId"]! == token.ClientId && (bool)a[strRight]!);
}

List<JsonNode?> Records(string strContentType) => data["records"]![strContentType]?.AsArray().ToList() ?? new List<JsonNode?>();
DateTime? Utc(string? strTime) => DateTime.TryParse(strTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime time) ? time : null;

// login.windows.net
app.MapGet("/common/discovery/instance", (string authorization_endpoint) =>
    Results.Json(new Dictionary<string, string> { ["tenant_discovery_endpoint"] = authorization_endpoint.Replace("/oauth2/authorize", "/.well-known/openid-configuration"), ["api-version"] = "1.1" }))
    .RequireHost("login.windows.net");

app.MapPost("/{tenant}/oauth2/token", async (string tenant, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    bool bKnown = tenant == strTenant && form["grant_type"] == "client_credentials"
        && apps.Any(a => (string)a!["clientId"]! == form["client_id"] && (string)a["secret"]! == form["client_secret"]);
    if (!bKnown)
    {
        return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_client", ["error_description"] = "AADSTS7000215: Invalid client secret is provided." }, statusCode: 401);
    }
    string strToken = Guid.NewGuid().ToString("N");
    tokens[strToken] = (tenant, form["client_id"].ToString(), form["resource"].ToString());
    // Tokens issued here stay valid for the life of the process, though expires_in says 3600
    // seconds; Azure AD tokens stop being accepted once that lifetime ends.
    return Results.Json(new Dictionary<string, object> { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["resource"] = form["resource"].ToString(), ["access_token"] = strToken });
}).RequireHost("login.windows.net");

// manage.office.com
var feed = app.MapGroup("/api/v1.0/{tenant}/activity/feed").RequireHost("manage.office.com").AddEndpointFilter(async (context, next) =>
{
    var ctx = context.HttpContext;
    if (!Granted(ctx, (string?)ctx.Request.RouteValues["tenant"], "https://manage.office.com", "activityFeed"))
    {
        return Results.StatusCode(401);
    }
    string? strContentType = ctx.Request.Query["contentType"];
    if (ctx.Request.Query.ContainsKey("contentType") && !contentTypes.Contains(strContentType))
    {
        return Results.StatusCode(400);
    }
    return await next(context);
});

IResult SetStatus(string strPathTenant, string strContentType, string strStatus)
{
    subscriptions[(strPathTenant, strContentType)] = strStatus;
    return Results.Json(new { contentType = strContentType, status = strStatus, webhook = (object?)null });
}
feed.MapPost("/subscriptions/start", (string tenant, string contentType) => SetStatus(tenant, contentType, "enabled"));
feed.MapPost("/subscriptions/stop", (string tenant, string contentType) => SetStatus(tenant, contentType, "disabled"));

feed.MapGet("/subscriptions/list", (string tenant) =>
    Results.Json(subscriptions.Where(s => s.Key.Tenant == tenant).Select(s => new { contentType = s.Key.ContentType, status = s.Value, webhook = (object?)null })));

// a blob becomes available with its last record; startTime <= contentCreated < endTime, both or neither, and without them all content is listed
feed.MapGet("/subscriptions/content", (HttpContext ctx, string tenant, string contentType, int? nextPage, string? startTime, string? endTime) =>
{
    DateTime? start = Utc(startTime), end = Utc(endTime);
    // This stub checks only that the window is given in full or not at all and that it parses. The
    // real API also refuses a window longer than 24 hours or one starting more than seven days
    // back.
    if (subscriptions.GetValueOrDefault((tenant, contentType)) != "enabled" || !((startTime == null && endTime == null) || (start != null && end != null)))
    {
        return Results.StatusCode(400);
    }
    int nPage = nextPage ?? 0;
    var blobs = Records(contentType).Chunk(nRecordsPerBlob).Select((records, i) => (Index: i, Created: Utc((string?)records.Last()!["CreationTime"])!.Value))
        .Where(b => start == null || (start <= b.Created && b.Created < end)).ToList();
    string strFeed = "https://manage.office.com/api/v1.0/" + tenant + "/activity/feed/";
    if ((nPage + 1) * nBlobsPerPage < blobs.Count)
    {
        ctx.Response.Headers["NextPageUri"] = strFeed + "subscriptions/content" + Regex.Replace(ctx.Request.QueryString.Value!, @"&nextPage=\d+", "") + "&nextPage=" + (nPage + 1);
    }
    return Results.Json(blobs.Skip(nPage * nBlobsPerPage).Take(nBlobsPerPage).Select(b => new
    {
        contentType,
        contentId = contentType + "_" + b.Index,
        contentUri = strFeed + "audit/" + contentType + "_" + b.Index,
        contentCreated = b.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        contentExpiration = b.Created.AddDays(7).ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
    }));
});

feed.MapGet("/audit/{contentId}", (string contentId) =>
{
    int nSeparator = contentId.LastIndexOf('_');
    var blob = nSeparator < 0 || !int.TryParse(contentId.Substring(nSeparator + 1), out int nBlob) ? new List<JsonNode?>()
        : Records(contentId.Substring(0, nSeparator)).Skip(nBlob * nRecordsPerBlob).Take(nRecordsPerBlob).ToList();
    return blob.Count == 0 ? Results.NotFound() : Results.Json(blob);
});

// graph.microsoft.com
app.MapGet("/v1.0/users", (HttpContext ctx) =>
{
    // Every refusal here is a 403, even for a missing or unknown token, where Microsoft Graph
    // answers 401.
    if (!Granted(ctx, null, "https://graph.microsoft.com", "readUsers"))
    {
        return Results.StatusCode(403);
    }
    string? strSelect = ctx.Request.Query["$select"];
    string[] properties = strSelect?.Split(',') ?? graphDefaultProperties;
    // $skiptoken is a plain numeric offset in this stub, while Microsoft Graph's skip tokens are
    // opaque strings to be passed back unchanged.
    int nSkip = int.TryParse(ctx.Request.Query["$skiptoken"], out int n) ? n : 0;
    var result = new JsonObject { ["@odata.context"] = "https://graph.microsoft.com/v1.0/$metadata#users" };
    if (nSkip + nUsersPerPage < users.Count)
    {
        string strQuery = Regex.Replace(ctx.Request.QueryString.Value ?? "", @"[?&]\$skiptoken=\d+", "");
        result["@odata.nextLink"] = "https://graph.microsoft.com/v1.0/users" + strQuery + (strQuery == "" ? "?" : "&") + "$skiptoken=" + (nSkip + nUsersPerPage);
    }
    result["value"] = new JsonArray(users.Skip(nSkip).Take(nUsersPerPage)
        .Select(u => (JsonNode)new JsonObject(properties.Select(p => KeyValuePair.Create(p, u![p]?.DeepClone())))).ToArray());
    return Results.Content(result.ToJsonString(), "application/json");
}).RequireHost("graph.microsoft.com");

app.Run();
