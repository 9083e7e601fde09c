// Stand-in for the company's web portal, https://portal.example, answering on this machine only what the
// desktop manager and its admin pages call. Accounts and orders come from portal.json, or the file named
// on the command line, read again on each request; sessions live in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string file = args.Length > 0 ? args[0] : "portal.json";
string[] pages = { "yonetim", "siparisler", "teklifolustur", "urunler", "icerikler", "ayarlar" };
var sessions = new ConcurrentDictionary<string, string>();
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile("portal.crt", "portal.key"))));
var app = builder.Build();

Data Read() => JsonSerializer.Deserialize<Data>(File.ReadAllText(file), JsonSerializerOptions.Web)!;
string? Session(HttpContext context) => sessions.GetValueOrDefault(context.Request.Cookies["session"] ?? "");
string Html(string body) => "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>VELDETRA</title></head><body>" + body + "</body></html>";

app.MapPost("/api/desktop-login", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    string email = form["email"].ToString(), password = form["password"].ToString();
    if (!Read().Accounts.Any(a => a.Admin && a.Email == email && a.Password == password && password != "")) return Results.Json(new { authenticated = false });
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    sessions[token] = email;
    context.Response.Cookies.Append("session", token, new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
    return Results.Json(new { authenticated = true });
});

app.MapGet("/api/desktop-status", (HttpContext context) =>
{
    string? email = Session(context);
    if (email == null) return Results.StatusCode(401);
    Data data = Read();
    if (!data.Accounts.Any(a => a.Admin && a.Email == email)) return Results.StatusCode(403);
    int Count(string state) => data.Orders.Count(o => o.State == state);
    return Results.Json(new { pending = Count("pending"), cancellations = Count("cancellation"), payments = Count("payment") });
});

app.MapGet("/admin/{page}", (HttpContext context, string page) =>
{
    if (!pages.Contains(page)) return Results.NotFound();
    string? email = Session(context);
    if (email == null) return Results.Content(Html("<h1>401</h1><p>Oturum açılmamış.</p>"), "text/html; charset=utf-8", null, 401);
    string body = "<h1>" + WebUtility.HtmlEncode(context.Request.Path + context.Request.QueryString) + "</h1><p>Oturum: " + WebUtility.HtmlEncode(email) + "</p>";
    if (page == "siparisler")
        body += "<ul>" + string.Concat(Read().Orders.Select(o => "<li>#" + o.Id + " " + WebUtility.HtmlEncode(o.Customer) + ": " + o.State + "</li>")) + "</ul>"
            + "<a href=\"/admin/yonetim\">Genel panel</a> <a href=\"https://www.example.org/\">Dış bağlantı</a> <a href=\"/admin/urunler\" target=\"_blank\">Katalog (yeni pencere)</a>";
    return Results.Content(Html(body), "text/html; charset=utf-8");
});

app.Run();

record Data(List<Account> Accounts, List<Order> Orders);
record Account(string Email, string Password, bool Admin);
record Order(int Id, string Customer, string State);
