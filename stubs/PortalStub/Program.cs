// Stand-in for the Nordero portal and its object storage: every call NorderoClient makes, answered
// from the in-memory state in Portal.cs. Run: dotnet run --project stubs/PortalStub -- --urls http://127.0.0.1:5080
// (--TokenLifetimeSeconds N shortens the access tokens), then point NORDERO_PORTAL_URL at it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PortalStub;
using static PortalStub.Portal;

var app = WebApplication.CreateBuilder(args).Build();
var p = new Portal(app.Configuration.GetValue("TokenLifetimeSeconds", 3600));

// One request at a time, so the state needs no locks.
var gate = new SemaphoreSlim(1, 1);
app.Use(async (c, next) =>
{
    await gate.WaitAsync();
    try { await next(c); } finally { gate.Release(); }
});

static async Task<JsonElement> Body(HttpContext c)
{
    try { using var d = await JsonDocument.ParseAsync(c.Request.Body); return d.RootElement.Clone(); }
    catch (JsonException) { return default; }
}

// --- Sign-in: the browser's page, then the code exchange -----------------------

app.MapGet("/connect", (HttpRequest r) =>
{
    // The sign-in form is left out: the one seeded account with job bags signs in at once.
    string redirect = r.Query["redirect_uri"], challenge = r.Query["code_challenge"];
    if (string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(challenge) || r.Query["code_challenge_method"] != "S256")
        return Results.BadRequest("redirect_uri and an S256 code_challenge are required.");
    var code = NewId("code");
    p.Codes[code] = (p.Accounts.First(a => a.ShowJobBags), challenge);
    return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(r.Query["state"].ToString())}");
});

app.MapPost("/api/connect/token", async (HttpContext c) =>
{
    var j = await Body(c);
    var code = Str(j, "code") ?? "";
    if (!p.Codes.Remove(code, out var issued) || Challenge(Str(j, "code_verifier") ?? "") != issued.Challenge)
        return Error(400, "The sign-in code isn't valid.");
    return Results.Json(TokenAnswer(p.Open(issued.User)));
});

app.MapPost("/api/connect/refresh", async (HttpContext c) =>
{
    var token = Str(await Body(c), "refresh_token");
    var old = p.Sessions.FirstOrDefault(s => s.Refresh == token);
    if (old is null) return Error(401, "This sign-in has ended.");
    // The pair rotates: the old refresh token and access token stop working.
    p.Sessions.Remove(old);
    return Results.Json(TokenAnswer(p.Open(old.User)));
});

app.MapPost("/api/connect/signout", (HttpRequest r) =>
{
    p.Sessions.RemoveAll(s => r.Headers.Authorization == "Bearer " + s.Access);
    return Results.NoContent();
});

// --- Object storage behind signed URLs --------------------------------------------

app.MapPut("/storage/{sig}", async (string sig, HttpRequest r) =>
{
    if (!p.Grants.TryGetValue(sig, out var g) || g.Method != "PUT") return Error(403, "This upload link isn't valid.");
    using var bytes = new MemoryStream();
    await r.Body.CopyToAsync(bytes);
    p.Storage[g.Path] = bytes.ToArray();
    return Results.Ok();
});

app.MapGet("/storage/{sig}", (string sig) =>
    p.Grants.TryGetValue(sig, out var g) && g.Method == "GET" && p.Storage.TryGetValue(g.Path, out var bytes)
        ? Results.Bytes(bytes, "application/octet-stream")
        : Error(404, "This link has expired."));

// --- The API: every call needs a live access token ---------------------------------

