namespace Torritix.Genoa.Agent.Plugin.SystemInfo.Utilities
{
    /// <summary>
    /// Saves and loads the plug-in's cached data.
    /// </summary>
    public interface ISystemInfoDataUtility
    {
        SystemInfoPluginData Load();
        void Save(SystemInfoPluginData data);
    }
}
