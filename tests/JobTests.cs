// One test a job of ../shared/JOBS.md, each run through the start as a player runs it: the
// example host loads the plugin, whose hooks put ModpacksUI and ModpacksManager on the stand-in
// mod menu. The mod's files (atlas, illustrations) come from mod/ as shipped.
using System.Linq;
using Xunit;

namespace Tests;

public class JobTests
{
    private const string Collection = "https://example.invalid/sharedfiles/filedetails/?id=999";

    /// <summary>
    /// Picks the first line of a printed screen that begins with start once leading spaces are
    /// ignored; First throws when no line matches, so a missing line fails the test instead of
    /// giving null.
    /// </summary>
    private static string Line(string screen, string start) => screen.Split('\n').First(x => x.TrimStart().StartsWith(start));

    /// <summary>
    /// Counts non-overlapping occurrences: splitting yields one more piece than there are matches,
    /// so "a[x]b[x]" split on "[x]" gives three pieces and a count of 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void J01_Load_RegistersHooksOnceAndListsThePacksOnDisk()
    {
        using Game game = new Game().Mod("alpha", "alpha").Pack("AAAA0001", "Disk Pack", "alpha").Pack("BBBB0002", "Other Pack")
            .File("modpacks/settings.json", "{\"ActiveModpacksHashes\": [\"AAAA0001\"], \"HasImportedModPresets\": true}");
        // Quit splits the output at each "> " prompt, so o[0] is the start-up text and o[i] the
        // reply to action i; here o[5] is the screen printed by show, the fifth action.
        string[] o = game.Run("modsinit", "click EXIT", "menu", "click MODPACKS", "show");

        Assert.Contains("Loaded plugin Modpacks 2.1.2 (Solvifen.ModPresets)", o[0]);
        Assert.DoesNotContain("Error", string.Concat(o));
        // The mods counter is matched as a single digit over a single digit, so this holds only
        // while both counts stay below ten.
        Assert.Matches(@"^Buttons: SAVE \| REVERT \| EXIT \| \d/\d MODS \| BACK$", Line(o[5], "Buttons:"));
        Assert.Contains("Menu: interface 0 (stats) tab 2", o[5]);
        // Counts on screen run one above the ids in the file: Disk Pack lists only alpha yet shows
        // 2 mods, and Other Pack lists none yet shows 1; its tick comes from settings.json naming
        // AAAA0001.
        Assert.Contains("modpack \"Disk Pack\" \"2 mods\" [x]", o[5]);
        Assert.Contains("button \"NEW EMPTY\"", o[5]);
        Assert.Contains("image ModpacksTitle", o[5]);
        Assert.Contains("modpack \"Other Pack\" \"1 mods\" [ ]", o[5]);
    }

    [Fact]
    public void J02_OpenAndClose_SwitchTheStatsTabAndTheButton()
    {
        using Game game = new();
        // Replies used: o[2] after opening the tab, o[4] after BACK, o[7] after opening the tab
        // again and then the mod's config page, and o[9] after switching to keybind mode.
        string[] o = game.Run("click MODPACKS", "show", "click BACK", "show", "click MODPACKS", "config Solvifen.ModPresets", "show", "mode keybind", "show");

        Assert.Contains("Menu: interface 0 (stats) tab 2", o[2]);
        Assert.EndsWith("| BACK", Line(o[2], "Buttons:"));
        Assert.Contains("Menu: interface 0 (stats) tab 0", o[4]);
        Assert.EndsWith("| MODPACKS", Line(o[4], "Buttons:"));
        Assert.Contains("Menu: interface 1 (Solvifen.ModPresets) tab 0", o[7]);
        Assert.EndsWith("| MODPACKS", Line(o[7], "Buttons:"));
        Assert.EndsWith("MODS", Line(o[9], "Buttons:"));
    }