var api = app.MapGroup("/api/v1").AddEndpointFilter(async (ctx, next) =>
{
    var s = p.SessionFor(ctx.HttpContext.Request.Headers.Authorization.ToString());
    if (s is null || s.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Error(401, "Sign in to continue.");
    ctx.HttpContext.Items["user"] = s.User;
    return await next(ctx);
});
static Account Me(HttpContext c) => (Account)c.Items["user"];
const string NoFile = "This file doesn't exist or isn't shared with you.";
const string NoBag = "This job bag doesn't exist or isn't shared with you.";

api.MapGet("/me", (HttpContext c) =>
{
    var u = Me(c);
    return Results.Json(new { user = new { email = u.Email, name = u.Name }, showJobBags = u.ShowJobBags, credits = u.Credits });
});

api.MapGet("/files", (HttpContext c) => Results.Json(new
{
    files = p.Files.Where(f => f.Owner == Me(c)).Select(f =>
    {
        var bag = p.Bags.FirstOrDefault(b => b.Id == f.BagId);
        return new
        {
            id = f.Id, filename = f.Filename, size = p.Storage[f.Path].LongLength, createdAt = f.CreatedAt,
            shareCount = p.Shares.Count(s => s.FileId == f.Id),
            jobBag = bag is null ? null : new { model_number = bag.Form.GetValueOrDefault("model_number"), customer_name = bag.Form.GetValueOrDefault("customer_name") },
        };
    }),
}));

api.MapPost("/files/upload", async (HttpContext c) =>
{
    var name = Str(await Body(c), "filename");
    if (string.IsNullOrWhiteSpace(name)) return Error(400, "A file name is required.");
    var path = NewPath(Me(c), Path.GetFileName(name));
    return Results.Json(new { uploadUrl = p.SignedUrl(c.Request, path, "PUT"), path });
});

api.MapPost("/files", async (HttpContext c) =>
{
    var j = await Body(c);
    var path = Str(j, "path") ?? "";
    if (!path.StartsWith(Me(c).Id + "/") || !p.Storage.ContainsKey(path)) return Error(400, "The upload hasn't arrived.");
    var f = new StoredFile { Id = NewId("f"), Owner = Me(c), Filename = Str(j, "filename") ?? Path.GetFileName(path), Path = path, CreatedAt = Now() };
    p.Files.Add(f);
    return Results.Json(new { id = f.Id });
});

api.MapGet("/files/{id}", (string id, HttpContext c) =>
{
    var f = p.Files.FirstOrDefault(x => x.Id == id);
    var access = f is null ? null : p.FileAccess(Me(c), f);
    if (access is null) return Error(404, NoFile);
    return Results.Json(new
    {
        file = new { id = f.Id, filename = f.Filename, size = p.Storage[f.Path].LongLength, jobBagId = f.BagId },
        access,
        sharedBy = access == "owner" ? null : f.Owner.Name,
        viewUrl = p.SignedUrl(c.Request, f.Path, "GET"),
        downloadUrl = access == "view" ? null : p.SignedUrl(c.Request, f.Path, "GET"),
    });
});

api.MapDelete("/files/{id}", (string id, HttpContext c) =>
{
    var f = p.Files.FirstOrDefault(x => x.Id == id && x.Owner == Me(c));
    if (f is null) return Error(404, NoFile);
    p.Files.Remove(f);
    p.Shares.RemoveAll(s => s.FileId == id);
    p.Storage.Remove(f.Path);
    return Results.NoContent();
});

api.MapGet("/shared", (HttpContext c) =>
{
    var u = Me(c);
    var mine = p.SharesTo(u).ToList();
    return Results.Json(new
    {
        files = mine.Where(s => s.FileId != null).Select(s => (s, f: p.Files.First(f => f.Id == s.FileId))).Select(x => new
        {
            id = x.f.Id, filename = x.f.Filename, access = p.FileAccess(u, x.f), sharedBy = x.s.Owner.Name,
            viaCompany = x.s.Company?.Name, sharedAt = x.s.CreatedAt,
        }),
        bags = mine.Where(s => s.BagId != null).Select(s => (s, b: p.Bags.First(b => b.Id == s.BagId))).Select(x => new
        {
            bag = BagJson(x.b), access = p.BagAccess(u, x.b), sharedBy = x.s.Owner.Name, viaCompany = x.s.Company?.Name,
        }),
    });
});

api.MapGet("/contacts", (HttpContext c) =>
{
    // The people this account has shared with, and those who shared with it.
    var u = Me(c);
    var emails = p.Shares.Where(s => s.Owner == u && s.Email != null).Select(s => s.Email)
        .Concat(p.SharesTo(u).Select(s => s.Owner.Email));
    return Results.Json(new { emails = emails.Distinct(StringComparer.OrdinalIgnoreCase) });
});

// --- Render jobs: upload slots first, the charge once every picture is in place -------

api.MapPost("/jobs", async (HttpContext c) =>
{
    var job = new Job { Id = NewId("j"), Owner = Me(c), Paths = new() };
    var uploads = new Dictionary<string, object>();
    foreach (var f in Items(await Body(c), "files"))
    {
        var path = NewPath(Me(c), $"{job.Id}-{Str(f, "role")}.{Str(f, "ext")}");
        job.Paths.Add(path);
        uploads[Str(f, "role") ?? ""] = new { uploadUrl = p.SignedUrl(c.Request, path, "PUT"), path };
    }
    p.Jobs.Add(job);
    return Results.Json(new { id = job.Id, uploads });
});

api.MapPost("/jobs/{id}/send", async (string id, HttpContext c) =>
{
    var job = p.Jobs.FirstOrDefault(j => j.Id == id && j.Owner == Me(c) && !j.Sent);
    if (job is null) return Error(404, "This render job doesn't exist or was already sent.");
    var uploaded = Items(await Body(c), "uploaded").Select(e => e.GetString()).ToList();
    if (!job.Paths.All(x => uploaded.Contains(x) && p.Storage.ContainsKey(x))) return Error(400, "Some pictures haven't arrived.");
    // One credit per uploaded file.
    if (job.Owner.Credits < job.Paths.Count) return Error(402, "There aren't enough credits for this job.");
    job.Owner.Credits -= job.Paths.Count;
    job.Sent = true;
    return Results.Json(new { balance = job.Owner.Credits });
});

// --- Sharing ----------------------------------------------------------------------------

api.MapGet("/shares", (HttpRequest r, HttpContext c) =>
{
    string fileId = r.Query["fileId"], bagId = r.Query["bagId"];
    if (!p.Files.Any(f => f.Id == fileId && f.Owner == Me(c)) && !p.Bags.Any(b => b.Id == bagId && b.Owner == Me(c)))
        return Error(404, fileId != null ? NoFile : NoBag);
    return Results.Json(p.ShareRows(s => fileId != null ? s.FileId == fileId : s.BagId == bagId));
});

api.MapPost("/shares", async (HttpContext c) =>
{
    var j = await Body(c);
    string fileId = Str(j, "fileId"), bagId = Str(j, "bagId"), email = Str(j, "recipientEmail")?.Trim(), companyId = Str(j, "recipientCompanyId");
    if (!p.Files.Any(f => f.Id == fileId && f.Owner == Me(c)) && !p.Bags.Any(b => b.Id == bagId && b.Owner == Me(c)))
        return Error(404, fileId != null ? NoFile : NoBag);
    var company = p.Companies.FirstOrDefault(x => x.Id == companyId);
    if (companyId != null && company is null) return Error(404, "That company isn't on Nordero.");
    if (company is null && (email is null || !email.Contains('@'))) return Error(400, "Enter an e-mail address.");
    bool Same(Share s) => (fileId != null ? s.FileId == fileId : s.BagId == bagId)
        && (company != null ? s.Company == company : string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase));
    var share = p.Shares.FirstOrDefault(Same);
    if (share is null)
    {
        share = new Share { Id = NewId("s"), Owner = Me(c), FileId = fileId, BagId = fileId is null ? bagId : null, Company = company, Email = company is null ? email : null, CreatedAt = Now() };
        p.Shares.Add(share);
    }
    share.AllowDownload = Bool(j, "allowDownload");
    return Results.Json(p.ShareRows(s => share.FileId != null ? s.FileId == share.FileId : s.BagId == share.BagId));
});

