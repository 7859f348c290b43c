// Stand-in for the Trusted Device agent framework, the maker's host program that loads the
// plugin: only the members that the plugin calls, enough to start it outside the agent.
using System;
using System.IO;
using System.Xml.Serialization;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.Client.Framework.Agent
{
    public interface IAgent
    {
        PolicyProxy GetPolicyProxy();
    }

    /// <summary>
    /// Agent whose Policy Proxy reads the policies in one folder.
    /// </summary>
    public class StubAgent : IAgent
    {
        private readonly PolicyProxy _policyProxy;

        public StubAgent(string policyFolder)
        {
            _policyProxy = new PolicyProxy(policyFolder);
        }

        public PolicyProxy GetPolicyProxy()
        {
            return _policyProxy;
        }
    }
}

namespace Torritix.Client.Framework.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Id { get; set; }
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginState { get; set; }
        public bool PoliciesEnforced { get; set; }
        public bool PluginEnabled { get; set; }
    }
}

namespace Torritix.TrustedDevice.Common
{
    public interface ILogHelper
    {
        void LogDebug(string message);
        void LogInfo(string message);
        void LogError(string message);
    }

    /// <summary>
    /// Writes each message to standard error as "[log id] LEVEL message".
    /// </summary>
    public class ConsoleLogHelper : ILogHelper
    {
        private readonly string _logId;

        public ConsoleLogHelper(string logId)
        {
            _logId = logId;
        }

        public void LogDebug(string message)
        {
            Write("DEBUG", message);
        }

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine("[{0}] {1} {2}", _logId, level, message);
        }
    }
}

namespace Torritix.TrustedDevice.Common.Enums
{
    public enum ManagerState
    {
        Active,
        PluginError
    }
}

namespace Torritix.TrustedDevice.Common.Interfaces
{
    public abstract class TrustedDevicePluginBase
    {
        private readonly Client.Framework.Agent.IAgent _agent;

        protected TrustedDevicePluginBase(Client.Framework.Agent.IAgent agent, Guid pluginGuid, object pluginHost,
            string logId)
        {
            _agent = agent;
            PluginGuid = pluginGuid;
            LogHelper = new ConsoleLogHelper(logId);
        }

        public Guid PluginGuid { get; }

        public AgentPluginInfo PluginInfo { get; protected set; }

        public ManagerState ManagerState { get; private set; }

        protected ILogHelper LogHelper { get; }

        public abstract void InitializePlugin();

        protected void SetManagerState(ManagerState state)
        {
            ManagerState = state;
        }

        protected PolicyProxy GetPolicyProxy()
        {
            return _agent.GetPolicyProxy();
        }

        protected void InvokeFunction(Action body)
        {
            InvokeFunction(() =>
            {
                body();
                return true;
            });
        }

        protected T InvokeFunction<T>(Func<T> body)
        {
            try
            {
                return body();
            }
            catch (Exception e)
            {
                LogHelper.LogError(e.ToString());
                throw;
            }
        }
    }
}

namespace Torritix.TrustedDevice.PolicyManager.Interfaces
{
    public interface IPolicyObject
    {
    }

    /// <summary>
    /// Policy Proxy that reads each policy from "policy name".xml in the agent's policy folder.
    /// </summary>
    public class PolicyProxy
    {
        private readonly string _policyFolder;

        public PolicyProxy(string policyFolder)
        {
            _policyFolder = policyFolder;
        }

        public bool PolicyAvailable => Directory.Exists(_policyFolder);

        public T GetPolicy<T>(string policyName) where T : class, IPolicyObject
        {
            var path = Path.Combine(_policyFolder, policyName + ".xml");
            if (!File.Exists(path))
            {
                return null;
            }

            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
