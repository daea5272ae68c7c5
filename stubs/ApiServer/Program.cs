// A stand-in for the game's account server, not that server: a plain in-memory version of the
// endpoints the launcher calls (Account.cs, Social.cs, Support.cs), so the launcher has something
// to talk to. Everything is lost when it stops. It also serves a folder of files at "/"
// (the --publish output under launcher/, news.json, avatars/ and patchnotes.html) and a plain
// page at "/".
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:8080 [--files <folder>]
// dotnet run starts it in stubs/ApiServer, so the folder defaults to stubs/ApiServer/files.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

var Builder = WebApplication.CreateBuilder(args);
var App = Builder.Build();
string Files = Path.GetFullPath(Builder.Configuration["files"] ?? "files");
App.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Files), ServeUnknownFileTypes = true });

object Lock = new();
var Users = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase);
var Tokens = new Dictionary<string, Player>();
var Messages = new List<Message>();
long Reports = 0;

IResult Error(int Code, string Name) => Results.Json(new { error = Name }, statusCode: Code);
string TokenOf(HttpContext C)
{
    string Header = C.Request.Headers.Authorization.ToString();
    return Header.StartsWith("Bearer ") ? Header.Substring(7) : "";
}
Player? Me(HttpContext C) => Tokens.TryGetValue(TokenOf(C), out var P) ? P : null;
bool GoodPassword(string? Password) => (Password ?? "").Length is >= 6 and <= 72;
bool Online(Player P) => DateTime.UtcNow - P.LastBeat < TimeSpan.FromMinutes(1);
// A whisper or a party invite reaches only another player who is a friend and online.
IResult? Unreachable(Player P, Player O, string Self) =>
    O == P ? Error(400, Self) : !P.Friends.Contains(O.Name) ? Error(403, "not_friends") : !Online(O) ? Error(409, "target_offline") : null;
bool Blocked(Player A, Player B) => A.Blocked.Contains(B.Name) || B.Blocked.Contains(A.Name);
object Login(Player P)
{
    string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    Tokens[Token] = P;
    return new { token = Token, username = P.Name };
}
object Wallet(Player P) => new
{
    coins = P.Coins,
    profile = new { level = P.Level, xpInLevel = P.XpInLevel, xpForNext = P.XpForNext, mmr = new Dictionary<string, object>() },
    avatar = P.Avatar
};
// Runs an endpoint that needs a signed-in player, under the one lock that guards all state.
IResult Signed(HttpContext C, Func<Player, IResult> Handler)
{
    lock (Lock)
    {
        Player? P = Me(C);
        return P == null ? Error(401, "unauthorized") : Handler(P);
    }
}
// The other player named in a body, or a refusal when there is none.
IResult WithOther(HttpContext C, NameBody B, Func<Player, Player, IResult> Handler) =>
    Signed(C, P => Users.TryGetValue(B.Username ?? "", out var O) ? Handler(P, O) : Error(404, "user_not_found"));

App.MapGet("/health", () => Results.Ok(new { status = "ok" }));
App.MapGet("/", () => Results.Content("<!DOCTYPE html><title>ZalviLio</title><p>Stand-in web site.</p>", "text/html"));

App.MapPost("/register", (Credentials B) =>
{
    lock (Lock)
    {
        if (!Regex.IsMatch(B.Username ?? "", @"^[A-Za-z0-9_]{3,20}\z")) return Error(400, "invalid_username");
        if (!GoodPassword(B.Password)) return Error(400, "invalid_password");
        if (Users.ContainsKey(B.Username!)) return Error(409, "username_taken");
        Player P = Users[B.Username!] = new Player { Name = B.Username!, Password = B.Password! };
        return Results.Ok(Login(P));
    }
});

App.MapPost("/login", (Credentials B) =>
{
    lock (Lock)
        return Users.TryGetValue(B.Username ?? "", out var P) && P.Password == B.Password
            ? Results.Ok(Login(P)) : Error(401, "invalid_credentials");
});

App.MapPost("/logout", (HttpContext C) => Signed(C, P =>
{
    Tokens.Remove(TokenOf(C));
    return Results.Ok(new { });
}));

App.MapGet("/wallet", (HttpContext C) => Signed(C, P => Results.Ok(Wallet(P))));

App.MapPost("/profile/avatar", (HttpContext C, AvatarBody B) => Signed(C, P =>
{
    P.Avatar = string.IsNullOrEmpty(B.AvatarId) ? null : B.AvatarId;
    return Results.Ok(Wallet(P));
}));

App.MapPost("/web/password", (HttpContext C, PasswordBody B) => Signed(C, P =>
{
    if (P.Password != B.Current) return Error(403, "wrong_password");
    if (!GoodPassword(B.Next)) return Error(400, "invalid_password");
    P.Password = B.Next!;
    // Every other session of the account ends; the one that changed it stays.
    string Mine = TokenOf(C);
    foreach (string T in Tokens.Where(T => T.Value == P && T.Key != Mine).Select(T => T.Key).ToList()) Tokens.Remove(T);
    return Results.Ok(new { });
}));

