/*
 * Option interface for the mod. The constructor binds nine string configurables, keyed
 * ModPresets_ModPreset0 to ModPresets_ModPreset8, each defaulting to Plugin.MOD_ID. Initialize
 * builds one unnamed tab that shows a logo image.
 */
using Menu.Remix;
using Menu.Remix.MixedUI;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Modpacks
{
    internal class OptionsMenu : OptionInterface
    {
        public readonly Configurable<string>[] ModPresets;
        public OptionsMenu()
        {
            ModPresets = new Configurable<string>[9];
            for (int i = 0; i < ModPresets.Length; i++)
                ModPresets[i] = config.Bind(string.Format("ModPresets_ModPreset{0}", i), Plugin.MOD_ID);
        }

        public override void Initialize()
        {
            base.Initialize();

            Tabs = new OpTab[] { new OpTab(this, "") };

            OpImage LogoImage = new OpImage(new(252f, 252f), "Modpacks_v");
            Tabs[0].AddItems(LogoImage);
        }
    }
}