api.MapPatch("/shares/{id}", async (string id, HttpContext c) =>
{
    var share = p.Shares.FirstOrDefault(s => s.Id == id && s.Owner == Me(c));
    if (share is null) return Error(404, "This share doesn't exist.");
    share.AllowDownload = Bool(await Body(c), "allowDownload");
    return Results.Json(p.ShareRows(s => s == share));
});

api.MapDelete("/shares/{id}", (string id, HttpContext c) =>
    p.Shares.RemoveAll(s => s.Id == id && s.Owner == Me(c)) > 0 ? Results.NoContent() : Error(404, "This share doesn't exist."));

api.MapGet("/companies/search", (string q) => Results.Json(new
{
    companies = p.Companies.Where(x => !string.IsNullOrWhiteSpace(q) && x.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
        .Select(x => new { id = x.Id, name = x.Name }),
}));

// --- Job bags -------------------------------------------------------------------------------

api.MapGet("/bags", (string status, HttpContext c) => Results.Json(new
{
    bags = p.Bags.Where(b => b.Owner == Me(c) && b.Status == (status ?? "active")).Select(BagJson),
}));

api.MapGet("/bags/{id}", (string id, HttpContext c) =>
{
    var b = p.Bags.FirstOrDefault(x => x.Id == id);
    var access = b is null ? null : p.BagAccess(Me(c), b);
    if (access is null) return Error(404, NoBag);
    var files = p.Files.Where(f => f.BagId == id).ToList();
    // The newest model is the one the bag works from.
    var model = files.LastOrDefault(f => f.Filename.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase));
    return Results.Json(new
    {
        bag = BagJson(b), access,
        steps = b.Steps.Select(s => new { step = s.Key, label = s.Label, optional = s.Optional, done = s.DoneAt != null, doneAt = s.DoneAt }),
        files = files.Select(f => new
        {
            // The kinds the client lists as 3D models: "model3dm" and "stl".
            id = f.Id, filename = f.Filename, kind = Path.GetExtension(f.Filename).ToLowerInvariant() switch { ".3dm" => "model3dm", ".stl" => "stl", _ => "attachment" },
            size = p.Storage[f.Path].LongLength, inUse = f == model,
        }),
    });
});

api.MapPost("/bags/{id}/steps", async (string id, HttpContext c) =>
{
    var b = p.Bags.FirstOrDefault(x => x.Id == id);
    var access = b is null ? null : p.BagAccess(Me(c), b);
    if (access is null) return Error(404, NoBag);
    if (access != "owner") return Error(403, "Only the bag's owner can change its steps.");
    var j = await Body(c);
    var step = b.Steps.FirstOrDefault(s => s.Key == Str(j, "step"));
    if (step is null) return Error(400, "This bag has no such step.");
    step.DoneAt = Bool(j, "done") ? Now() : null;
    b.UpdatedAt = Now();
    return Results.Json(new { step = step.Key, done = step.DoneAt != null, doneAt = step.DoneAt });
});

app.Run();
