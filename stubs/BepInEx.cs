// Stand-in for the mod loader (BepInEx): the plugin attribute, the plugin base class and its log.
// The example host finds the class marked [BepInPlugin], creates it and calls OnEnable.
using System;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID;
        public string Name;
        public string Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each entry to the console.</summary>
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogError(object data) => Console.WriteLine($"[Error:{SourceName}] {data}");

        public void LogDebug(object data) => Console.WriteLine($"[Debug:{SourceName}] {data}");
    }
}
