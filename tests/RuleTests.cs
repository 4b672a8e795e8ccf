// Tests of the rules the jobs rest on, where no job's test takes their path, through the start.
using System.Linq;
using Xunit;

namespace Tests;

public class RuleTests
{
    [Fact]
    public void EmptyOrMalformedFiles_LoadAsUnnamedPacksKeyedByTheirFileNames()
    {
        using Game game = new Game().File("modpacks/EMPTY001.mp", "").File("modpacks/ODD00002.mp", "{\"Other\": 1}").File("modpacks/CUT00003.mp", "{\"Name\": \"Cut")
            .File("modpacks/settings.json", "{\"ActiveModpacksHashes\": [\"EMPTY001\"], \"HasImportedModPresets\": true}");
        // EMPTY001 is ticked because settings.json names it by file name; ODD00002, which has no
        // Name field, and CUT00003, cut off mid-string, also load as unticked packs with an empty
        // name, two in all.
        string screen = game.Run("click MODPACKS", "show")[2];

        Assert.Contains("modpack \"\" \"1 mods\" [x]", screen);
        Assert.Equal(2, screen.Split("modpack \"\" \"1 mods\" [ ]").Length - 1);

        using Game cutSettings = new Game().Pack("AAAA0001", "Kept").File("modpacks/settings.json", "{\"HasImported");
        // A settings file cut short does not stop the rename from being autosaved within the
        // three-second wait.
        cutSettings.Start("click MODPACKS", "edit Kept", "type Renamed", "wait 3", "show").Until("Mods:");
        Assert.Contains("\"Renamed\"", cutSettings.Read("modpacks/AAAA0001.mp"));
        cutSettings.Quit();
    }

    [Fact]
    public void RemovingAMod_CascadesThroughDependentsOnlyWhileTheyAreMembers()
    {
        using Game game = new Game().Mod("alpha", "alpha").Mod("beta", "beta", "alpha").Mod("gamma", "gamma", "beta").Pack("AAAA0001", "One", "alpha", "gamma");
        // o[4] follows removing alpha. gamma needs beta, which needs alpha, but beta is not a
        // member, so the cascade stops there and One keeps gamma, shown as 2 mods.
        string screen = game.Run("click MODPACKS", "edit One", "mod alpha", "show")[4];

        Assert.Contains("modpack \"One\" \"2 mods\"", screen);
        Assert.Contains("gamma edge=white icon=Modpacks_Minus", screen);
    }

    [Fact]
    public void AddingAModThatRequiresItself_AddsItOnce()
    {
        using Game game = new Game().Mod("selfish", "selfish", "selfish");
        // selfish lists itself as a requirement yet enters the pack only once: 2 mods is selfish
        // plus the one extra entry.
        string screen = game.Run("click MODPACKS", "click NEW EMPTY", "mod selfish", "show")[4];

        Assert.Contains("modpack \"New Modpack\" \"2 mods\"", screen);
        Assert.Contains("selfish edge=white icon=Modpacks_Minus", screen);
    }
}
