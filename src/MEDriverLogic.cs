/*
 * Produces sealed ME measurement requests from a wrapping key and a list of firmware entries.
 * After validating input and locating the SPI device, it opens the driver and generates one random
 * client nonce shared by every entry. For each entry it builds additional authenticated data
 * through IMECryptoHelper and a region list sorted by name, then measures and seals all entries in
 * one MeasureMeMultiple call. Results map back to firmware entries by position, and the driver is
 * closed whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.TorritixBVInterface;
using Torritix.TrustedDevice.TorritixBVInterface.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver
{
    public class MEDriverLogic : IMEDriverLogic
    {
        private readonly ILogHelper _logHelper;
        private readonly IDriver _biosMeasurement;
        private readonly ITorritixSpiDeviceManagement _spiDeviceMgmt;

        private readonly IMECryptoHelper _cryptoHelper;
        /// <summary>
        /// All four dependencies are required; a null one throws ArgumentNullException at
        /// construction rather than failing later, mid-measurement.
        /// </summary>
        public MEDriverLogic(ILogHelper logHelper, IDriver biosMeasurement, IMECryptoHelper cryptoHelper, ITorritixSpiDeviceManagement spiDeviceMgmt)
        {
            _logHelper = logHelper ?? throw new ArgumentNullException(nameof(logHelper));
            _biosMeasurement = biosMeasurement ?? throw new ArgumentNullException(nameof(biosMeasurement));
            _cryptoHelper = cryptoHelper ?? throw new ArgumentNullException(nameof(cryptoHelper));
            _spiDeviceMgmt = spiDeviceMgmt ?? throw new ArgumentNullException(nameof(spiDeviceMgmt));
        }

        /// <summary>
        /// Orders regions by Name, then by SubName, both ordinal and case-insensitive. Example:
        /// ("ME","b") against ("me","A") has equal names, so SubName decides and the second sorts
        /// first.
        /// </summary>
        private static int CompareRegionNames(MERegionInfo a, MERegionInfo b)
        {
            var compareResult = string.Compare(a.Name, b.Name, CultureInfo.InvariantCulture,
                CompareOptions.OrdinalIgnoreCase);
            if (compareResult == 0)
            {
                compareResult = string.Compare(a.SubName, b.SubName, CultureInfo.InvariantCulture,
                    CompareOptions.OrdinalIgnoreCase);
            }

            return compareResult;
        }

        /// <summary>
        /// Invalid input returns an empty list after logging instead of throwing. These checks run
        /// before the driver is opened, so in those cases no Open or Close happens.
        /// </summary>
        public List<MEValidationRequest> RequestMeasurement(MECryptoInfo meCryptoInfo, List<MEFirmwareInfo> meFirmwareInfoList)
        {
            if (meCryptoInfo == null)
            {
                _logHelper.LogError("Measurements requested with invalid cryptographic information");
                return new List<MEValidationRequest>();
            }

            if (meFirmwareInfoList == null || !meFirmwareInfoList.Any())
            {
                _logHelper.LogError("Measurements requested with invalid range information");
                return new List<MEValidationRequest>();
            }

            // Find SPI Device ID
            var spiDeviceId = _spiDeviceMgmt.FindSpiDeviceId();
            if (string.IsNullOrWhiteSpace(spiDeviceId))
            {
                _logHelper.LogError("Unable to acquire SPI Device ID");
                return new List<MEValidationRequest>();
            }

            // Open sits inside the try, so Close in the finally block runs even if Open or any
            // later step throws.
            try
            {
                _biosMeasurement.Open();
                // The SPI device ID is handed to the driver before any measurement is requested.
                _biosMeasurement.Ioctl(TorritixBVIoctlCode.IOCTL_FLASH_SPI_AUTO_DETECT_BUS, spiDeviceId, null, 0, 0, 0, 0);

                _logHelper.LogDebug(string.Format("Requesting sealed measurement sets for {0} firmware entries...",
                    meFirmwareInfoList.Count));

                // Create a client nonce
                var clientNonce = string.Empty;
                // One nonce is generated per call and reused for every firmware entry, both inside
                // each entry's authenticated data and in each returned request.
                using (var rng = RandomNumberGenerator.Create())
                {
                    var data = new byte[32];
                    rng.GetBytes(data);

                    // The 32 random bytes encode to 44 Base64 characters, which are cut to
                    // MaximumClientNonceLength; the crypto helper later re-encodes this text for
                    // the authenticated data.
                    clientNonce = Convert.ToBase64String(data).Substring(0, MEDriverConstants.MaximumClientNonceLength);
                }

                // Extract the RSA params from the wrapping key
                var rsaParams = _cryptoHelper.RetrieveRsaParamsFromPublicKey(meCryptoInfo.WrappingKeyValue);

                // Iterate through all available entries and calculate the additional auth data for each
                var additionalAuthData = new List<byte[]>();
                var biosInfoResp = new List<BiosInformationResponse>();
                // BIOS IDs are assigned from 1 in list order, so three entries get IDs 1, 2 and 3.
                var biosId = 1;
                foreach (var firmwareInfo in meFirmwareInfoList)
                {
                    var meAad = _cryptoHelper.GetMePopulatedAdditionAuthData(meCryptoInfo.ServiceTag,
                        meCryptoInfo.BiosImageId, meCryptoInfo.BiosImageVersion, meCryptoInfo.WrappingKeyId,
                        firmwareInfo.FirmwareId, clientNonce);
                    additionalAuthData.Add(meAad);

                    // Sort the list to match the PPG
                    firmwareInfo.RegionInfoList.Sort(CompareRegionNames);

                    // The sort above reorders the caller's RegionInfoList in place. Descriptors
                    // follow that sorted order, one per region, each with its start address and
                    // size.
                    var regionDescriptorList = new List<BiosRegionDescriptor>();
                    foreach (var regionInfo in firmwareInfo.RegionInfoList)
                    {
                        regionDescriptorList.Add(new BiosRegionDescriptor()
                        {
                            AddressOffset = regionInfo.StartAddress,
                            RegionLength = regionInfo.Size
                        });
                    }

                    // Every entry gets the same fixed settings: start address 0, SHA3-384 and
                    // SingleHash off.
                    var biosInfoRespEntry = new BiosInformationResponse()
                    {
                        BiosId = biosId++,
                        BiosStartAddress = 0,
                        HashType = MapHashType.SHA3_384,
                        SingleHash = false,
                        BiosHashRegions = regionDescriptorList
                    };

                    biosInfoResp.Add(biosInfoRespEntry);
                }

                var measurementInput = new BiosInformationResponseList()
                {
                    ParameterBiosInformation = biosInfoResp
                };

                // Request each firmware region area measurement
                var measureResultList = _biosMeasurement.MeasureMeMultiple(measurementInput, additionalAuthData,
                    rsaParams.Modulus, rsaParams.Exponent);

                // Translate the cryptographic data results
                var validationRequestList = new List<MEValidationRequest>();
                // Results are paired with firmware entries by position, so the driver's results
                // must come back in input order and be no more numerous than the inputs.
                var index = 0;
                foreach (var measureResult in measureResultList)
                {
                    // Binary fields from the driver are Base64-encoded for transport, and the key
                    // and IV sizes are cast to int.
                    var sealInfo = new MEValidationRequest()
                    {
                        ClientNonce = clientNonce,
                        WrappingKeyId = meCryptoInfo.WrappingKeyId,
                        FirmwareId = meFirmwareInfoList[index].FirmwareId,
                        HashInfo = new MEValidationHashInfo()
                        {
                            SymmetricKeyAndNonce =
                                Convert.ToBase64String(measureResult.encryptedKeyAndNonce),
                            SymmetricKeySize = (int) measureResult.symmetricKeySize,
                            SymmetricIvSize = (int) measureResult.symmetricIvSize,
                            Hashes = Convert.ToBase64String(measureResult.regionData),
                            GcmTag = Convert.ToBase64String(measureResult.tag)
                        }
                    };
                    validationRequestList.Add(sealInfo);

                    index++;
                }

                _logHelper.LogDebug(string.Format("Driver returned {0} sealed measurement requests",
                    validationRequestList.Count));
                return validationRequestList;
            }
            finally
            {
                // Closing in finally keeps the driver from staying open after a failed
                // measurement.
                _biosMeasurement.Close();
            }
        }
    }
}
