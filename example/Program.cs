/*
 * Runs the plugin outside the agent. It builds the plugin over a folder-backed agent, initializes
 * it and reports its name, version and state on standard error. Any state other than Active ends
 * the run with exit code 1. Otherwise it reads the crypto info and firmware list from two XML
 * files, passes them to RequestMeasurement, and writes the returned requests as XML to standard
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;

namespace Example
{
    /// <summary>
    /// Does the agent's part: loads the plugin with a policy folder, then asks it for sealed
    /// measurements as another plugin would.
    /// Usage: Example policy-folder crypto-info.xml firmware-list.xml
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var plugin = new MEDriverPlugin(new StubAgent(args[0]));
            plugin.InitializePlugin();
            Console.Error.WriteLine("{0} {1}: {2}", plugin.PluginInfo.PluginName, plugin.PluginInfo.PluginVersion,
                plugin.ManagerState);
            if (plugin.ManagerState != ManagerState.Active)
            {
                return 1;
            }

            IMEDriverPlugin mePlugin = plugin;
            // Arguments two and three are deserialized here, so a missing file or XML that does
            // not fit the type throws out of Main.
            var requests = mePlugin.RequestMeasurement(Read<MECryptoInfo>(args[1]), Read<List<MEFirmwareInfo>>(args[2]));
            new XmlSerializer(typeof(List<MEValidationRequest>)).Serialize(Console.Out, requests);
            Console.WriteLine();
            return 0;
        }

        private static T Read<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
