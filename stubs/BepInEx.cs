// Stands in for BepInEx: the plugin base class, its attributes and the log.
using System.Reflection;

namespace BepInEx
{
    /// <summary>
    /// Version is dropped here, where BepInEx keeps it.
    /// </summary>
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public readonly string GUID = GUID;
        public readonly string Name = Name;
    }

    /// <summary>
    /// ProcessName is ignored, so no process filter applies, unlike BepInEx.
    /// </summary>
    public sealed class BepInProcess(string ProcessName) : Attribute;

    public sealed class PluginInfo(BepInPlugin Metadata, string Location)
    {
        public readonly BepInPlugin Metadata = Metadata;
        public readonly string Location = Location;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public readonly PluginInfo Info;
        protected readonly Logging.ManualLogSource Logger;

        protected BaseUnityPlugin()
        {
            Info = new PluginInfo(GetType().GetCustomAttribute<BepInPlugin>(), GetType().Assembly.Location);
            Logger = new Logging.ManualLogSource(Info.Metadata.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string SourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        // As BepInEx's console shows it: level, source, message.
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
