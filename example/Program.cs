// Example host: loads the alerting plug-in as the host service does, hands it the agent logs of the
// XML file named on the command line, waits for the worker's pass (every 5 s), then unloads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using OpAlerting;
using OpCommon;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPlugin plugin = new AlerterPlugIn();
            List<string> protocols = new List<string>();
            plugin.Initialize(null, protocols);
            Console.WriteLine("Loaded plug-in {0}, protocols: {1}", plugin.PluginName, String.Join(", ", protocols));

            List<AgentLogsEntry> logs;
            using (FileStream file = File.OpenRead(args[0]))
            {
                logs = (List<AgentLogsEntry>)new XmlSerializer(typeof(List<AgentLogsEntry>)).Deserialize(file);
            }
            plugin.ProcessData("InsertAgentLogs", logs);
            Thread.Sleep(12000);
            plugin.Uninitialize();
        }
    }
}
