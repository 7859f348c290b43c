// Stand-in for the agent framework's data objects that the plugin exchanges with other plugins
// and the driver: plain properties, readable and writable by XmlSerializer.
using System.Collections.Generic;
using Torritix.TrustedDevice.TorritixBVInterface;

namespace Torritix.TrustedDevice.Common.DataObjects
{
    public class MECryptoInfo
    {
        public string ServiceTag { get; set; }
        public string BiosImageId { get; set; }
        public string BiosImageVersion { get; set; }
        public string WrappingKeyId { get; set; }
        // The server's RSA wrapping key as a PEM public key.
        public string WrappingKeyValue { get; set; }
    }

    public class MEFirmwareInfo
    {
        public string FirmwareId { get; set; }
        public List<MERegionInfo> RegionInfoList { get; set; }
    }

    public class MERegionInfo
    {
        public string Name { get; set; }
        public string SubName { get; set; }
        public uint StartAddress { get; set; }
        public uint Size { get; set; }
    }

    public class MEValidationRequest
    {
        public string ClientNonce { get; set; }
        public string WrappingKeyId { get; set; }
        public string FirmwareId { get; set; }
        public MEValidationHashInfo HashInfo { get; set; }
    }

    public class MEValidationHashInfo
    {
        public string SymmetricKeyAndNonce { get; set; }
        public int SymmetricKeySize { get; set; }
        public int SymmetricIvSize { get; set; }
        public string Hashes { get; set; }
        public string GcmTag { get; set; }
    }

    public class BiosInformationResponseList
    {
        public List<BiosInformationResponse> ParameterBiosInformation { get; set; }
    }

    public class BiosInformationResponse
    {
        public int BiosId { get; set; }
        public uint BiosStartAddress { get; set; }
        public MapHashType HashType { get; set; }
        public bool SingleHash { get; set; }
        public List<BiosRegionDescriptor> BiosHashRegions { get; set; }
    }

    public class BiosRegionDescriptor
    {
        public uint AddressOffset { get; set; }
        public uint RegionLength { get; set; }
    }
}
