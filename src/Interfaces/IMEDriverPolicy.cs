/*
 * Declares the ME driver plugin's policy object, which can write its values to a log.
 */
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces
{
    public interface IMEDriverPolicy : IPolicyObject
    {
        void LogPolicyValues(ILogHelper logHelper);
    }
}
