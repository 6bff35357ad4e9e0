// Stand-in for the agent (Torritix.Client.Framework.Interfaces.IAgent), which is not here: it only
// tells where plug-in caches live.
namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        string PluginCacheFolder { get; }
    }

    public class StandInAgent : IAgent
    {
        public StandInAgent(string pluginCacheFolder)
        {
            PluginCacheFolder = pluginCacheFolder;
        }

        public string PluginCacheFolder { get; }
    }
}
