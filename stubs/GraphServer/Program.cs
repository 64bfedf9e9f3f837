// Stand-in for Microsoft Graph, the Microsoft sign-in service and the call-events bot, on this
// machine only. Its users, tenants and chats come from data.json beside it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var users = data["users"]!.AsArray();
var tenant = data["tenant"]!;
var tokenKey = Encoding.UTF8.GetBytes((string)data["app"]!["clientSecret"]!);
var codes = new ConcurrentDictionary<string, string>();
var sockets = new ConcurrentDictionary<WebSocket, bool>();

JsonNode? FindUser(string? key) => users.FirstOrDefault(u => key != null &&
    ((string)u!["id"]! == key || string.Equals((string?)u["userPrincipalName"], key, StringComparison.OrdinalIgnoreCase)));
string? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Holder(header[7..]) : null;
}
// A token is "user id.signature", "" being the app; signed with the app's secret, it holds across restarts.
string Issue(string userId) => $"{userId}.{Convert.ToHexString(HMACSHA256.HashData(tokenKey, Encoding.UTF8.GetBytes(userId)))}";
string? Holder(string token) => token.Contains('.') && Issue(token[..token.LastIndexOf('.')]) == token ? token[..token.LastIndexOf('.')] : null;
string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
IResult NotFound() => Error(404, "Request_ResourceNotFound", "The resource does not exist.");
JsonObject Public(JsonNode user)
{
    var copy = user.DeepClone().AsObject();
    copy.Remove("presence");
    copy.Remove("photo");
    return copy;
}

var app = WebApplication.Create(args);
app.UseWebSockets();

// Graph calls need an issued token; /me is the caller's own user.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value!;
    var match = Regex.Match(path, @"^/(beta|v1\.0)(/me(?=/|$))?");
    if (match.Success)
    {
        var caller = Caller(context.Request);
        if (caller == null)
        {
            await Error(401, "InvalidAuthenticationToken", "Access token is missing or invalid.").ExecuteAsync(context);
            return;
        }
        if (match.Groups[2].Success)
            context.Request.Path = $"/{match.Groups[1]}/users/{caller}{path[match.Length..]}";
    }
    await next();
});
app.UseRouting();

app.MapGet("/{tenantId}/oauth2/v2.0/authorize", (HttpRequest request) =>
{
    var query = request.Query;
    // Signs in without any prompt: the login_hint user, or else the data's signIn user, gets a
    // code at once, and the page posts it back by itself. The real sign-in page asks for
    // credentials.
    var user = FindUser(query["login_hint"]) ?? FindUser((string?)data["signIn"]);
    var code = Guid.NewGuid().ToString("N");
    codes[code] = (string)user!["id"]!;
    string? Encode(string? value) => WebUtility.HtmlEncode(value);
    return Results.Content($"<html><body onload=\"document.forms[0].submit()\">\n<form method=\"post\" action=\"{Encode(query["redirect_uri"])}\">\n" +
        $"<input type=\"hidden\" name=\"code\" value=\"{code}\"/>\n<input type=\"hidden\" name=\"state\" value=\"{Encode(query["state"])}\"/>\n</form></body></html>\n", "text/html");
});

app.MapPost("/{tenantId}/oauth2/v2.0/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var client = data["app"]!;
    string? userId = null;
    switch ((string?)form["grant_type"])
    {
        case "client_credentials":
            if (form["client_id"] != (string?)client["clientId"] || form["client_secret"] != (string?)client["clientSecret"])
                return Results.Json(new { error = "invalid_client", error_description = "Unknown client or secret." }, statusCode: 401);
            // Tokens here are the user id plus an HMAC rather than the signed JWTs the real
            // service issues. The refresh token equals the access token, and expires_in is never
            // enforced.
            return Results.Json(new { token_type = "Bearer", access_token = Issue(""), expires_in = 3600 });
        case "authorization_code":
            codes.TryRemove(form["code"].ToString(), out userId);
            break;
        case "refresh_token":
            userId = Holder(form["refresh_token"].ToString());
            break;
    }
    var user = FindUser(userId);
    if (user == null)
        return Results.Json(new { error = "invalid_grant", error_description = "The grant is invalid or expired." }, statusCode: 400);

    var oid = (string)user["id"]!;
    var tid = (string)tenant["tenantId"]!;
    var claims = new JsonObject { ["oid"] = oid, ["tid"] = tid, ["preferred_username"] = (string?)user["userPrincipalName"], ["name"] = (string?)user["displayName"] };
    return Results.Json(new
    {
        token_type = "Bearer", access_token = Issue(oid), expires_in = 3600, refresh_token = Issue(oid), scope = form["scope"].ToString(),
        id_token = $"{B64("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{B64(claims.ToJsonString())}.",
        client_info = B64(new JsonObject { ["uid"] = oid, ["utid"] = tid }.ToJsonString())
    });
});

var graph = app.MapGroup("/{version}");
// Returns every user in one response, with no paging and no query options such as $select.
graph.MapGet("/users", () => Results.Json(new { value = users.Select(u => Public(u!)) }));
graph.MapGet("/users/{id}", (string id) => FindUser(id) is { } user ? Results.Json(Public(user)) : NotFound());
graph.MapGet("/users/{id}/presence", (string id) => FindUser(id) is { } user ? Results.Json(Presence(user)) : NotFound());
graph.MapGet("/users/{id}/photo/$value", (string id) => FindUser(id)?["photo"] is { } photo
    ? Results.Bytes(Convert.FromBase64String((string)photo!), "image/png")
    : Error(404, "ImageNotFound", "The photo wasn't found."));
graph.MapPost("/users/{id}/presence/setPresence", (string id, JsonObject body) =>
{
    if (FindUser(id) is not { } user)
        return NotFound();
    var presence = Presence(user);
    presence["availability"] = (string?)body["availability"];
    presence["activity"] = (string?)body["activity"];
    return Results.Ok();
});
graph.MapGet("/chats/{id}/members", (string id) => data["chats"]![id] is { } members ? Results.Json(new { value = members }) : NotFound());
graph.MapGet("/tenantRelationships/{*function}", (string function) =>
{
    var id = Regex.Match(function, "tenantId='([^']*)'").Groups[1].Value;
    var found = data["otherTenants"]!.AsArray().Append(tenant).FirstOrDefault(t => (string)t!["tenantId"]! == id);
    return found != null ? Results.Json(found) : NotFound();
});

app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || Caller(context.Request) == null)
    {
        context.Response.StatusCode = 401;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = true;
    try
    {
        while ((await socket.ReceiveAsync(new byte[1024], default)).MessageType != WebSocketMessageType.Close) { }
    }
    catch (WebSocketException) { }
    sockets.TryRemove(socket, out _);
});

app.MapPost("/bot/calls", async (HttpRequest request) =>
{
    var message = Encoding.UTF8.GetBytes(await new StreamReader(request.Body).ReadToEndAsync());
    foreach (var socket in sockets.Keys.Where(s => s.State == WebSocketState.Open))
        await socket.SendAsync(message, WebSocketMessageType.Text, true, default);
    return Results.Json(new { sockets = sockets.Count });
});

app.Run();

JsonObject Presence(JsonNode user)
{
    var presence = (user["presence"] ??= new JsonObject { ["availability"] = "Offline", ["activity"] = "Offline" }).AsObject();
    presence["id"] = (string)user["id"]!;
    return presence;
}
