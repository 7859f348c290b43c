/*
 * Hosts the ME measurement logic as an agent plugin. Construction sets the plugin's reported info.
 * InitializePlugin then loads the policy and, only if that succeeds, builds the driver and
 * MEDriverLogic unless the second constructor injected them. RequestMeasurement forwards to that
 * logic, so it needs initialization or injection to have set it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Policy;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.TorritixBVInterface;
using Torritix.TrustedDevice.TorritixBVInterface.Interfaces;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver
{
    [PluginInfo(Name = PluginName, Version = "1.0", Id = "5535CA0E-D09C-4853-A5DA-9A2D868FC96A")]
    public class MEDriverPlugin : TrustedDevicePluginBase, IMEDriverPlugin
    {
        public const string PluginName = "ME Driver Plugin";
        public const string PluginVersion = "1.0";

        /// <summary>
        /// Parsed into the Guid that is passed to the base constructor.
        /// </summary>
        public const string PluginId = "5535CA0E-D09C-4853-A5DA-9A2D868FC96A";
        public const string PluginLogId = "MEDRIVER";

        private IMEDriverLogic _coreLogic;

        // Measurement Hub related
        private IDriver _biosMeasurement;

        /// <summary>
        /// The reported PluginVersion comes from the executing assembly's file version, while the
        /// constant PluginVersion is reported as the API version.
        /// </summary>
        public MEDriverPlugin(Client.Framework.Agent.IAgent agent) : base(agent, new Guid(PluginId), null, PluginLogId)
        {
            // Plugin Info (ActionPlugin.cs) needs to be set in the constructor else Agent throws invalid Plugin runtime exception
            var pluginVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            // The description, the active state and the enabled flags come from resources and
            // constants, not from the policy.
            PluginInfo = new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = PluginGuid,
                PluginVersion = pluginVersion,
                PluginApiVersion = PluginVersion,
                PluginDescription = Resources.PluginDescriptionMEDriver,
                PluginState = Resources.ManagerStateActive,
                PoliciesEnforced = true,
                PluginEnabled = true
            };
        }

        // ReSharper disable once UnusedMember.Global
        public MEDriverPlugin(Client.Framework.Agent.IAgent agent, IMEDriverLogic coreLogic, IDriver biosMeasurement)
            : this(agent)
        {
            // Dependencies given here survive InitializePlugin, which only creates the ones that
            // are still null.
            _coreLogic = coreLogic;

            // Hub related
            _biosMeasurement = biosMeasurement;
        }

        public override void InitializePlugin()
        {
            InvokeFunction(() =>
            {
                LogHelper.LogDebug("InitializePlugin - (begin)");

                // Retrieve policy
                if (!GetPolicy())
                {
                    // On policy failure the driver and logic are left unset and the state becomes
                    // PluginError.
                    SetManagerState(ManagerState.PluginError);
                    return;
                }

                _biosMeasurement = _biosMeasurement ?? new Driver();

                // Initialize Logic and Helper
                var spiDeviceMgmt = new TorritixSpiDeviceManagement();
                var cryptoHelper = new MECryptoHelper();
                // A new SPI device manager and crypto helper are built on every run, yet they only
                // take effect when no logic was injected or created earlier.
                _coreLogic = _coreLogic ?? new MEDriverLogic(LogHelper, _biosMeasurement, cryptoHelper, spiDeviceMgmt);

                SetManagerState(ManagerState.Active);
                LogHelper.LogDebug("InitializePlugin - (end)");
            });
        }

        /// <summary>
        /// Returns true only when the policy proxy exists, reports a policy available and returns a
        /// non-null MEDriverPolicy under PolicyName. Each failing step logs its own message and
        /// falls through to false.
        /// </summary>
        public bool GetPolicy()
        {
            return InvokeFunction(() =>
            {
                LogHelper.LogDebug("GetPolicy - (begin)");

                var policyProxy = GetPolicyProxy();
                if (policyProxy != null)
                {
                    if (policyProxy.PolicyAvailable)
                    {
                        var policy = policyProxy.GetPolicy<MEDriverPolicy>(MEDriverPolicy.PolicyName);
                        if (policy != null)
                        {
                            LogHelper.LogInfo("Successfully retrieved policy");

                            policy.LogPolicyValues(LogHelper);

                            LogHelper.LogDebug("GetPolicy - (end)");
                            return true;
                        }

                        LogHelper.LogError("Failed to retrieve policy");
                    }
                    else
                    {
                        // An unavailable policy is logged as information rather than as an error,
                        // yet it still yields false.
                        LogHelper.LogInfo("Policy is not available");
                    }
                }
                else
                {
                    LogHelper.LogError("Failed to locate the Policy Proxy plugin");
                }

                LogHelper.LogDebug("GetPolicy - (end)");
                return false;
            });
        }

        /// <summary>
        /// Adds debug logging around the core logic call; validation and driver handling happen in
        /// MEDriverLogic.
        /// </summary>
        public List<MEValidationRequest> RequestMeasurement(MECryptoInfo meCryptoInfo,
            List<MEFirmwareInfo> meFirmwareInfoList)
        {
            return InvokeFunction(() =>
            {
                LogHelper.LogDebug("Requesting range measurements from core logic...");
                var returnData = _coreLogic.RequestMeasurement(meCryptoInfo, meFirmwareInfoList);
                LogHelper.LogDebug("Core Logic returned sealed measurement set");

                return returnData;
            });
        }
    }
}
