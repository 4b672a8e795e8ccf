/*
 * A static store keeps the in-memory modpack list and persists it as .mp JSON files under a
 * modpacks folder in streaming assets, along with a settings file. Initialize must run first: it
 * creates the folder, hooks the Steam collection callback and loads everything, and until then the
 * periodic save in RainWorld_Update does nothing. Every creation path (from presets, from selected
 * mods, from a Steam collection) goes through NewEmptyModpack, which registers the pack and writes
 * its file at once. Edit mode is tracked by CurrentEditedModpack with start and end events, and
 * SelectModsFromModpacks applies the union of chosen packs to the game's mod list.
 */
using Menu;
using Menu.Remix;
using static Menu.Remix.MenuModList;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ModManager;

namespace Modpacks
{
    static class ModpacksManager
    {
        /// <summary>
        /// Raised with a null sender after loading, creating, deleting and importing presets.
        /// </summary>
        public static event EventHandler OnModpacksListChanged;
        public static bool Initialized { get; private set; }

        public static readonly string ModpacksPath;
        public static readonly string SettingsPath;

        public static readonly List<Modpack> Modpacks;

        public static Modpack CurrentEditedModpack { get; private set; }

        /// <summary>
        /// Accumulates unscaled seconds so the save check runs about every 3 seconds of real time.
        /// </summary>
        private static float CheckForModpackChangesTimer;
        private const float CHECK_FOR_MODPACK_CHANGES_INTERVAL = 3.0f;

        public static event EventHandler OnStartEditModpack;

        public static event EventHandler OnEndEditModpack;

        /// <summary>
        /// Stops presets from being imported more than once, and is persisted in the settings file.
        /// </summary>
        private static bool HasImportedModPresets;

        static ModpacksManager()
        {
            ModpacksPath = System.IO.Path.Combine(Application.streamingAssetsPath, "modpacks");
            SettingsPath = System.IO.Path.Combine(ModpacksPath, "settings.json");

            Modpacks = new List<Modpack>();
        }

        public static void Initialize()
        {
            System.IO.Directory.CreateDirectory(ModpacksPath);

            // When collection data arrives, the open dialog is closed and a pack built from the
            // collection's title and workshop ids is opened for editing.
            SteamAPIIntegration.OnWorkshopCollectionDataReceived += (_, _) =>
            {
                ConfigConnector.CloseDialogBox();
                var modpack = NewModpackFromCollection(SteamAPIIntegration.Data.Value.Title, SteamAPIIntegration.Data.Value.ModWorkshopIds);
                StartEditModpack(modpack);
            };

            LoadAllModpacks();
            Initialized = true;
        }

        public static void LoadAllModpacks()
        {
            string[] files = System.IO.Directory.GetFiles(ModpacksPath, "*.mp");

            // The list is rebuilt from disk, so every Modpack object, and its selection, is new
            // after this call.
            Modpacks.Clear();
            foreach (string path in files)
            {
                // LoadModpack returns null only for a missing file, so an unreadable file still
                // yields a pack with an empty name.
                if (LoadModpack(path) is Modpack modpack)
                    Modpacks.Add(modpack);
            }

            // Settings
            if (System.IO.File.Exists(SettingsPath))
            { 
                SettingsJsonData settingsJsonData;
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(SettingsPath))
                using (JsonTextReader reader = new JsonTextReader(streamReader))
                {
                    JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings()
                    {
                        Formatting = Formatting.Indented
                    });
                    try
                    {
                        settingsJsonData = serializer.Deserialize<SettingsJsonData>(reader);
                    }
                    catch (JsonException)
                    {
                        settingsJsonData = null;
                    }

                    if (settingsJsonData != null)
                    {
                        if (settingsJsonData.ActiveModpacksHashes != null)
                        {
                            // Selection is restored by hash membership, and packs not listed
                            // become unselected.
                            Modpacks.ForEach(x => x.Selected = settingsJsonData.ActiveModpacksHashes.Contains(x.Hash));
                        }
                        // A missing field counts as not yet imported.
                        HasImportedModPresets = settingsJsonData.HasImportedModPresets ?? false;
                    }
                }
            }

            OnModpacksListChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void ImportModPresets()
        {
            // This is a no-op without an options menu or once presets have already been imported.
            if (Plugin.OptionsMenu == null) 
                return;
            if (HasImportedModPresets) 
                return;
            
            for (int i = 0; i < Plugin.OptionsMenu.ModPresets.Length; ++i)
            {
                string presetString = Plugin.OptionsMenu.ModPresets[i].Value;
                // A preset that splits into exactly one entry is skipped, while an empty preset
                // (zero entries) still becomes a pack holding only this mod's id.
                string[] presetMods = presetString.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (presetMods.Length == 1)
                {
                    continue;
                }
    
                // The pack is saved empty at once; renaming it, for example to "Preset 3" for i =
                // 2, marks it unsaved, so the added ids reach disk on the next periodic save.
                Modpack modpack = NewEmptyModpack();
                modpack.Name = $"Preset {i + 1}";
                foreach (string modId in presetMods)
                {
                    modpack.ModIds.Add(modId);
                }
            }
            OnModpacksListChanged?.Invoke(null, EventArgs.Empty);
            // The flag is set only after a full pass, since the early returns leave it unchanged.
            HasImportedModPresets = true;
        }

