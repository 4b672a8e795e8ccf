// The start: plays the game's part on the stand-ins in stubs/, so that a person can run the mod's
// jobs from a console: `dotnet run --project example -- <game folder>`, then one action a line on
// standard input (README lists them). It installs the mods, loads the plugin as the mod loader
// does, starts the game, opens the mod menu and runs 40 frames a second of game time: one frame
// after each action, and as many as `wait` asks for. Printing is the screen: nothing draws.
using BepInEx;
using Menu;
using Menu.Remix;
using Menu.Remix.MixedUI;
using Newtonsoft.Json.Linq;
using RWCustom;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using ModButton = Menu.Remix.MenuModList.ModButton;

/// <summary>
/// Static state shared by Main, the actions and each frame: the plugin objects and the one game
/// object. Every action and frame runs on the thread that reads standard input.
/// </summary>
static class Program
{
    /// <summary>
    /// This is the game time that one Frame call stands for. `wait 1` runs round(1 / 0.025) = 40
    /// frames, and `wait 0.01` runs round(0.4) = 0 frames.
    /// </summary>
    private const float FRAME_TIME = 1f / 40f;
    /// <summary>
    /// Plugin instances in load order. Main calls OnApplicationQuit on each one when input ends or
    /// a `quit` line is read.
    /// </summary>
    private static readonly List<object> Plugins = new();
    private static RainWorld Game;

    static int Main(string[] args)
    {
        // Exit code 2 means a wrong argument count. A normal end of input returns 0.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
            return 2;
        }
        // CreateDirectory makes the game folder if it is missing and returns it if it exists, so
        // an empty new folder works. Its full path is the root that the mods folder,
        // enabledMods.txt and ModConfigs are read from.
        Application.streamingAssetsPath = Directory.CreateDirectory(args[0]).FullName;
        // The order follows the loader. Mods are installed before the plugins load, so OnEnable
        // already sees ModManager.InstalledMods. The game object and OnModsInit come only after
        // every OnEnable has run.
        string modFolder = FindModFolder();
        InstallMods(modFolder);
        LoadPlugins(Path.Combine(modFolder, "plugins"));

        Game = new RainWorld();
        // The screen size and the MenuText shader are in place before OnModsInit and the menu, so
        // code that reads them at that point finds them.
        Game.options.ScreenSize = new Vector2(1366f, 768f);
        Game.Shaders["MenuText"] = new FShader();
        // Custom.rainWorld is set before OnModsInit, so code that reaches the game through it
        // during mod setup finds it.
        Custom.rainWorld = Game;
        Game.OnModsInit();
        OpenMenu();

        string line;
        // The loop stops at the end of input, when ReadLine gives null, or at a line that reads
        // `quit` after trimming.
        while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
        {
            // Blank lines and lines starting with # are skipped without an echo and run no frame.
            if (line == "" || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing action prints its message and the loop goes on. Do calls Frame last, so an
            // action that throws runs no frame.
            try
            {
                Do(line);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }
        // Invoke finds OnApplicationQuit by reflection, so a plugin without that method is simply
        // skipped.
        foreach (object plugin in Plugins)
            Invoke(plugin, "OnApplicationQuit");
        return 0;
    }

    /// <summary>The repo's mod/ folder, the mod as the game installs it.</summary>
    private static string FindModFolder()
    {
        // Walks up from the build output folder towards the filesystem root. The nearest folder
        // that holds mod/modinfo.json wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "mod", "modinfo.json")))
                return Path.Combine(dir.FullName, "mod");
        }
        throw new DirectoryNotFoundException("No mod/ folder above " + AppContext.BaseDirectory);
    }

    /// <summary>Each &lt;game folder&gt;/mods/*/modinfo.json, and the mod itself; a folder named by a number is a workshop mod.</summary>
    private static void InstallMods(string modFolder)
    {
        string mods = Path.Combine(Application.streamingAssetsPath, "mods");
        string enabledPath = Path.Combine(Application.streamingAssetsPath, "enabledMods.txt");
        // Each line of enabledMods.txt is trimmed. When the file is missing, only the mod itself
        // ends up enabled.
        HashSet<string> enabled = File.Exists(enabledPath) ? File.ReadAllLines(enabledPath).Select(x => x.Trim()).ToHashSet() : new();
        // Subfolders are sorted by ordinal comparison, so the install order does not depend on how
        // the filesystem lists them. A missing mods folder gives no folders.
        IEnumerable<string> folders = Directory.Exists(mods) ? Directory.GetDirectories(mods).OrderBy(x => x, StringComparer.Ordinal) : Enumerable.Empty<string>();
        // The repo's mod is appended last, after the game folder's mods. Any folder without
        // modinfo.json is skipped.
        foreach (string folder in folders.Append(modFolder).Where(x => File.Exists(Path.Combine(x, "modinfo.json"))))
        {
            JObject info = JObject.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json")));
            // A missing name falls back to the id, and missing requirements become an empty array.
            // A folder named 12345 gets workshopId 12345, while a folder named myMod gets 0.
            var mod = new ModManager.Mod
            {
                id = (string)info["id"],
                name = (string)info["name"] ?? (string)info["id"],
                path = folder,
                requirements = info["requirements"]?.ToObject<string[]>() ?? new string[0],
                workshopId = ulong.TryParse(Path.GetFileName(folder), out ulong workshopId) ? workshopId : 0
            };
            // The repo's mod is always enabled, whatever enabledMods.txt says. Every other mod is
            // enabled only when its id is listed in the file.
            mod.enabled = folder == modFolder || enabled.Contains(mod.id);
            ModManager.InstalledMods.Add(mod);
        }
        Console.WriteLine($"Installed mods: {string.Join(", ", ModManager.InstalledMods.Select(x => x.id))}");
    }