App.MapPost("/presence/heartbeat", (HttpContext C, StatusBody B) => Signed(C, P =>
{
    P.Status = B.Status ?? "online";
    P.LastBeat = DateTime.UtcNow;
    return Results.Ok(new { });
}));

App.MapGet("/friends", (HttpContext C) => Signed(C, P => Results.Ok(new
{
    friends = P.Friends.Select(N => Users[N]).Select(F => new
    {
        username = F.Name, online = Online(F), status = Online(F) ? F.Status : "offline", avatar = F.Avatar
    }),
    incoming = Users.Values.Where(O => O.Outgoing.Contains(P.Name)).Select(O => new { username = O.Name }),
    outgoing = P.Outgoing.Select(N => new { username = N })
})));

App.MapPost("/friends/request", (HttpContext C, NameBody B) => WithOther(C, B, (P, O) =>
{
    if (O == P) return Error(400, "cannot_friend_self");
    if (Blocked(P, O)) return Error(403, "blocked");
    if (P.Friends.Contains(O.Name)) return Error(409, "already_friends");
    if (P.Outgoing.Contains(O.Name)) return Error(409, "request_already_sent");
    P.Outgoing.Add(O.Name);
    return Results.Ok(new { });
}));

App.MapPost("/friends/accept", (HttpContext C, NameBody B) => WithOther(C, B, (P, O) =>
{
    if (!O.Outgoing.Remove(P.Name)) return Error(404, "no_request");
    P.Outgoing.Remove(O.Name);
    P.Friends.Add(O.Name); O.Friends.Add(P.Name);
    return Results.Ok(new { });
}));

App.MapPost("/friends/remove", (HttpContext C, NameBody B) => WithOther(C, B, (P, O) =>
{
    Unfriend(P, O);
    return Results.Ok(new { });
}));

App.MapPost("/friends/block", (HttpContext C, NameBody B) => WithOther(C, B, (P, O) =>
{
    Unfriend(P, O);
    P.Blocked.Add(O.Name);
    return Results.Ok(new { });
}));

App.MapGet("/party", (HttpContext C) => Signed(C, P => Results.Ok(new { inviteFrom = P.InviteFrom })));

App.MapPost("/party/invite", (HttpContext C, NameBody B) => WithOther(C, B, (P, O) =>
{
    if (Unreachable(P, O, "cannot_invite_self") is IResult Refused) return Refused;
    O.InviteFrom = P.Name;
    return Results.Ok(new { });
}));

foreach (string Answer in new[] { "accept", "decline" })
    App.MapPost("/party/" + Answer, (HttpContext C) => Signed(C, P =>
    {
        if (P.InviteFrom == null) return Error(404, "no_pending_invite");
        P.InviteFrom = null;
        return Results.Ok(new { });
    }));

App.MapGet("/chat/poll", (HttpContext C, long? since) => Signed(C, P =>
{
    var Mine = Messages.Where(M => M.Id > (since ?? 0) && (M.From == P.Name || M.To == P.Name)).ToList();
    return Results.Ok(new { messages = Mine, lastId = Mine.Count > 0 ? Mine[^1].Id : since ?? 0 });
}));

App.MapPost("/chat/send", (HttpContext C, ChatBody B) => WithOther(C, new NameBody(B.To), (P, O) =>
{
    if (Unreachable(P, O, "cannot_whisper_self") is IResult Refused) return Refused;
    var M = new Message(Messages.Count + 1, B.Channel ?? "whisper", P.Name, O.Name, B.Text ?? "", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    Messages.Add(M);
    return Results.Ok(new { id = M.Id });
}));

App.MapPost("/support/report", (HttpContext C, ReportBody B) => Signed(C, P =>
{
    if ((B.Text ?? "").Trim().Length < 10) return Error(400, "too_short");
    long Id = ++Reports;
    Console.WriteLine($"support report #{Id} ({B.Category}) from {P.Name}");
    return Results.Json(new { id = Id }, statusCode: 201);
}));

App.Run();

void Unfriend(Player P, Player O)
{
    P.Friends.Remove(O.Name); O.Friends.Remove(P.Name);
    P.Outgoing.Remove(O.Name); O.Outgoing.Remove(P.Name);
}

class Player
{
    public string Name = "", Password = "", Status = "online";
    public string? Avatar, InviteFrom;
    // A new account starts at level 1 with nothing earned.
    public int Coins = 0, Level = 1, XpInLevel = 0, XpForNext = 1000;
    public DateTime LastBeat = DateTime.MinValue;
    public HashSet<string> Friends = new(StringComparer.OrdinalIgnoreCase), Outgoing = new(StringComparer.OrdinalIgnoreCase),
        Blocked = new(StringComparer.OrdinalIgnoreCase);
}

record Message(long Id, string Channel, string From, string To, string Text, long Ts);
record Credentials(string? Username, string? Password);
record NameBody(string? Username);
record AvatarBody(string? AvatarId);
record PasswordBody(string? Current, string? Next);
record StatusBody(string? Status);
record ChatBody(string? Channel, string? To, string? Text);
record ReportBody(string? Category, string? Text, string? Diagnostic);