    [Fact]
    public void J03_ModpacksTab_ShowsSortedRectsTitleAndGreyedSettings()
    {
        using Game game = new Game().Pack("AAAA0001", "b pack").Pack("AAAA0002", "A pack").Pack("AAAA0003", "A very long modpack name indeed");
        string screen = game.Run("click MODPACKS", "show")[2];

        // The long name is cut to its first 20 characters, "A very long modpack ", plus three
        // dots; IndexOf gives -1 for any row not found, which is rejected before the order is
        // compared with its sorted copy.
        int[] order = new[] { "\"A pack\"", "\"A very long modpack ...\"", "\"b pack\"" }.Select(x => screen.IndexOf("modpack " + x)).ToArray();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.OrderBy(x => x), order);
        Assert.Contains("image ModpacksTitle", screen);
        Assert.Contains("image ModpacksShadow", screen);
        Assert.Contains("label \"v2.1.2 By Solvifen\"", screen);
        Assert.Contains("label \"Modpack Settings\" (greyed)", screen);
        Assert.Contains("text box \"\" (greyed)", screen);
        Assert.Contains("button \"DELETE\" (greyed)", screen);
        Assert.Contains("button \"IMPORT CODE\" (greyed)", screen);
    }

    [Fact]
    public void J04_NewEmpty_CountsNamesUpSavesAtOnceAndEdits()
    {
        using Game game = new();
        // Start with Until leaves the game running and stops reading at the mod list header of the
        // show screen, so game.Packs() below sees only what was written before quitting.
        string screen = game.Start("click MODPACKS", "click NEW EMPTY", "click NEW EMPTY", "click NEW EMPTY", "show").Until("Mods:");

        Assert.Equal(3, Count(screen, "Alert: Created new empty modpack!"));
        // The newline right after [ ] asserts that the first two packs are not highlighted; only
        // the last one made stays open for editing, with names counting up from New Modpack to (1)
        // and (2).
        Assert.Contains("modpack \"New Modpack\" \"1 mods\" [ ]\n", screen);
        Assert.Contains("modpack \"New Modpack (1)\" \"1 mods\" [ ]\n", screen);
        Assert.Contains("modpack \"New Modpack (2)\" \"1 mods\" [ ] (highlighted)", screen);
        Assert.Contains("text box \"New Modpack (2)\"", screen);
        Assert.Equal(3, game.Packs().Count(x => x.Contains("\"New Modpack")));
        game.Quit();
    }

    [Fact]
    public void J05_NewFromSelected_TakesTheSelectedModsWithoutTheBaseGame()
    {
        using Game game = new Game().Mod("alpha", "alpha").Mod("beta", "beta").File("enabledMods.txt", "alpha\n");
        // enabledMods.txt enables alpha at start and the mod action turns beta on, so the new pack
        // shows 3 mods; its file must name beta but not the base game's id.
        string[] o = game.Run("mod beta", "click MODPACKS", "click NEW FROM SELECTED", "show");

        Assert.Contains("Alert: Created new modpack from", o[3]);
        Assert.Contains("modpack \"New Modpack\" \"3 mods\" [ ] (highlighted)", o[4]);
        string pack = Assert.Single(game.Packs());
        Assert.Contains("\"beta\"", pack);
        Assert.DoesNotContain("RainWorld_BaseGame", pack);
    }

    [Fact]
    public void J06_EditMods_AddsRequirementsAndRemovesDependents()
    {
        using Game game = new Game().Mod("alpha", "alpha").Mod("beta", "beta", "alpha").Mod("gamma", "gamma", "beta").Mod("delta", "delta", "missing");
        // gamma requires beta, which requires alpha, so adding gamma brings all three: 3 ids plus
        // the one extra that every count here carries give 4 mods. delta needs a mod that is not
        // installed, so it is not added.
        string screen = game.Start("click MODPACKS", "click NEW EMPTY", "mod gamma", "mod delta", "wait 3", "show").Until("Mods:");

        Assert.Contains("modpack \"New Modpack\" \"4 mods\"", screen);
        string pack = Assert.Single(game.Packs());
        Assert.All(new[] { "alpha", "beta", "gamma" }, x => Assert.Contains($"\"{x}\"", pack));
        Assert.DoesNotContain("delta", pack);

        // What is left of the first screen, its mod list, comes before the first action that follows.
        string[] o = game.Send("mod alpha", "show").Quit();
        Assert.Contains("gamma edge=white icon=Modpacks_Minus \"Remove mod from modpack\"", o[0]);
        Assert.Contains("delta edge=dark icon=Modpacks_Plus \"Add mod to modpack\"", o[0]);
        Assert.True(o[0].IndexOf("] gamma") < o[0].IndexOf("] delta"));
        // o[2] is the show after removing alpha. Removing it also drops beta and gamma, which
        // depend on it, so the count falls to 1 mods, and the mod's own entry remains a member
        // with a Minus icon.
        Assert.Contains("modpack \"New Modpack\" \"1 mods\"", o[2]);
        Assert.Contains("Solvifen.ModPresets edge=grey icon=Modpacks_Minus \"Remove mod from modpack\"", o[2]);
        Assert.Contains("gamma edge=grey icon=Modpacks_Plus \"Add mod to modpack\"", o[2]);
    }

    [Fact]
    public void J07_RenameAndStopEditing_FollowTheNameAndTheWrench()
    {
        using Game game = new Game().Pack("AAAA0001", "Alpha Pack").Pack("BBBB0002", "Beta Pack");
        // Replies used: o[4] after the rename, o[6] after STOP EDITING, o[9] after switching
        // editing from Zed Pack straight to Beta Pack, and o[11] after a second edit of Beta Pack.
        string[] o = game.Run("click MODPACKS", "edit Alpha Pack", "type Zed Pack", "show", "click STOP EDITING", "show",
            "edit Zed Pack", "edit Beta Pack", "show", "edit Beta Pack", "show");

        // While the renamed pack is still being edited it keeps its place above Beta Pack; after
        // STOP EDITING the list is sorted again and Beta Pack comes first.
        Assert.True(o[4].IndexOf("modpack \"Zed Pack\"") < o[4].IndexOf("modpack \"Beta Pack\""));
        Assert.Contains("text box \"Zed Pack\"\n", o[4]);
        Assert.True(o[6].IndexOf("modpack \"Beta Pack\"") < o[6].IndexOf("modpack \"Zed Pack\""));
        Assert.Contains("text box \"\" (greyed)", o[6]);
        Assert.Contains("modpack \"Beta Pack\" \"1 mods\" [ ] (highlighted)", o[9]);
        Assert.Contains("text box \"Beta Pack\"\n", o[9]);
        // Editing the pack that is already being edited ends editing, so no row is highlighted.
        Assert.DoesNotContain("(highlighted)", o[11]);
        // The pack keeps its file name AAAA0001 after the rename; only the name stored inside
        // changes.
        Assert.Contains("\"Zed Pack\"", game.Read("modpacks/AAAA0001.mp"));
    }

    [Fact]
    public void J08_Delete_AsksAndRemovesOnYesOnly()
    {
        using Game game = new();
        // Replies used: o[4] shows the dialog after DELETE, o[6] the screen after NO, and o[9] the
        // screen after YES.
        string[] o = game.Run("click MODPACKS", "click NEW EMPTY", "click DELETE", "show", "click NO", "show", "click DELETE", "click YES", "show");

        Assert.Contains("Dialog: \"Are you sure you want to delete this modpack?\" buttons: YES | NO", o[4]);
        Assert.Contains("modpack \"New Modpack\"", o[6]);
        Assert.DoesNotContain("Dialog:", o[6]);
        Assert.DoesNotContain("modpack \"New Modpack\"", o[9]);
        Assert.Contains("text box \"\" (greyed)", o[9]);
        // The deleted pack's file is gone from disk as well.
        Assert.Empty(game.Packs());
    }

    [Fact]
    public void J09_ChoosePacks_TicksAreKeptForTheNextStart()
    {
        using Game game = new Game().Pack("AAAA0001", "Alpha Pack").Pack("BBBB0002", "Beta Pack");
        // o[4] follows SELECT ALL and o[6] follows DESELECT ALL; the final tick of Beta Pack is
        // the state that settings.json keeps.
        string[] o = game.Run("click MODPACKS", "tick Alpha Pack", "click SELECT ALL", "show", "click DESELECT ALL", "show", "tick Beta Pack");

        Assert.Contains("modpack \"Alpha Pack\" \"1 mods\" [x]", o[4]);
        Assert.Contains("modpack \"Beta Pack\" \"1 mods\" [x]", o[4]);
        // Matching "[x]" followed by a newline counts ticked rows that are not highlighted.
        Assert.Equal(0, Count(o[6], "[x]\n"));
        string settings = game.Read("modpacks/settings.json");
        Assert.Contains("BBBB0002", settings);
        Assert.DoesNotContain("AAAA0001", settings);

        // A second Run on the same folder is a new process, so the ticks shown here come from the
        // settings file and not from memory.
        string screen = game.Run("click MODPACKS", "show")[2];
        Assert.Contains("modpack \"Beta Pack\" \"1 mods\" [x]", screen);
        Assert.Contains("modpack \"Alpha Pack\" \"1 mods\" [ ]", screen);
    }

    [Fact]
    public void J10_Apply_SelectsTheUnionOfTheChosenPacks()
    {
        using Game game = new Game().Mod("alpha", "alpha").Mod("beta", "beta").Mod("gamma", "gamma").File("enabledMods.txt", "gamma\n")
            .Pack("AAAA0001", "One", "alpha").Pack("BBBB0002", "Two", "beta", "notinstalled");
        // o[4] is the reply to APPLY MODPACKS and o[5] the show that follows.
        string[] o = game.Run("click MODPACKS", "tick One", "tick Two", "click APPLY MODPACKS", "show");

        Assert.Contains("Alert: Selected 3 mods from 2 modpacks!", o[4]);
        // Two lists notinstalled, which has no folder under mods/, hence the not-found dialog.
        Assert.Contains("Dialog: \"One or more mods were not found.\"", o[5]);
        Assert.All(new[] { "alpha", "beta", "Solvifen.ModPresets" }, x => Assert.Contains($"[x] {x} ", o[5]));
        // gamma was enabled at start but is in neither pack, so applying unticks it; the base
        // game's id ends up unticked as well.
        Assert.All(new[] { "gamma", "RainWorld_BaseGame" }, x => Assert.Contains($"[ ] {x} ", o[5]));
    }

    [Fact]
    public void J11_Hover_ColoursThePacksMods()
    {
        using Game game = new Game().Mod("alpha", "alpha").Mod("beta", "beta").Pack("AAAA0001", "One", "alpha");
        // hover with no name moves off every pack; o[3] and o[5] are the shows after each hover.
        string[] o = game.Run("click MODPACKS", "hover One", "show", "hover", "show");

        // While One is hovered, its member alpha takes the require edge and the outsider beta the
        // dark one; off the pack, alpha goes back to grey and the mod's own entry shows white.
        Assert.Contains("alpha edge=require", o[3]);
        Assert.Contains("beta edge=dark", o[3]);
        Assert.Contains("alpha edge=grey", o[5]);
        Assert.Contains("Solvifen.ModPresets edge=white", o[5]);
    }

    [Fact]
    public void J12_ImportCollection_MakesAPackOfTheInstalledMods()
    {
        using Game game = new Game().Mod("111", "one").Mod("222", "two").File("workshop/999.txt", "My Collection\n111\n222\n333\n");
        // o[4] is the import dialog, whose expected text holds a backslash followed by n between
        // the label and the link; o[6] is the screen after IMPORT.
        string[] o = game.Run("click MODPACKS", $"clipboard {Collection}", "click IMPORT COLLECTION", "show", "click IMPORT", "show");

        Assert.Contains($"Clipboard:\\n{Collection}", o[4]);
        // Two installed members plus the one extra every count carries give 3 mods; 333 is the 1
        // mod not found.
        Assert.Contains("modpack \"My Collection\" \"3 mods\" [ ] (highlighted)", o[6]);
        Assert.Contains("text box \"My Collection\"", o[6]);
        Assert.Contains("Dialog: \"1 mod(s) were not found.", o[6]);
        Assert.All(new[] { "one", "two" }, x => Assert.Contains($"{x} edge=white icon=Modpacks_Minus", o[6]));
    }

    [Fact]
    public void J12_ImportCollection_RefusesAClipboardWithoutALinkAndCancels()
    {
        using Game game = new Game().File("workshop/999.txt", "My Collection\n");
        // Three clipboards are refused in turn: text without a link, a link whose first id is not
        // a number, and a bare number. o[5], o[9] and o[13] follow each IMPORT, and o[15] follows
        // CANCEL.
        string[] o = game.Run("click MODPACKS", "clipboard no link here", "click IMPORT COLLECTION", "click IMPORT", "show",
            "clipboard https://example.invalid/?id=abc&id=999", "wait 2.1", "click IMPORT", "show",
            "clipboard 999", "wait 2.1", "click IMPORT", "show", "click CANCEL", "show");

        Assert.Contains("Dialog: \"Clipboard did not contain a valid link!\"", o[5]);
        Assert.Contains("Dialog: \"Clipboard did not contain a valid link!\"", o[9]);
        Assert.Contains("Dialog: \"Clipboard did not contain a valid link!\"", o[13]);
        Assert.DoesNotContain("My Collection", o[13]);
        Assert.DoesNotContain("Dialog:", o[15]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void J12_ImportCollection_GivesUpWhenSteamFailsOrNeverAnswers(bool online)
    {
        using Game game = online ? new Game().File("workshop/1.txt", "Another Collection\n") : new();
        // o[5] is shown right after IMPORT, o[7] after ten seconds and o[9] two seconds after
        // that.
        string[] o = game.Run("click MODPACKS", $"clipboard {Collection}", "click IMPORT COLLECTION", "click IMPORT", "show", "wait 10", "show", "wait 2", "show");

        Assert.Contains("Dialog: \"Waiting for Steam API...\" buttons: IMPORT (greyed) | CANCEL (greyed)", o[5]);
        Assert.Contains("Dialog: \"Something went wrong :(\"", o[7]);
        Assert.DoesNotContain("Dialog:", o[9]);
        // Either way, no pack is created once the error dialog has gone.
        Assert.DoesNotContain("modpack \"", o[9]);
    }

    [Fact]
    public void J13_Autosave_WritesEveryThreeSecondsAndAtQuit()
    {
        using Game game = new();
        // Typing renames the new pack and ticking stores its hash; after wait 3 the autosave has
        // written both, which is checked while the game is still running.
        game.Start("click MODPACKS", "click NEW EMPTY", "type Autosaved", "tick Autosaved", "wait 3", "show").Until("Mods:");

        Assert.Contains("\"Autosaved\"", Assert.Single(game.Packs()));
        Assert.Matches("\"[0-9A-F]{8}\"", game.Read("modpacks/settings.json"));
        // The rename is sent together with quit and with no wait, so only the save made at quit
        // can put At Quit in the file.
        game.Send("type At Quit").Quit();
        Assert.Contains("\"At Quit\"", Assert.Single(game.Packs()));
    }

    [Fact]
    public void J14_OldPresets_BecomePacksOnlyOnce()
    {
        using Game game = new Game().Mod("alpha", "alpha").Mod("beta", "beta")
            .File("ModConfigs/Solvifen.ModPresets.json", "{\"ModPresets_ModPreset0\": \"alpha\\nbeta\", \"ModPresets_ModPreset2\": \"beta\"}")
            .File("modpacks/settings.json", "{\"ActiveModpacksHashes\": []}");
        // o[2] is the first show; o[5] is the show after leaving the tab and opening it again in
        // the same run.
        string[] o = game.Run("click MODPACKS", "show", "click BACK", "click MODPACKS", "show");

        // ModPreset0 lists alpha and beta and becomes Preset 1 with 3 mods, two plus the one
        // extra; ModPreset2 yields no Preset 3.
        Assert.Contains("modpack \"Preset 1\" \"3 mods\"", o[2]);
        Assert.DoesNotContain("Preset 3", o[2]);
        Assert.Equal(1, Count(o[5], "modpack \""));
        Assert.Contains("\"HasImportedModPresets\": true", game.Read("modpacks/settings.json"));
        // A third open, in a new process, still finds one pack now that settings.json records the
        // import.
        Assert.Equal(1, Count(game.Run("click MODPACKS", "show")[2], "modpack \""));
    }

    [Fact]
    public void J15_OptionsPage_ShowsTheLogo()
    {
        using Game game = new();
        string screen = game.Run("config Solvifen.ModPresets", "show")[2];

        Assert.Contains("Menu: interface 1 (Solvifen.ModPresets) tab 0", screen);
        Assert.Contains("image Modpacks_v", screen);
    }

    [Fact]
    public void J16_MenuButtons_AskForTabOneAndLeavingEndsEditing()
    {
        using Game game = new();
        // Replies used: o[2] after SAVE from the stats tab, o[5] after REVERT on the modpacks tab,
        // and o[10] after making a pack, leaving by EXIT and coming back.
        string[] o = game.Run("click SAVE", "show", "click MODPACKS", "click REVERT", "show", "click NEW EMPTY", "click EXIT", "menu", "click MODPACKS", "show");

        Assert.Contains("Menu: interface 0 (stats) tab 1", o[2]);
        Assert.Contains("Menu: interface 0 (stats) tab 2", o[5]);
        // Leaving the menu ended the editing started by NEW EMPTY, so nothing is highlighted and
        // the name box is greyed.
        Assert.DoesNotContain("(highlighted)", o[10]);
        Assert.Contains("text box \"\" (greyed)", o[10]);
    }
}