    /// <summary>As the mod loader: creates each class marked [BepInPlugin] and calls its OnEnable.</summary>
    private static void LoadPlugins(string folder)
    {
        foreach (string path in Directory.GetFiles(folder, "*.dll"))
        {
            // Each DLL in the plugins folder is loaded into the default context. Every type in it
            // that carries [BepInPlugin] becomes one plugin.
            Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
            foreach (Type type in assembly.GetTypes().Where(x => x.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                // Passing true lets CreateInstance use a non-public parameterless constructor. The
                // constructor runs before OnEnable.
                object plugin = Activator.CreateInstance(type, true);
                Plugins.Add(plugin);
                Invoke(plugin, "OnEnable");
                Console.WriteLine($"Loaded plugin {info.Name} {info.Version} ({info.GUID})");
            }
        }
    }

    /// <summary>
    /// Looks up an instance method of that name, public or not, and calls it with no arguments.
    /// When no such method exists, nothing happens.
    /// </summary>
    private static void Invoke(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

    /// <summary>
    /// The ModdingMenu constructor sets ModdingMenu.instance before it builds the ConfigContainer.
    /// If building fails, the instance is cleared so the input loop treats the menu as closed
    /// rather than half built. A menu that opens runs one frame at once.
    /// </summary>
    private static void OpenMenu()
    {
        try
        {
            new ModdingMenu();
        }
        catch (Exception e)
        {
            ModdingMenu.instance = null;
            Console.WriteLine("Error: the mod menu failed to open: " + e);
            return;
        }
        Frame();
    }

    /// <summary>
    /// One frame runs in this order: the game, the Steam callbacks, then any open dialog. After
    /// that come the menu's own tab, the shown config tab, the mod counter and the mod buttons'
    /// colors.
    /// </summary>
    private static void Frame()
    {
        // Every frame reports the same length, 1/40 s, to code that reads Time.unscaledDeltaTime.
        Time.unscaledDeltaTime = FRAME_TIME;
        Game.Update();
        SteamAPI.RunCallbacks();
        ModdingMenu.instance?.modCalledDialog?.Update();
        // The menu can be closed by this point, for example after EXIT cleared
        // ModdingMenu.instance. The remaining steps then do not run.
        if (ModdingMenu.instance == null) return;
        ConfigContainer.menuTab.Update();
        ConfigContainer.instance.ShownTab?.Update();
        ConfigContainer.menuTab.buttonManager.Update();
        // UpdateColor sets each button's edge and icon from its current state, so the menu shows
        // the state after this frame's changes.
        foreach (ModButton button in ConfigContainer.menuTab.modList.modButtons)
            button.UpdateColor();
    }

    private static void Do(string line)
    {
        // The verb is the first space-separated word and the argument is the rest, trimmed. For
        // example, `click  SAVE` gives the verb click and the argument SAVE.
        string verb = line.Split(' ')[0];
        string arg = line.Substring(verb.Length).Trim();
        if (verb == "wait")
        {
            // Runs round(seconds / 0.025) frames and returns without the extra frame the other
            // actions get. The bound is recomputed on each pass but stays the same.
            for (int i = 0; i < Math.Round(float.Parse(arg) / FRAME_TIME); i++)
                Frame();
            return;
        }
        if (verb == "clipboard")
            UniClipboard.SetText(arg);
        else if (verb == "modsinit")
            Game.OnModsInit();
        else if (verb == "menu")
        {
            // `menu` opens the menu only when it is closed. OpenMenu runs its own frame, so no
            // second frame follows.
            if (ModdingMenu.instance == null) OpenMenu();
            return;
        }
        else if (ModdingMenu.instance == null)
        {
            // Every verb below needs an open menu. The actions above this check also work while
            // the menu is closed.
            Console.WriteLine("The mod menu is closed: 'menu' opens it.");
            return;
        }
        else if (verb == "show")
        {
            Show();
            return;
        }
        else if (verb == "click")
            Click(arg);
        else if (verb == "mod")
        {
            // The mod id must match exactly. Signal flips the button's selection and reorders the
            // list.
            ModButton button = ConfigContainer.menuTab.modList.modButtons.FirstOrDefault(x => x.ModID == arg) ?? throw new ArgumentException($"No mod '{arg}' in the list.");
            button.Signal(button);
        }
        else if (verb == "tick" || verb == "edit")
        {
            OpRect rect = FindModpack(arg);
            if (verb == "tick")
            {
                OpCheckBox box = Inside<OpCheckBox>(rect);
                // Setting the value string raises the check box's value events. A greyed-out box
                // is left unchanged, with no message.
                if (!box.greyedOut) box.value = box.value == "true" ? "false" : "true";
            }
            else
                Inside<OpSimpleImageButton>(rect).Click();
        }
        else if (verb == "hover")
            Input.mousePosition = arg == "" ? new Vector2(-1000f, -1000f) : FindModpack(arg).ScreenPos + new Vector2(10f, 10f);
        else if (verb == "type")
        {
            // Uses the first shown text box, with the menu tab's elements coming before the config
            // tab's.
            OpTextBox box = ShownElements().OfType<OpTextBox>().FirstOrDefault() ?? throw new ArgumentException("No text box on screen.");
            if (box.greyedOut) Console.WriteLine("The text box is greyed out.");
            else box.value = arg;
        }
        else if (verb == "config")
        {
            // The statistics interface has no mod, so it goes by the name "stats". When several
            // interfaces match, the first one wins.
            int index = ConfigContainer.instance.interfaces.FindIndex(x => (x.mod?.id ?? "stats") == arg);
            if (index < 0) throw new ArgumentException($"No interface '{arg}'.");
            // Switching the interface also sets the tab back to 0.
            ConfigContainer._ChangeActiveMod(index);
        }
        else if (verb == "mode")
            ConfigContainer.instance._Mode = (ConfigContainer.Mode)Enum.Parse(typeof(ConfigContainer.Mode), arg, true);
        else
            throw new ArgumentException($"Unknown action '{verb}': see README.");
        // Each action that reaches this point is followed by one frame.
        Frame();
    }

    /// <summary>
    /// Lists the menu tab's elements first, then the shown config tab's, leaving out hidden ones. A
    /// lookup by name therefore finds a menu-tab element before a config-tab one.
    /// </summary>
    private static IEnumerable<UIelement> ShownElements() =>
        ConfigContainer.menuTab.items.Concat(ConfigContainer.instance.ShownTab?.items ?? new List<UIelement>()).Where(x => !x.IsHidden);

    /// <summary>
    /// Walks the menu tree depth first and lists each object before its own sub-objects. Anything
    /// that is not a SimpleButton comes out as null and is filtered away. The owner itself is not
    /// listed.
    /// </summary>
    private static IEnumerable<SimpleButton> DialogButtons(MenuObject owner) =>
        owner.subObjects.SelectMany(x => DialogButtons(x).Prepend(x as SimpleButton)).Where(x => x != null);

    /// <summary>While a dialog is open only its buttons take clicks.</summary>
    private static void Click(string label)
    {
        ModdingMenu menu = ModdingMenu.instance;
        // Sending the button's signal up its owners reaches ModdingMenu.Singal. There, a
        // MOD_DIALOG_n signal closes the dialog and then runs action n.
        if (menu.modCalledDialog != null)
        {
            SimpleButton button = DialogButtons(menu.pages[0]).FirstOrDefault(x => x.menuLabel.text == label) ?? throw new ArgumentException($"No button '{label}' in the dialog.");
            if (button.buttonBehav.greyedOut) Console.WriteLine($"'{label}' is greyed out.");
            else button.owner.Singal(button, button.signalText);
            return;
        }
        // When two buttons share a label, the first shown one is used.
        OpSimpleButton simpleButton = ShownElements().OfType<OpSimpleButton>().FirstOrDefault(x => x._label.text == label) ?? throw new ArgumentException($"No button '{label}' on screen.");
        if (simpleButton.greyedOut) Console.WriteLine($"'{label}' is greyed out.");
        simpleButton.Click();
    }

    /// <summary>A modpack's rect: an OpRect with labels, its name the first.</summary>
    private static string ModpackName(UIelement element) =>
        element is OpRect rect ? rect.myContainer.children.OfType<FLabel>().FirstOrDefault()?.text : null;

    private static OpRect FindModpack(string name) =>
        (OpRect)ShownElements().FirstOrDefault(x => ModpackName(x) == name) ?? throw new ArgumentException($"No modpack '{name}' on screen.");

    /// <summary>A modpack's check box and wrench: the elements placed inside its rect, in its scroll box.</summary>
    private static bool IsInside(UIelement element, UIelement rect) => element is UIfocusable && element.scrollBox != null && element.scrollBox == rect.scrollBox
        && element.pos.x >= rect.pos.x && element.pos.y >= rect.pos.y && element.pos.x < rect.pos.x + rect.size.x && element.pos.y < rect.pos.y + rect.size.y;

    /// <summary>
    /// First throws when no element of that type lies inside the rect.
    /// </summary>
    private static T Inside<T>(OpRect rect) where T : UIelement => ShownElements().OfType<T>().First(x => IsInside(x, rect));

    /// <summary>
    /// A color counts as one of the four ModButton colors only when it is exactly equal. Any other
    /// color is printed as its channels, so (0.5, 0.25, 1) prints as "(0.5, 0.25, 1)".
    /// </summary>
    private static string ColorName(Color color) =>
        color.Equals(ModButton.cRequire) ? "require" : color.Equals(ModButton.cDark) ? "dark" : color.Equals(ModButton.cGrey) ? "grey" : color.Equals(ModButton.cSelected) ? "white" : $"({color.r:0.##}, {color.g:0.##}, {color.b:0.##})";

    private static string Greyed(bool greyed) => greyed ? " (greyed)" : "";

    private static void Show()
    {
        ConfigContainer container = ConfigContainer.instance;
        Console.WriteLine($"Menu: interface {container.activeMod} ({container.interfaces[container.activeMod].mod?.id ?? "stats"}) tab {container.activeTab}, mode {container._Mode}");
        Console.WriteLine("Buttons: " + string.Join(" | ", ConfigContainer.menuTab.items.Where(x => !x.IsHidden).OfType<OpSimpleButton>().Select(x => x._label.text + Greyed(x.greyedOut))));
        List<UIelement> tab = (container.ShownTab?.items ?? new List<UIelement>()).Where(x => !x.IsHidden).ToList();
        // Elements inside modpack rects are collected here, so they print as part of their
        // modpack's line rather than on their own.
        List<UIelement> inRects = tab.Where(x => ModpackName(x) != null).SelectMany(x => tab.Where(y => IsInside(y, x))).ToList();
        foreach (UIelement element in tab.Except(inRects))
        {
            // The arms are tried in order, so OpSimpleImageButton has to come before
            // OpSimpleButton, which it derives from. A modpack line needs a second label and a
            // check box inside the rect. It counts as highlighted when any of its DyeableRects has
            // addSize.x of at least 8. Unmatched elements print nothing.
            string text = element switch
            {
                OpRect rect when ModpackName(rect) != null => $"modpack \"{ModpackName(rect)}\" \"{rect.myContainer.children.OfType<FLabel>().ElementAt(1).text}\" "
                    + (Inside<OpCheckBox>(rect).value == "true" ? "[x]" : "[ ]")
                    + (rect.myContainer.children.OfType<DyeableRect>().Any(x => x.addSize.x >= 8f) ? " (highlighted)" : ""),
                OpLabel label => $"label \"{label.text}\"{Greyed(!label.color.Equals(MenuColorEffect.rgbMediumGrey))}",
                OpSimpleImageButton button => $"image button {button._sprite.element.name}{Greyed(button.greyedOut)}",
                OpSimpleButton button => $"button \"{button._label.text}\"{Greyed(button.greyedOut)}",
                OpTextBox box => $"text box \"{box.value}\"{Greyed(box.greyedOut)}",
                OpCheckBox box => $"check box [{(box.value == "true" ? "x" : " ")}]{Greyed(box.greyedOut)}",
                OpImage image => $"image {image.sprite.element.name}",
                _ => null
            };
            if (text != null) Console.WriteLine("  " + text);
        }
        Console.WriteLine("Mods:");
        // Mods print in the list's sorted order, with selected mods first.
        foreach (ModButton button in ConfigContainer.menuTab.modList.sortedModButtons)
            Console.WriteLine($"  [{(button.selectEnabled ? "x" : " ")}] {button.ModID} edge={ColorName(button.colorEdge)} icon={button._icon.element.name} \"{button.DisplayDescription()}\"");
        if (ModdingMenu.instance.modCalledDialog is DialogBoxNotify dialog)
        {
            // Newlines in the dialog text are escaped, so the whole dialog fits on one line.
            Console.WriteLine($"Dialog: \"{dialog.descriptionLabel.text.Replace("\n", "\\n")}\" buttons: "
                + string.Join(" | ", DialogButtons(ModdingMenu.instance.pages[0]).Select(x => x.menuLabel.text + Greyed(x.buttonBehav.greyedOut))));
        }
    }
}
