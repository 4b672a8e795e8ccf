/*
 * Creates throwaway configurables on the game's dummy mod config, each bound under a new numbered
 * key so bindings within a run never collide.
 */
using Menu.Remix;
using static Menu.Remix.MenuModList;

namespace Modpacks
{
    static class ConfigDummies
    {
        private static int DummyCount = 0;

        public static Configurable<T> GetDummy<T>()
        {
            var dummy = ModButton.RainWorldDummy.config.Bind<T>($"_ModpacksDummy_{DummyCount}", default(T), null);
            DummyCount++;
            return dummy;
        }
    }
}
