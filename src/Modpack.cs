/*
 * A modpack is a named set of mod ids whose hash doubles as its file name. It carries dirty flags
 * for saving and for relabeling, and it converts to the JSON shape that gets written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Modpacks
{
    class Modpack
    {
        private string _Name = "";
        public bool NameChanged;

        public string Name
        {
            get => _Name;

            set
            {
                // Only a real change sets the flags; the constructor's assignment from "" to any
                // non-empty name also sets both, so such packs start out unsaved.
                if (_Name != value)
                {
                    NameChanged = true;
                    UnsavedChanges = true;
                }
                _Name = value;
            }
        }

        public string Hash;
        public HashSet<string> ModIds;
        public string ActualPath;
        public bool UnsavedChanges;

        public string SavePath
        {
            get
            {
                // For example, hash "1A2B3C4D" maps to modpacks/1A2B3C4D.mp.
                return System.IO.Path.Combine(ModpacksManager.ModpacksPath, Hash + ".mp");
            }
        }

        public bool Selected = false;

        public Modpack(string name, string hash, List<string> modIds, string actualPath = null)
        {
            Name = name;
            ModIds = new HashSet<string>();
            foreach (string value in modIds )
            {
                ModIds.Add(value);
            }
            // This mod's own id is always included, and the set ignores it if the list already had
            // it.
            ModIds.Add(Plugin.MOD_ID);
            ActualPath = actualPath;
            Hash = hash;
        }

        public ModpackJsonData GetModpackJsonData()
        {
            ModpackJsonData modpackJsonData = new ModpackJsonData();
            modpackJsonData.Name = Name;
            // Hash and selection are not serialized: the hash comes back from the file name, and
            // selection is kept in the settings file.
            modpackJsonData.ModIds = new List<string>(ModIds);
            return modpackJsonData;
        }
    }

    class ModpackJsonData
    {
        public string Name;
        public List<string> ModIds;
    }
}