        public static Modpack LoadModpack(string path)
        {
            if (!System.IO.File.Exists(path))
                return null;

            using (System.IO.StreamReader streamReader = new System.IO.StreamReader(path))
            using (JsonTextReader reader = new JsonTextReader(streamReader))
            {
                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings()
                {
                    Formatting = Formatting.Indented
                });
                ModpackJsonData modpackJsonData;
                try
                {
                    modpackJsonData = serializer.Deserialize<ModpackJsonData>(reader);
                }
                catch (JsonException)
                {
                    modpackJsonData = null;
                }
                // Missing or unparsable content gives an empty name and list; the hash is the file
                // name, so "ABC.mp" gives "ABC".
                string name = modpackJsonData?.Name ?? "";
                List<string> modIds = modpackJsonData?.ModIds ?? new List<string>();
                // ActualPath records the file the pack came from, and DeleteModpack removes that
                // file.
                return new Modpack(name, System.IO.Path.GetFileNameWithoutExtension(path), modIds, path);
            }
        }

        private static void SaveModpack(Modpack modpack)
        {
            // Overwrites any existing file; ActualPath and the dirty flag are updated only after
            // serialization returns.
            string path = modpack.SavePath;
            using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(path))
                {
                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings()
                {
                    Formatting = Formatting.Indented
                });
                serializer.Serialize(streamWriter, modpack.GetModpackJsonData());
                modpack.ActualPath = path;
                modpack.UnsavedChanges = false;
            }
        }

        public static void DeleteModpack(Modpack modpack)
        {
            // The file is deleted only if it exists, but the pack leaves edit mode and the list
            // either way.
            if (System.IO.File.Exists(modpack.ActualPath))
            {
                System.IO.File.Delete(modpack.ActualPath);
            }
            if (CurrentEditedModpack == modpack)
            {
                EndEditModpack();
            }
            Modpacks.Remove(modpack);
            OnModpacksListChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void SelectModsFromModpacks(IEnumerable<Modpack> activeModpacks)
        {
            // Every mod is deselected first so the result is exactly the union of the given packs.
            for (int i = 0; i < ConfigContainer.menuTab.modList.modButtons.Length; i++)
            {
                ConfigContainer.menuTab.modList.modButtons[i].selectEnabled = false;
            }
            ConfigContainer.menuTab.modList.RefreshAllButtons();

            bool anyNotFound = false;
            int selected = 0;
            // Distinct counts shared ids once, so packs {A,B} and {B,C} try 3 mods.
            foreach (string modId in activeModpacks.SelectMany(x => x.ModIds).Distinct())
            {
                if (TrySelectMod(modId))
                    selected++;
                else
                    anyNotFound = true;
            }
            // This mod is reselected even when no pack lists it, and this call is not counted.
            TrySelectMod(Plugin.MOD_ID);
            ConfigContainer.menuTab.modList.RefreshAllButtons();

            ModdingMenu.instance.ShowAlert($"Selected {selected} mods from {activeModpacks.Count()} modpacks!");

            if (anyNotFound)
                ConfigConnector.CreateDialogBoxNotify("One or more mods were not found.");
        }

        private static bool TrySelectMod(string modId)
        {
            // When several buttons share an id, the first match is the one selected.
            bool found = ConfigContainer.menuTab.modList.modButtons.Any(x => x.ModID == modId);
            if (!found)
                return false;

            ModButton modButton = ConfigContainer.menuTab.modList.modButtons.First(x => x.ModID == modId);

            modButton.selectEnabled = true;
            return true;
        }

        public static Modpack NewModpackFromCollection(string title, ulong[] modWorkshopIds)
        {
            Modpack newModpack = NewEmptyModpack();

            int found = 0;
            foreach (var id in modWorkshopIds)
            {
                // Workshop ids are matched against installed mods, and any id without one counts
                // as missing; with 5 ids and 3 found, the notice reads "2 mod(s) were not found."
                var mod = ModManager.InstalledMods.Find(x => x.workshopId == id);
                if (mod != null)
                {
                    newModpack.ModIds.Add(mod.id);
                    found++;
                }
            }
            newModpack.ModIds.Add(Plugin.MOD_ID);

            if (found != modWorkshopIds.Length)
            {
                ConfigConnector.CreateDialogBoxNotify($"{modWorkshopIds.Length - found} mod(s) were not found.\nEnsure" +
                    $" that you've subscribed to all the mods within the collection.");
            }

            // The collection title becomes the name, suffixed if taken; that rename also marks the
            // pack unsaved, so its ids get written.
            newModpack.Name = GetNewName(title);
            newModpack.ModIds.Remove("RainWorld_BaseGame");
            ConfigContainer.menuTab.modList.RefreshAllButtons();
            ModdingMenu.instance.ShowAlert("Created new modpack " + title + " from collection!");
            return newModpack;
        }

        public static Modpack NewModpackFromSelected()
        {
            Modpack newModpack = NewEmptyModpack();

            // This list only feeds the alert count, and it includes the base game if selected, so
            // the count can be one above the pack's size.
            List<string> modIds = new List<string>();
            for (int i = 0; i < ConfigContainer.menuTab.modList.modButtons.Length; i++)
            {
                ModButton modButton = ConfigContainer.menuTab.modList.modButtons[i];
                if (modButton.selectEnabled)
                {
                    newModpack.ModIds.Add(modButton.ModID);
                    modIds.Add(modButton.ModID);
                }
            }
            newModpack.ModIds.Remove("RainWorld_BaseGame");
            // Set explicitly because the name is not changed here, and adding ids does not mark
            // the pack dirty.
            newModpack.UnsavedChanges = true;
            ConfigContainer.menuTab.modList.RefreshAllButtons();
            ModdingMenu.instance.ShowAlert($"Created new modpack from {modIds.Count} mods!");
            return newModpack;
        }

        public static Modpack NewEmptyModpack()
        {
            // The pack is registered and announced first, then saved at once, so each new pack has
            // a file immediately.
            var modpack = new Modpack(GetNewName(), GetNewHash(), new List<string>());
            Modpacks.Add(modpack);
            OnModpacksListChanged?.Invoke(null, EventArgs.Empty);
            SaveModpack(modpack);
            return modpack;
        }

        private static string GetNewName(string baseName = "New Modpack")
        {
            // Tries the base name, then "New Modpack (1)", "New Modpack (2)" and so on until no
            // pack uses it.
            int newNr = 1;
            string modpackName = baseName;
            while (Modpacks.Any(x => x.Name == modpackName))
            {
                modpackName = $"{baseName} ({newNr})";
                newNr++;
            }

            return modpackName;
        }

        private static string GetNewHash()
        {
            string hash = "";
            do
            {
                // The current time's hash, as eight uppercase hex digits, is retried until no
                // loaded pack has it.
                hash = DateTime.Now.GetHashCode().ToString("X8");
            }
            while (Modpacks.Any(x => x.Hash == hash));

            return hash;
        }

        public static void StartEditModpack(Modpack modpack)
        {
            // The mod list is refreshed after the field is set so it reflects the new edit state
            // before listeners run.
            CurrentEditedModpack = modpack;
            ConfigContainer.menuTab.modList.RefreshAllButtons();
            OnStartEditModpack?.Invoke(null, EventArgs.Empty);
        }

        public static void EndEditModpack()
        {
            CurrentEditedModpack = null;
            // Both branches refresh; in ModSelect mode the mode is also reassigned to its current
            // value.
            if (ConfigContainer.instance._Mode == ConfigContainer.Mode.ModSelect)
            {
                ConfigContainer.menuTab.modList.RefreshAllButtons();
                ConfigContainer.instance._Mode = ConfigContainer.Mode.ModSelect;
            }
            else
            {
                ConfigContainer.menuTab.modList.RefreshAllButtons();
            }

            foreach (var button in ConfigContainer.menuTab.modList.modButtons)
            {
                var iconContext = button._curIcon;
                // An out-of-range value is stored first so the current icon no longer equals the
                // one passed back to _UpdateIcon.
                button._curIcon = (ModButton.IconContext)int.MaxValue;
                button._UpdateIcon(iconContext);
            }

            OnEndEditModpack?.Invoke(null, EventArgs.Empty);
        }

        public static void RainWorld_Update(On.RainWorld.orig_Update orig, RainWorld self)
        {
            // The original update always runs, even before Initialize.
            orig.Invoke(self);
            if (!Initialized)
                return;

            CheckForModpackChangesTimer += Time.unscaledDeltaTime;
            if (CheckForModpackChangesTimer >= CHECK_FOR_MODPACK_CHANGES_INTERVAL)
            {
                SaveModpackChanges();
                CheckForModpackChangesTimer = 0f;
            }
        }

        /// <summary>
        /// Writes each pack flagged unsaved, then always rewrites settings with the selected hashes
        /// and the preset-import flag.
        /// </summary>
        public static void SaveModpackChanges()
        {
            // Save Modpacks
            foreach (var modpack in Modpacks)
            {
                if (modpack.UnsavedChanges)
                {
                    SaveModpack(modpack);
                }
            }

            // Save Settings
            var settingsJsonData = new SettingsJsonData();
            settingsJsonData.HasImportedModPresets = HasImportedModPresets;
            settingsJsonData.ActiveModpacksHashes = Modpacks.Where(x => x.Selected).Select(x => x.Hash).ToList();
            using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(SettingsPath))
            {
                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings()
                {
                    Formatting = Formatting.Indented
                });
                serializer.Serialize(streamWriter, settingsJsonData);
            }
        }
    }
}
