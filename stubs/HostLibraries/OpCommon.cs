// Stand-in for the host service's OpCommon library: the plug-in contract and the agent log entry
// that the host hands to its plug-ins.
using System.Collections.Generic;

namespace OpCommon
{
    /// <summary>What the host hands to a plug-in at start; the plug-in calls none of its members.</summary>
    public interface IServiceProvider
    {
    }

    public interface IPlugin
    {
        string PluginName { get; }
        bool Initialize(IServiceProvider serviceProvider, List<string> usedProtocols);
        object ProcessData(string protocolName, object protocol);
        void Uninitialize();
    }

    public abstract class PluginBase
    {
        public abstract string PluginName { get; }

        public virtual bool Initialize(IServiceProvider serviceProvider, List<string> usedProtocols)
        {
            return true;
        }

        public abstract object ProcessData(string protocolName, object protocol);

        public abstract void Uninitialize();
    }

    /// <summary>One log that an endpoint agent sent; MessageTimeStamp is an OLE Automation date.</summary>
    public struct AgentLogsEntry
    {
        public double MessageTimeStamp;
        public int LogDestination;
        public int MessageType;
        public int RequestedAccess;
        public int ProcessId;
        public string ComputerName;
        public string PolicyGuid;
        public string UserName;
        public string DevicePath;
        public string ApplicationName;
        public string DeviceClassName;
        public string DeviceDescription;
        public string CategoryName;
        public string ConnectionPortName;
        public string ProductVendorName;
        public string ProductProductId;
        public string ProductName;
    }
}
