using System.Collections.Generic;
using Torritix.TrustedDevice.Common.DataObjects;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces
{
    /// <summary>
    /// Contract that other plugins call to get sealed measurements of firmware regions.
    /// </summary>
    public interface IMEDriverPlugin
    {
        List<MEValidationRequest> RequestMeasurement(MECryptoInfo meCryptoInfo, List<MEFirmwareInfo> meFirmwareInfoList);
    }
}
