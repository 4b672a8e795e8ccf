/*
 * Plain holder for two simple-button fields, with no behavior of its own.
 */
using Menu.Remix.MixedUI;

namespace Modpacks
{
    class ButtonManagerData
    {
        public OpSimpleButton OpenModpacksUIButton;
        public OpSimpleButton CloseModpacksUIButton;
    }
}
