/*
 * Defines the XML-serializable policy object, which declares no settings of its own.
 */
using System;
using System.Xml.Serialization;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces;
using Torritix.TrustedDevice.Common;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver.Policy
{
	/// <summary>
	/// Policy that the ME Driver Plugin uses
	/// </summary>
	[Serializable] 
	[XmlRoot(PolicyName)]
	public class MEDriverPolicy : IMEDriverPolicy
	{
        /// <summary>
        /// Names both the XML root element and the key that GetPolicy uses to fetch this policy.
        /// </summary>
        public const string PolicyName = "MEDriverPolicy";
        
        /// <summary>
        /// Rejects a null logger with ArgumentNullException.
        /// </summary>
        public void LogPolicyValues(ILogHelper logHelper)
        {
            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }
        }
	}
}
