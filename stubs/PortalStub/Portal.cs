// Stand-in for the Nordero portal and its object storage: the state it keeps in memory (accounts,
// sessions, files and their bytes, shares, job bags, render jobs), seeded for tries and tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace PortalStub;

public sealed record Company(string Id, string Name);

public sealed class Account
{
    public string Id, Email, Name, CompanyId;
    public bool ShowJobBags;
    public int Credits;
}

public sealed class Session
{
    public string Access, Refresh;
    public long ExpiresAt;
    public Account User;
}

public sealed class StoredFile
{
    public string Id, Filename, Path, CreatedAt, BagId;
    public Account Owner;
}

public sealed class Share
{
    public string Id, FileId, BagId, Email, CreatedAt;
    public Company Company;
    public Account Owner;
    public bool AllowDownload;
}

public sealed class Step
{
    public string Key, Label, DoneAt;
    public bool Optional;
}

public sealed class Bag
{
    public string Id, Status, UpdatedAt;
    public Account Owner;
    public Dictionary<string, string> Form;
    public List<Step> Steps;
}

public sealed class Job
{
    public string Id;
    public Account Owner;
    public List<string> Paths;
    public bool Sent;
}

public sealed class Portal
{
    public readonly int TokenLifetime;
    public readonly List<Account> Accounts = new();
    public readonly List<Company> Companies = new();
    public readonly List<Session> Sessions = new();
    public readonly List<StoredFile> Files = new();
    public readonly List<Share> Shares = new();
    public readonly List<Bag> Bags = new();
    public readonly List<Job> Jobs = new();
    /// <summary>Object storage: path to bytes.</summary>
    public readonly Dictionary<string, byte[]> Storage = new();
    /// <summary>Signed URLs: signature to the path and the one method it allows.</summary>
    public readonly Dictionary<string, (string Path, string Method)> Grants = new();
    /// <summary>One-time sign-in codes and the PKCE challenge each was issued for.</summary>
    public readonly Dictionary<string, (Account User, string Challenge)> Codes = new();

    public Portal(int tokenLifetime)
    {
        TokenLifetime = tokenLifetime;
        var company = new Company("c1", "Okafor Goldsmiths");
        Companies.Add(company);
        var ana = new Account { Id = "u1", Email = "ana@atelier.example", Name = "Ana Ferreira", ShowJobBags = true, Credits = 20 };
        var ben = new Account { Id = "u2", Email = "ben@okafor.example", Name = "Ben Okafor", CompanyId = company.Id };
        Accounts.AddRange(new[] { ana, ben });
        Bags.Add(new Bag
        {
            Id = "b1", Owner = ana, Status = "active", UpdatedAt = Now(),
            Form = new()
            {
                ["model_number"] = "R-1024", ["customer_name"] = "Maya Lind", ["piece_type"] = "ring",
                ["metal"] = "18k white gold", ["ring_size"] = "54", ["center_stone"] = "1 ct round diamond",
                ["description"] = "Solitaire engagement ring",
            },
            Steps = new()
            {
                new Step { Key = "design", Label = "Design approved", DoneAt = Now() },
                new Step { Key = "casting", Label = "Casting" },
                new Step { Key = "engraving", Label = "Engraving", Optional = true },
                new Step { Key = "polish", Label = "Final polish" },
            },
        });
        AddFile(ana, "solitaire.3dm", "b1", Encoding.UTF8.GetBytes("solitaire ring model"));
        var pendant = AddFile(ben, "pendant.3dm", null, Encoding.UTF8.GetBytes("pendant model"));
        Shares.Add(new Share { Id = NewId("s"), Owner = ben, FileId = pendant.Id, Email = ana.Email, CreatedAt = Now() });
    }

    StoredFile AddFile(Account owner, string name, string bagId, byte[] bytes)
    {
        var path = NewPath(owner, name);
        Storage[path] = bytes;
        var f = new StoredFile { Id = NewId("f"), Owner = owner, Filename = name, Path = path, CreatedAt = Now(), BagId = bagId };
        Files.Add(f);
        return f;
    }

    public static string Now() => DateTime.UtcNow.ToString("o");
    public static string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    public static string NewPath(Account owner, string name) => $"{owner.Id}/{NewId("o")}/{name}";

    // --- Sessions ---------------------------------------------------------

    public Session Open(Account user)
    {
        var s = new Session
        {
            Access = NewId("at"), Refresh = NewId("rt"), User = user,
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TokenLifetime,
        };
        Sessions.Add(s);
        return s;
    }

    public static object TokenAnswer(Session s) =>
        new { access_token = s.Access, refresh_token = s.Refresh, expires_at = s.ExpiresAt, user = new { email = s.User.Email } };

    public Session SessionFor(string authorization) =>
        Sessions.FirstOrDefault(s => authorization == "Bearer " + s.Access);

    public static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // --- Access -------------------------------------------------------------

    public IEnumerable<Share> SharesTo(Account u) => Shares.Where(s =>
        string.Equals(s.Email, u.Email, StringComparison.OrdinalIgnoreCase) || (s.Company != null && s.Company.Id == u.CompanyId));

    /// <summary>"owner", "download" or "view"; null when the user can't see it.</summary>
    public string FileAccess(Account u, StoredFile f) => f.Owner == u ? "owner"
        : Grant(SharesTo(u).Where(s => s.FileId == f.Id || (f.BagId != null && s.BagId == f.BagId)));

    public string BagAccess(Account u, Bag b) => b.Owner == u ? "owner" : Grant(SharesTo(u).Where(s => s.BagId == b.Id));

    static string Grant(IEnumerable<Share> shares) =>
        !shares.Any() ? null : shares.Any(s => s.AllowDownload) ? "download" : "view";

    public string SignedUrl(HttpRequest r, string path, string method)
    {
        var sig = NewId("sig");
        Grants[sig] = (path, method);
        return $"{r.Scheme}://{r.Host}/storage/{sig}";
    }

    // --- JSON shapes ----------------------------------------------------------

    public static Dictionary<string, object> BagJson(Bag b)
    {
        var j = new Dictionary<string, object> { ["id"] = b.Id, ["status"] = b.Status, ["updated_at"] = b.UpdatedAt };
        foreach (var (k, v) in b.Form) j[k] = v;
        return j;
    }

    public object ShareRows(Func<Share, bool> which) => new
    {
        shares = Shares.Where(which).Select(s => new
        {
            id = s.Id, label = s.Company?.Name ?? s.Email, isCompany = s.Company != null, allowDownload = s.AllowDownload,
        }),
    };

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    public static string Str(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    public static bool Bool(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.True;

    public static IEnumerable<JsonElement> Items(JsonElement j, string key) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().ToList() : Enumerable.Empty<JsonElement>();
}
