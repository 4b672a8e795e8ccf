/*
 * Plain settings data: active modpack hash strings and a nullable import flag.
 */
using System.Collections.Generic;

namespace Modpacks;

class SettingsJsonData
{
    public List<string> ActiveModpacksHashes;
    public bool? HasImportedModPresets;

    public SettingsJsonData() { }
}
