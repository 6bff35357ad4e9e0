// Stand-in for the common plug-in library's plug-in data cache, which is not here: saves and loads
// T with XmlSerializer in a file named after PluginCacheIdentifier in the agent's cache folder.
using System.IO;
using System.Xml.Serialization;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPolicyReceiverPluginData
    {
        long PolicyIteration { get; set; }
    }

    public abstract class BasePluginDataUtility<T> where T : IPolicyReceiverPluginData, new()
    {
        private readonly IAgent _agent;
        private readonly ILog _log;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            _agent = agent;
            _log = log;
        }

        protected abstract string PluginCacheIdentifier { get; }

        private string CacheFile => Path.Combine(_agent.PluginCacheFolder, PluginCacheIdentifier + ".xml");

        /// <summary>
        /// The saved data, or a new T when nothing is saved.
        /// </summary>
        public T Load()
        {
            if (!File.Exists(CacheFile))
            {
                return new T();
            }
            using var stream = File.OpenRead(CacheFile);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public void Save(T data)
        {
            using var stream = File.Create(CacheFile);
            new XmlSerializer(typeof(T)).Serialize(stream, data);
            _log?.Trace($"{nameof(Save)}: Saved '{PluginCacheIdentifier}'.");
        }
    }
}
