/*
 * Checks NorderoSettings.Shared's recent-file list and per-file material choices, and that each
 * change is also written to settings.json under TestFolder.Root, read back through SavedFile.
 */
using System.IO;
using System.Linq;
using BelroTia.Cloud;
using BelroTia.Rendering;
using BelroTia.Shell;
using Xunit;

namespace Nordero.Tests;

public class SettingsTests
{
    private static JsonNode SavedFile() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(TestFolder.Root, "Nordero", "settings.json")));

    [Fact]
    public void RecentFilesKeepNewestFirstOnceEachAndAtMostTwenty()
    {
        var settings = NorderoSettings.Shared;
        for (var i = 0; i < 22; i++) settings.AddRecent($"/models/ring{i}.3dm");
        // Trace: 22 adds leave ring21 to ring2 newest first, and the cap of 20 drops ring0 and
        // ring1. Re-adding ring5 in other case removes the old entry and puts this spelling in
        // front. The count stays 20 and ring21 becomes second.
        settings.AddRecent("/MODELS/RING5.3dm");

        Assert.Equal(20, settings.RecentFiles.Count);
        Assert.Equal("/MODELS/RING5.3dm", settings.RecentFiles[0]);
        Assert.Equal("/models/ring21.3dm", settings.RecentFiles[1]);
        Assert.Single(settings.RecentFiles, p => p.ToLowerInvariant() == "/models/ring5.3dm");
        Assert.DoesNotContain("/models/ring1.3dm", settings.RecentFiles);
        Assert.Equal(settings.RecentFiles, SavedFile()["recentFiles"].Items.Select(e => e.Str));
    }

    [Fact]
    public void ChoicesAreKeptPerFileAndDropPuritiesTheKindLacks()
    {
        var settings = NorderoSettings.Shared;
        settings.SetChoice("C:\\Rings\\Solitaire.3dm", "Metal::Shank", new MaterialSpec(MaterialKind.RoseGold, "18K"));
        // The path differs only in case, so this choice joins the same file's entry, and the
        // upper-case lookup below finds both.
        settings.SetChoice("c:\\rings\\solitaire.3dm", "Head \"A\"", new MaterialSpec(MaterialKind.Gold, "15K"));

        var choices = settings.ChoicesFor("C:\\RINGS\\SOLITAIRE.3DM");
        Assert.Equal(new MaterialSpec(MaterialKind.RoseGold, "18K"), choices["Metal::Shank"]);
        // Gold's 15K comes back as null, yet the saved file below still holds "Gold|15K", so the
        // purity is dropped when read.
        Assert.Equal(new MaterialSpec(MaterialKind.Gold, null), choices["Head \"A\""]);
        Assert.Empty(settings.ChoicesFor("c:\\rings\\other.3dm"));

        // The file key is stored lower-cased; layer names with "::" or quotes keep their exact
        // text, and each value is saved as Kind|Purity.
        var saved = SavedFile()["materialChoices"].Items.Single(m => m["key"].Str == "c:\\rings\\solitaire.3dm");
        Assert.Equal(new[] { ("Metal::Shank", "RoseGold|18K"), ("Head \"A\"", "Gold|15K") },
            saved["layers"].Items.Select(l => (l["layer"].Str, l["value"].Str)));
    }
}
