/*
 * Drives the one shared NorderoClient against the portal that PortalFixture exposes, covering
 * sign-in, the saved session, account and credits, files, shares, job bags, render jobs and token
 * renewal. The client is static, so its sign-in state carries from test to test; each test either
 * signs in first or signs out at the start or in a finally block. Tests that aim the client at
 * another portal through NORDERO_PORTAL_URL put the fixture's URL back in a finally block. The
 * "Portal" collection makes xUnit run these tests one after another, which keeps the portal's
 * seeded state and the one client from being used by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelroTia.Cloud;
using Xunit;

namespace Nordero.Tests;

/// <summary>NorderoClient as the program uses it, against the portal stand-in's seeded state.</summary>
[Collection("Portal")]
public sealed class CloudTests
{
    private readonly PortalFixture _portal;
    /// <summary>
    /// The same instance serves every test, so its signed-in state and any SignedInChanged handler
    /// outlive a single test; handlers added in a test are removed in its finally block.
    /// </summary>
    private static NorderoClient Client => NorderoClient.Shared;
    /// <summary>
    /// Where the client keeps its sealed session; tests check that it holds the email after sign-in
    /// and is gone after sign-out or a refused refresh.
    /// </summary>
    private static string SessionFile => Path.Combine(TestFolder.Root, "Nordero", "session.dat");

    public CloudTests(PortalFixture portal) => _portal = portal;

    /// <summary>
    /// Unseals the session file with no extra entropy, decodes it as UTF-8 and parses it as JSON.
    /// Throws if the file is missing or was not sealed under the current key.
    /// </summary>
    private static JsonNode SavedSession() => JsonNode.Parse(Encoding.UTF8.GetString(
        ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser)));

    /// <summary>
    /// Writes the bytes to a fresh TestFolder path with the given name, so the upload reports that
    /// file name.
    /// </summary>
    private static string NewFile(string name, byte[] bytes)
    {
        var path = TestFolder.NewFile(name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Records each progress report in arrival order, so a test can compare the exact sequence of
    /// steps a call reported.
    /// </summary>
    private sealed class Steps : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }

    [Fact]
    public async Task SignInThroughTheBrowserKeepsTheSessionUntilSignOut()
    {
        // Starts signed out so the counter below sees exactly one sign-in change and one sign-out
        // change.
        await Client.SignOutAsync();
        var changes = 0;
        Action changed = () => changes++;
        Client.SignedInChanged += changed;
        try
        {
            await PortalFixture.SignInAsync();
            Assert.True(Client.IsSignedIn);
            Assert.Equal("ana@atelier.example", Client.Email);
            Assert.Equal("ana@atelier.example", SavedSession()["email"].Str);

            await Client.SignOutAsync();
            Assert.False(Client.IsSignedIn);
            Assert.False(File.Exists(SessionFile));
            // Two changes: one from the sign-in and one from the sign-out.
            Assert.Equal(2, changes);
            // Once signed out, calls that need the session fail with this message instead of
            // reaching the portal.
            var e = await Assert.ThrowsAsync<NorderoException>(() => Client.GetMeAsync());
            Assert.Equal("You're not signed in.", e.Message);
        }
        finally { Client.SignedInChanged -= changed; }
    }

    [Fact]
    public async Task CancellingASignInTheBrowserNeverAnsweredIsACancelNotATimeout()
    {
        // A port nothing listens on: the browser gets no page, so no callback ever comes.
        Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", $"http://127.0.0.1:{PortalFixture.ClosedPort()}");
        try
        {
            // The one-second token is the only thing that can end the wait. ThrowsAnyAsync also
            // accepts subclasses such as TaskCanceledException.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client.SignInAsync("nordero-tests", cancel.Token));
        }
        finally { Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", _portal.Url); }
    }

    [Fact]
    public async Task MeAndCredits()
    {
        await PortalFixture.SignedInAsync();
        var me = await Client.GetMeAsync();
        Assert.Equal(new Me("ana@atelier.example", "Ana Ferreira", true), me);
        // Credits are nullable; mapping null to -1 puts it outside 1..20, so a missing balance
        // fails the range check.
        Assert.InRange(await Client.GetCreditsAsync() ?? -1, 1, 20);
    }

    [Fact]
    public async Task UploadedFileIsListedDownloadedAndDeleted()
    {
        await PortalFixture.SignedInAsync();
        var bytes = RandomNumberGenerator.GetBytes(5000);
        var id = await Client.UploadAsync(NewFile("bangle.stl", bytes));

        var files = await Client.GetMyFilesAsync();
        // The seeded file tied to job bag R-1024 is listed next to the new upload.
        Assert.Contains(files, f => f.Filename == "solitaire.3dm" && f.JobBag == "R-1024");
        var listed = files.Single(f => f.Id == id);
        // The casts give both tuples the same element types, so Assert.Equal compares them as one
        // type. A fresh upload has its byte size, no shares and no job bag.
        Assert.Equal(("bangle.stl", (long?)5000, 0, (string)null), (listed.Filename, listed.Size, listed.ShareCount, listed.JobBag));

        var detail = await Client.GetFileAsync(id);
        Assert.True(detail.IsOwner && detail.CanDownload);
        Assert.Equal(("bangle.stl", (long?)5000, (string)null), (detail.Filename, detail.Size, detail.SharedBy));
        Assert.Equal(bytes, await Client.DownloadBytesAsync(detail.DownloadUrl));
        // For the owner, the view URL serves the same bytes as the download URL.
        Assert.Equal(bytes, await Client.DownloadBytesAsync(detail.ViewUrl));

        await Client.DeleteFileAsync(id);
        Assert.DoesNotContain(await Client.GetMyFilesAsync(), f => f.Id == id);
        // Once the file is deleted, its old download URL stops working.
        await Assert.ThrowsAsync<NorderoException>(() => Client.DownloadBytesAsync(detail.DownloadUrl));
        // The portal's own message for an unknown file reaches the caller.
        var e = await Assert.ThrowsAsync<NorderoException>(() => Client.GetFileAsync(id));
        Assert.Equal("This file doesn't exist or isn't shared with you.", e.Message);
    }

    [Fact]
    public async Task ViewOnlyFileSharedWithMeHasNoDownload()
    {
        await PortalFixture.SignedInAsync();
        var (files, bags) = await Client.GetSharedWithMeAsync();
        // The seeded account has one file shared with it and no shared bags.
        Assert.Empty(bags);
        var shared = Assert.Single(files);
        Assert.Equal(("pendant.3dm", "view", "Ben Okafor", (string)null), (shared.Filename, shared.Access, shared.SharedBy, shared.ViaCompany));

        var detail = await Client.GetFileAsync(shared.Id);
        Assert.False(detail.IsOwner);
        // View-only access gives no download URL, but the view URL below still serves the content.
        Assert.Null(detail.DownloadUrl);
        Assert.False(detail.CanDownload);
        Assert.Equal("Ben Okafor", detail.SharedBy);
        Assert.Equal("pendant model", Encoding.UTF8.GetString(await Client.DownloadBytesAsync(detail.ViewUrl)));
    }

    [Fact]
    public async Task BagsByStatusAndAStepToggledAndReadBack()
    {
        await PortalFixture.SignedInAsync();
        // Only the active bag is seeded, so asking for finished bags gives none.
        Assert.Empty(await Client.GetMyBagsAsync(finished: true));
        var summary = Assert.Single(await Client.GetMyBagsAsync(finished: false));
        Assert.Equal(("Maya Lind", "ring · 18k white gold"), (summary.Title, summary.Subtitle));

        var bag = await Client.GetBagAsync(summary.Id);
        Assert.Equal("owner", bag.Access);
        var model = Assert.Single(bag.Files);
        Assert.Equal(("solitaire.3dm", "model3dm", true), (model.Filename, model.Kind, model.InUse));
        // Steps come back in this fixed order, so index 1 is casting throughout this test.
        Assert.Equal(new[] { "design", "casting", "engraving", "polish" }, bag.Steps.Select(s => s.Step));
        Assert.False(bag.Steps[1].Done);

        await Client.SetBagStepAsync(summary.Id, "casting", true);
        var casting = (await Client.GetBagAsync(summary.Id)).Steps[1];
        Assert.True(casting.Done);
        Assert.NotNull(casting.DoneAt);
        // Sets the step back to not done so it ends in its seeded state, and checks that clearing
        // works too.
        await Client.SetBagStepAsync(summary.Id, "casting", false);
        Assert.False((await Client.GetBagAsync(summary.Id)).Steps[1].Done);
    }

    [Fact]
    public async Task SharesByEmailAndCompanyAllowDownloadAndAreRemoved()
    {
        await PortalFixture.SignedInAsync();
        var id = await Client.UploadAsync(NewFile("earrings.3dm", new byte[] { 1, 2, 3 }));
        var target = ShareTarget.File(id);
        // A search term that matches nothing returns an empty list, not an error.
        Assert.Empty(await Client.SearchCompaniesAsync("nobody"));
        var company = Assert.Single(await Client.SearchCompaniesAsync("okafor"));
        Assert.Equal("Okafor Goldsmiths", company.Name);

        await Client.ShareAsync(target, "cleo@studio.example", null, allowDownload: false);
        var rows = await Client.ShareAsync(target, null, company.Id, allowDownload: false);
        // ShareAsync returns every share on the target after the change, in the order they were
        // made. An email share is labelled by its address and a company share by the company name.
        Assert.Equal(new[] { ("cleo@studio.example", false), ("Okafor Goldsmiths", true) }, rows.Select(r => (r.Label, r.IsCompany)));
        await Client.SetShareDownloadAsync(rows[1].Id, true);
        // Only the company share was switched to allow downloads, so the flags read false, then
        // true.
        Assert.Equal(new[] { false, true }, (await Client.GetSharesAsync(target)).Select(r => r.AllowDownload));
        // The file list's share count counts the email share and the company share.
        Assert.Equal(2, (await Client.GetMyFilesAsync()).Single(f => f.Id == id).ShareCount);
        // Contacts are whom the account shares with and who shares with it.
        Assert.Equal(new[] { "cleo@studio.example", "ben@okafor.example" }, await Client.GetContactsAsync());

        // Removes both shares and then the file, so the seeded account keeps only its seeded
        // files.
        foreach (var row in rows) await Client.RemoveShareAsync(row.Id);
        Assert.Empty(await Client.GetSharesAsync(target));
        await Client.DeleteFileAsync(id);
    }

    [Fact]
    public async Task SendingARenderJobReportsItsStepsAndChargesCredits()
    {
        await PortalFixture.SignedInAsync();
        // Value makes the test fail at once if the balance is null.
        var before = (await Client.GetCreditsAsync()).Value;
        var steps = new Steps();
        var balance = await Client.SendJobAsync("Solitaire renders",
            new Dictionary<string, object?> { ["metal"] = "18k white gold" }, has3d: true, new[] { "ben@okafor.example" },
            new Dictionary<string, (string, byte[])>
            {
                ["front"] = ("png", new byte[] { 1 }), ["side"] = ("jpg", new byte[] { 2 }), ["model"] = ("3dm", new byte[] { 3 }),
            }, steps);
        // One "Uploading pictures (n)…" step per image (png and jpg), then a separate step for the
        // 3dm model, ending with the client's charging step.
        Assert.Equal(new[] { "Starting…", "Uploading pictures (1)…", "Uploading pictures (2)…", "Uploading the 3D model…", NorderoClient.ChargingStep }, steps);
        // One credit per uploaded file.
        Assert.Equal(before - 3, balance);
        // The returned balance matches what the portal reports afterwards.
        Assert.Equal(balance, await Client.GetCreditsAsync());
    }

    [Fact]
    public async Task TokenNearExpiryIsRenewedBeforeTheCall()
    {
        // The short-lived portal issues tokens close to expiry, so the next call must renew first.
        Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", _portal.ShortLivedUrl);
        try
        {
            await PortalFixture.SignInAsync();
            var before = SavedSession();
            Assert.Equal("ana@atelier.example", (await Client.GetMeAsync()).Email);
            // The 30-second token was still good at the portal, so only the client's own check can have renewed it.
            Assert.NotEqual(before["refresh_token"].Str, SavedSession()["refresh_token"].Str);
            // Renewal must not move the expiry earlier.
            Assert.True(SavedSession()["expires_at"].Long >= before["expires_at"].Long);
            Assert.True(Client.IsSignedIn);
        }
        finally
        {
            // Signs out before switching back, so the next test does not reuse this portal's
            // session.
            await Client.SignOutAsync();
            Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", _portal.Url);
        }
    }

    [Fact]
    public async Task ARefreshThePortalRefusesSignsTheUserOut()
    {
        Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", _portal.ShortLivedUrl);
        // Signs in on the short-lived portal, then points the client back at the regular portal.
        // The regular portal holds no such refresh token.
        try { await PortalFixture.SignInAsync(); }
        finally { Environment.SetEnvironmentVariable("NORDERO_PORTAL_URL", _portal.Url); }
        try
        {
            // The token is near expiry, and this portal holds no such refresh token: it answers 401.
            var e = await Assert.ThrowsAsync<NorderoException>(() => Client.GetMeAsync());
            Assert.Equal("Your sign-in has expired. Sign in again.", e.Message);
            // A refused refresh signs the user out and deletes the saved session, not only the
            // failing call.
            Assert.False(Client.IsSignedIn);
            Assert.False(File.Exists(SessionFile));
        }
        finally { await Client.SignOutAsync(); }
    }
}
