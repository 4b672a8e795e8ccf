/*
 * Adds a modpacks screen to the Remix mod menu by hooking the game once its mods initialize. The
 * hooks add an extra tab to the internal stats options interface and put open and close buttons on
 * the config button manager. While ModpacksUI.IsOpen is set, stock tab switching is blocked. While
 * ModpacksManager.CurrentEditedModpack is non-null, clicking a mod button toggles its membership
 * in that modpack, together with its requirements or dependents, and the list is re-sorted with
 * members first. Icons, edge colours and hover text then show add or remove, and pending modpack
 * changes are saved when the application quits.
 */
using BepInEx;
using Menu.Remix;
using Menu.Remix.MixedUI;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using System;
using System.Linq;
using UnityEngine;
using static Menu.Remix.MenuModList;
using static Menu.Remix.MenuModList.ModButton;

namespace Modpacks;

[BepInPlugin(MOD_ID, MOD_NAME, MOD_VERSION)]
class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the plugin GUID and as the key under which OptionsMenu is registered with
    /// MachineConnector.
    /// </summary>
    public const string MOD_ID = "Solvifen.ModPresets";
    public const string MOD_NAME = "Modpacks";
    public const string MOD_VERSION = "2.1.2";
    /// <summary>
    /// Created in the constructor, so it already exists when RainWorld_OnModsInit registers it.
    /// </summary>
    public static OptionsMenu OptionsMenu;

    /// <summary>
    /// Hides the inherited instance Logger with a static copy so other types can log through
    /// Plugin.Logger; it stays null until the constructor runs, which is why callers use
    /// null-conditional calls.
    /// </summary>
    public static new BepInEx.Logging.ManualLogSource Logger;
    /// <summary>
    /// Set before any hook is added, so setup never runs twice, and a failure partway through is
    /// logged but not retried.
    /// </summary>
    bool HasInit;

    public Plugin()
    {
        Logger = base.Logger;
        OptionsMenu = new();
    }

    private void OnEnable()
    {
        // Every other hook is added later, from inside this one, after the game's own mod init has
        // run.
        On.RainWorld.OnModsInit += RainWorld_OnModsInit;
    }

    private void OnApplicationQuit()
    {
        // Writes any unsaved modpack edits when the game closes.
        ModpacksManager.SaveModpackChanges();
    }

    void RainWorld_OnModsInit(On.RainWorld.orig_OnModsInit orig, RainWorld self)
    {
        orig.Invoke(self);
        try
        {
            if (HasInit) return;
            HasInit = true;

            // Initialize modpacks tab
            Futile.atlasManager.LoadAtlas("assets/Modpacks_Icons");
            MachineConnector.SetRegisteredOI(MOD_ID, OptionsMenu);
            IL.Menu.Remix.InternalOI_Stats.Initialize += IL_InternalOI_Stats_Initialize;
            IL.Menu.Remix.InternalOI_Stats.LoadIllustrations += IL_InternalOI_Stats_LoadIllustrations;
            On.Menu.Remix.ConfigContainer._ChangeActiveMod += ConfigContainer__ChangeActiveMod;
            On.Menu.Remix.ConfigContainer._ChangeActiveTab += ConfigContainer__ChangeActiveTab;
            On.Menu.Remix.ConfigMenuTab.ctor += ConfigMenuTab_ctor;
            On.Menu.Remix.ConfigMenuTab.ButtonManager.ctor += ButtonManager_ctor;
            On.Menu.Remix.ConfigMenuTab.ButtonManager.Update += ButtonManager_Update;
            On.Menu.Remix.ConfigMenuTab.ButtonManager.SignalSave += ButtonManager_SignalSave;
            On.Menu.Remix.ConfigMenuTab.ButtonManager.SignalRevert += ButtonManager_SignalRevert;
            On.Menu.Remix.ConfigMenuTab.ButtonManager.SignalBack += ButtonManager_SignalBack;
            On.Menu.Remix.MenuModList.RefreshAllButtons += MenuModList_RefreshAllButtons;
            On.Menu.Remix.MenuModList.ModButton.UpdateColor += ModButton_UpdateColor;
            On.Menu.Remix.MenuModList.ModButton.Signal += ModButton_Signal;
            On.Menu.Remix.MenuModList.ModButton.DisplayDescription += ModButton_DisplayDescription;
            On.RainWorld.Update += ModpacksManager.RainWorld_Update;

            // Runs only after every hook is in place.
            ModpacksManager.Initialize();
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex);
        }
    }

    void IL_InternalOI_Stats_Initialize(ILContext il)
    {
        ILCursor c = new(il);
        // The first constant 2 becomes 3, because the delegate below writes Tabs[2] and needs room
        // for a third tab.
        c.GotoNext(MoveType.After, x => x.MatchLdcI4(2));
        c.Emit(OpCodes.Pop);
        c.Emit(OpCodes.Ldc_I4, 3);
        // After the store into Tabs, this is pushed so the delegate can fill slot 2 with a tab
        // built by ModpacksUI.
        c.GotoNext(MoveType.After, x => x.MatchStfld<OptionInterface>(nameof(OptionInterface.Tabs)));
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate((InternalOI_Stats self) =>
        {
            OpTab opTab = new(self);
            ModpacksUI.Initialize(opTab);
            self.Tabs[2] = opTab;
        });
    }

    void IL_InternalOI_Stats_LoadIllustrations(ILContext il)
    {
        ILCursor c = new(il);
        // The same swap turns the first 2 into 4, so the illustration name array has slots 2 and
        // 3.
        c.GotoNext(MoveType.After, x => x.MatchLdcI4(2));
        c.Emit(OpCodes.Pop);
        c.Emit(OpCodes.Ldc_I4, 4);
        c.GotoNext(MoveType.Before, x => x.MatchStloc(0));
        // The delegate consumes the array it receives, so the array is duplicated first, leaving
        // one copy on the stack for the store into local 0.
        c.Emit(OpCodes.Dup);
        c.EmitDelegate((string[] array) =>
        {
            array[2] = "ModpacksTitle";
            array[3] = "ModpacksShadow";
        });
    }

    void ConfigContainer__ChangeActiveMod(On.Menu.Remix.ConfigContainer.orig__ChangeActiveMod orig, int newIndex)
    {
        if (newIndex != 0) // made compatible with Mod Manager (Hidden OI)
        {
            ModpacksUI.IsOpen = false;
        }

        orig(newIndex);
    }

    void ConfigContainer__ChangeActiveTab(On.Menu.Remix.ConfigContainer.orig__ChangeActiveTab orig, int newIndex)
    {
        // While the modpacks UI is open, tab changes are dropped, so the stock tabs cannot replace
        // it.
        if (!ModpacksUI.IsOpen)
        {
            orig(newIndex);
        }
    }

    void ConfigMenuTab_ctor(On.Menu.Remix.ConfigMenuTab.orig_ctor orig, ConfigMenuTab self)
    {
        orig(self);
        // A freshly built config tab always starts with the modpacks UI closed.
        ModpacksUI.IsOpen = false;
    }

    void ButtonManager_ctor(On.Menu.Remix.ConfigMenuTab.ButtonManager.orig_ctor orig, ConfigMenuTab.ButtonManager self, ConfigMenuTab tab)
    {
        // The open and close buttons share one position and size, and ButtonManager_Update shows
        // at most one of them at a time.
        OpSimpleButton openModpacksUIButton = new(new Vector2(1030, 50), new Vector2(110, 30), "MODPACKS")
        {
            description = "Open modpacks UI"
        };

        OpSimpleButton closeModpacksUIButton = new(new Vector2(1030, 50), new Vector2(110, 30), "BACK")
        {
            description = "Close modpacks UI"
        };

        openModpacksUIButton.OnClick += (_) => ModpacksUI.Open();
        closeModpacksUIButton.OnClick += (_) => ModpacksUI.Close();
        closeModpacksUIButton.Hide();

        // The buttons are kept in per-manager data so that ButtonManager_Update can reach them for
        // this manager.
        ButtonManagerData data = self.GetCWTData<ButtonManagerData>();
        data.OpenModpacksUIButton = openModpacksUIButton;
        data.CloseModpacksUIButton = closeModpacksUIButton;

        orig(self, tab);
        // Set after orig, which builds the manager's own buttons.
        self.modPercentageButton.size = new Vector2(235, 30);
        tab.AddItems(
            openModpacksUIButton,
            closeModpacksUIButton
        );
    }

    void ButtonManager_Update(On.Menu.Remix.ConfigMenuTab.ButtonManager.orig_Update orig, ConfigMenuTab.ButtonManager self)
    {
        orig(self);
        var data = self.GetCWTData<ButtonManagerData>();

        // This runs after orig, so these visibility choices override orig's; the percentage button
        // is kept visible while the UI is open.
        if (ModpacksUI.IsOpen)
        {
            data.OpenModpacksUIButton?.Hide();
            data.CloseModpacksUIButton?.Show();

            self.modPercentageButton.Show();
        }
        else
        {
            data.OpenModpacksUIButton?.Show();
            data.CloseModpacksUIButton?.Hide();
        }

        // Checked last, so keybind mode hides both buttons whatever IsOpen says.
        if (ConfigMenuTab.ConfigMode == ConfigContainer.Mode.Keybind)
        {
            data.OpenModpacksUIButton?.Hide();
            data.CloseModpacksUIButton?.Hide();
        }
    }

    void ButtonManager_SignalSave(On.Menu.Remix.ConfigMenuTab.ButtonManager.orig_SignalSave orig, ConfigMenuTab.ButtonManager self, UIfocusable trigger)
    {
        orig(self, trigger);
        // Once orig has handled the save, the active tab is set to index 1; SignalRevert does the
        // same.
        ConfigContainer._ChangeActiveTab(1);
    }

    void ButtonManager_SignalRevert(On.Menu.Remix.ConfigMenuTab.ButtonManager.orig_SignalRevert orig, ConfigMenuTab.ButtonManager self, UIfocusable trigger)
    {
        orig(self, trigger);
        ConfigContainer._ChangeActiveTab(1);
    }

    void ButtonManager_SignalBack(On.Menu.Remix.ConfigMenuTab.ButtonManager.orig_SignalBack orig, ConfigMenuTab.ButtonManager self, UIfocusable trigger)
    {
        // The edit session is ended before orig handles Back.
        ModpacksManager.EndEditModpack();
        orig(self, trigger);
    }

    void ModButton_UpdateColor(On.Menu.Remix.MenuModList.ModButton.orig_UpdateColor orig, ModButton self)
    {
        orig(self);

        // Members of the hovered modpack get the required-mod edge colour and all other mods get
        // the dark one.
        if (ModpacksUI.HovoredModpack != null)
        {
            if (ModpacksUI.HovoredModpack.ModIds.Contains(self.ModID))
            {
                self.colorEdge = cRequire;
            }
            else
            {
                self.colorEdge = cDark;
            }
        }

        // In edit mode, members show a minus icon with a grey edge and non-members show a plus
        // icon with a dark edge.
        if (ModpacksManager.CurrentEditedModpack != null)
        {
            if (ModpacksManager.CurrentEditedModpack.ModIds.Contains(self.ModID))
            {
                self._icon.element = Futile.atlasManager.GetElementWithName("Modpacks_Minus");
                self.colorEdge = cGrey;
            }
            else
            {
                self._icon.element = Futile.atlasManager.GetElementWithName("Modpacks_Plus");
                self.colorEdge = cDark;
            }

            self._icon.rotation = 0;

            // Outside the configurable and hidden contexts, _curIcon is set to a value no named
            // context uses and selectEnabled is set to membership. _UpdateIcon and a second orig
            // pass then run with these values, and only selectEnabled is restored afterwards.
            if (self._curIcon != IconContext.configurable && self._curIcon != IconContext.hidden)
            {
                var oldContext = self._curIcon;
                var oldSelectEnabled = self.selectEnabled;

                self._curIcon = (IconContext)int.MaxValue;
                self.selectEnabled = ModpacksManager.CurrentEditedModpack.ModIds.Contains(self.ModID);

                self._UpdateIcon(oldContext);
                orig(self);

                self.selectEnabled = oldSelectEnabled;
            }
        }
    }

    // Reordering mods in the Mod Manager based on the catagories in ModpacksUI
    void MenuModList_RefreshAllButtons(On.Menu.Remix.MenuModList.orig_RefreshAllButtons orig, MenuModList self)
    {
        if (ModpacksManager.CurrentEditedModpack != null)
        {
            // Edit mode replaces the stock ordering. For example, modButtons A, B, C with only B
            // in the pack give B, A, C, with B above the separator and A below it.
            self.sortedModButtons.Clear();

            self.sortedModButtons.AddRange(self.modButtons.Where(x => ModpacksManager.CurrentEditedModpack.ModIds.Contains(x.ModID)));
            if (self.sortedModButtons.Count > 0)
                ModButton._ButtonAboveSeparator = self.sortedModButtons.Last();
            else
                ModButton._ButtonAboveSeparator = null;

            // Non-members follow the members, leaving out the RainWorldDummy entry.
            var workshopButtons = self.modButtons.Where(x => !ModpacksManager.CurrentEditedModpack.ModIds.Contains(x.ModID) && x.itf != ModButton.RainWorldDummy);
            self.sortedModButtons.AddRange(workshopButtons);
            // workshopButtons is a lazy query, so Count and First each run the filter over
            // modButtons again.
            if (workshopButtons.Count() > 0)
                ModButton._ButtonBelowSeparator = workshopButtons.First();
            else
                ModButton._ButtonBelowSeparator = null;

            self.RefreshVisibleButtons();
        }
        else
        {
            orig(self);
        }
    }

    void ModButton_Signal(On.Menu.Remix.MenuModList.ModButton.orig_Signal orig, ModButton self, UIfocusable trigger)
    {
        // In edit mode, a click edits the modpack instead of running the button's normal action.
        if (ModpacksManager.CurrentEditedModpack != null)
        {
            if (ModpacksManager.CurrentEditedModpack.ModIds.Contains(self.ModID))
            {
                RemoveMod(self);
                // Removal cascades to every dependent still in the pack. The id is removed before
                // recursing, and the walk only recurses into members, so it ends even when
                // dependencies form a cycle.
                void RemoveMod(ModButton modButton)
                {
                    ModpacksManager.CurrentEditedModpack.ModIds.Remove(modButton.ModID);
                    modButton._UpdateThumbnail();

                    foreach (var index in modButton.dependentIndexes)
                    {
                        if (ModpacksManager.CurrentEditedModpack.ModIds.Contains(self._list.modButtons[index].ModID))
                        {
                            RemoveMod(self._list.modButtons[index]);
                        }
                    }
                }
            }
            else
            {
                AddMod(self);
                void AddMod(ModButton modButton)
                {
                    // Invalid mods and mods with missing DLC are never added, and their
                    // requirements are not followed.
                    if (modButton.invalid || modButton.itf.mod.DLCMissing)
                        return;

                    if (!ModpacksManager.CurrentEditedModpack.ModIds.Contains(modButton.ModID))
                    {
                        ModpacksManager.CurrentEditedModpack.ModIds.Add(modButton.ModID);
                    }
                    modButton._UpdateThumbnail();

                    // Requirements are added recursively. Negative indexes are ignored, and mods
                    // already in the pack are skipped, which stops cycles.
                    foreach (var index in modButton.requirementIndexes)
                    {
                        if (index >= 0 &&

                            // to stop crashing if some mod requires itself
                            modButton.index != self._list.modButtons[index].index &&

                            !ModpacksManager.CurrentEditedModpack.ModIds.Contains(self._list.modButtons[index].ModID))
                        {
                            AddMod(self._list.modButtons[index]);
                        }
                    }
                }
            }

            // Every edit-mode click marks the modpack as changed, even when nothing was added.
            ModpacksManager.CurrentEditedModpack.UnsavedChanges = true;
            self._list.RefreshAllButtons(); // make sure dependencies get sorted immediately
        }
        else
        {
            orig(self, trigger);
        }
    }

    string ModButton_DisplayDescription(On.Menu.Remix.MenuModList.ModButton.orig_DisplayDescription orig, ModButton self)
    {
        // In edit mode, the hover text names what a click would do instead of the mod's own
        // description.
        if (ModpacksManager.CurrentEditedModpack != null)
        {
            if (ModpacksManager.CurrentEditedModpack.ModIds.Contains(self.ModID))
            {
                return "Remove mod from modpack";
            }
            else
            {
                return "Add mod to modpack";
            }
        }
        else
        {
            return orig(self);
        }
    }
}
