/*
 * Declares the single operation that turns crypto information and firmware entries into sealed ME
 * validation requests.
 */
using System.Collections.Generic;
using Torritix.TrustedDevice.Common.DataObjects;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces
{
    public interface IMEDriverLogic
    {
        List<MEValidationRequest> RequestMeasurement(MECryptoInfo meCryptoInfo, List<MEFirmwareInfo> meFirmwareInfoList);
    }
}
