/*
 * Runs xUnit tests against the plugin through the stub agent and stub driver. Each test instance
 * gets its own temporary policy folder and a 32768-byte random flash image, made in the
 * constructor and removed in Dispose. The first test checks that initialization turns Active only
 * when MEDriverPolicy.xml is present. The second measures regions and opens each sealed request
 * with the test's own RSA private key, comparing the result with SHA3-384 hashes taken directly
 * from the flash bytes. The third counts Open and Close calls on a fake driver around rejected
 * input and a bad key, and the fourth checks the exact additional auth data string that
 * MECryptoHelper builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.TorritixBVInterface;
using Torritix.TrustedDevice.TorritixBVInterface.Interfaces;
using Xunit;

// The measurement tests set SPI_FLASH_IMAGE for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class MEDriverPluginTests : IDisposable
    {
        private readonly string _policyFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _flashImage = Path.GetTempFileName();
        /// <summary>
        /// Random bytes mean a hash matches only if exactly the requested addresses were read;
        /// 32768 bytes covers the furthest region used, 16384 + 300.
        /// </summary>
        private readonly byte[] _flash = RandomNumberGenerator.GetBytes(32768);
        /// <summary>
        /// With a 2048-bit key, OAEP with SHA-1 takes at most 256 - 42 = 214 bytes, which leaves
        /// room for the 44-byte key and nonce.
        /// </summary>
        private readonly RSA _rsa = RSA.Create(2048);

        public MEDriverPluginTests()
        {
            File.WriteAllText(Path.Combine(_policyFolder, "MEDriverPolicy.xml"), "<MEDriverPolicy />");
            File.WriteAllBytes(_flashImage, _flash);
        }

        public void Dispose()
        {
            // Clearing the process-wide variable keeps later tests from pointing at this image,
            // which is deleted next.
            Environment.SetEnvironmentVariable("SPI_FLASH_IMAGE", null);
            Directory.Delete(_policyFolder, true);
            File.Delete(_flashImage);
            _rsa.Dispose();
        }

        [Fact]
        public void InitializePlugin_IsActiveOnlyWithTheMEDriverPolicy()
        {
            var emptyFolder = Directory.CreateDirectory(Path.Combine(_policyFolder, "empty")).FullName;

            Assert.Equal(ManagerState.Active, Initialize(_policyFolder).ManagerState);
            // A folder that does not exist and one that exists without MEDriverPolicy.xml must
            // both end in PluginError.
            Assert.Equal(ManagerState.PluginError, Initialize(Path.Combine(_policyFolder, "missing")).ManagerState);
            Assert.Equal(ManagerState.PluginError, Initialize(emptyFolder).ManagerState);
        }

        [Fact]
        public void RequestMeasurement_SealsEachEntrysRegionHashesInNameThenSubNameOrder()
        {
            Environment.SetEnvironmentVariable("SPI_FLASH_IMAGE", _flashImage);
            IMEDriverPlugin plugin = Initialize(_policyFolder);
            // Two names here differ only in case. An ordinal sort would put FTPR before ftpr,
            // since 'F' precedes 'f', yet the expected order below is Descriptor (0, 64),
            // ftpr/Bootstrap (8192, 200), then FTPR/code (4096, 100).
            var firmwareList = new List<MEFirmwareInfo>
            {
                Firmware("main", Region("FTPR", "code", 4096, 100), Region("ftpr", "Bootstrap", 8192, 200),
                    Region("Descriptor", "header", 0, 64)),
                Firmware("recovery", Region("NFTP", "code", 16384, 300))
            };

            var requests = plugin.RequestMeasurement(CryptoInfo(_rsa.ExportSubjectPublicKeyInfoPem()), firmwareList);

            Assert.Equal(new[] { "main", "recovery" }, requests.Select(r => r.FirmwareId));
            // Both requests must carry the same 32-character nonce, so the second request is
            // checked against the first's.
            Assert.Equal(32, requests[0].ClientNonce.Length);
            AssertSealed(requests[0], requests[0].ClientNonce, Hash(0, 64), Hash(8192, 200), Hash(4096, 100));
            AssertSealed(requests[1], requests[0].ClientNonce, Hash(16384, 300));
        }

        [Fact]
        public void RequestMeasurement_BadInputOpensNoDriverAndABadKeyStillClosesIt()
        {
            var driver = new FakeDriver();
            // The fake fills both the driver role and the device-lookup role, so a single object
            // both counts opens and reports the device id.
            var logic = new MEDriverLogic(new ConsoleLogHelper("TEST"), driver, new MECryptoHelper(), driver);
            var cryptoInfo = CryptoInfo(_rsa.ExportSubjectPublicKeyInfoPem());
            var firmwareList = new List<MEFirmwareInfo> { Firmware("main", Region("FTPR", "code", 0, 16)) };

            // DeviceId is still null, so FindSpiDeviceId reports no device. All four calls,
            // including the last one with valid input, must return empty lists without opening the
            // driver.
            Assert.Empty(logic.RequestMeasurement(null, firmwareList));
            Assert.Empty(logic.RequestMeasurement(cryptoInfo, null));
            Assert.Empty(logic.RequestMeasurement(cryptoInfo, new List<MEFirmwareInfo>()));
            Assert.Empty(logic.RequestMeasurement(cryptoInfo, firmwareList));
            Assert.Equal(0, driver.Opened);

            // With a device id, the call now reaches Open. A PEM private key given in place of the
            // public wrapping key must throw, and Close must still run once.
            driver.DeviceId = "flash";
            Assert.Throws<InvalidCastException>(() =>
                logic.RequestMeasurement(CryptoInfo(_rsa.ExportRSAPrivateKeyPem()), firmwareList));
            Assert.Equal(1, driver.Opened);
            Assert.Equal(1, driver.Closed);
        }

        [Fact]
        public void GetMePopulatedAdditionAuthData_CutsTheNonceTo32CharactersAndRejectsABlankOne()
        {
            var helper = new MECryptoHelper();

            // The nonce here is 36 characters long. The expected string leaves both size fields as
            // %d placeholders.
            var aad = helper.GetMePopulatedAdditionAuthData("TAG1", "image", "1.0", "key-7", "main",
                "0123456789abcdefghijklmnopqrstuvWXYZ");

            Assert.Equal("serviceTag=TAG1,biosImageId=image,biosImageVersion=1.0," +
                         "clientNonce=MDEyMzQ1Njc4OWFiY2RlZmdoaWprbG1ub3BxcnN0dXY,wrappingKeyId=key-7," +
                         "firmwareId=main,symmetricKeySize=%d,symmetricIvSize=%d", Encoding.UTF8.GetString(aad));
            Assert.Throws<ArgumentNullException>(() =>
                helper.GetMePopulatedAdditionAuthData("TAG1", "image", "1.0", "key-7", "main", " "));
        }

        private static MEDriverPlugin Initialize(string policyFolder)
        {
            var plugin = new MEDriverPlugin(new StubAgent(policyFolder));
            plugin.InitializePlugin();
            return plugin;
        }

        private static MECryptoInfo CryptoInfo(string wrappingKey)
        {
            return new MECryptoInfo
            {
                ServiceTag = "TAG1",
                BiosImageId = "image",
                BiosImageVersion = "1.0",
                WrappingKeyId = "key-7",
                WrappingKeyValue = wrappingKey
            };
        }

        private static MEFirmwareInfo Firmware(string firmwareId, params MERegionInfo[] regions)
        {
            return new MEFirmwareInfo { FirmwareId = firmwareId, RegionInfoList = regions.ToList() };
        }

        private static MERegionInfo Region(string name, string subName, uint startAddress, uint size)
        {
            return new MERegionInfo { Name = name, SubName = subName, StartAddress = startAddress, Size = size };
        }

        private byte[] Hash(int startAddress, int size)
        {
            // This hash is computed apart from the driver, over the same bytes the image file
            // holds. It throws PlatformNotSupportedException where the platform lacks SHA3.
            return SHA3_384.HashData(_flash.AsSpan(startAddress, size));
        }

        /// <summary>
        /// Unwraps the key and nonce with the private key and opens the sealed hashes with the
        /// additional auth data that MECryptoHelper builds, sizes filled in.
        /// </summary>
        private void AssertSealed(MEValidationRequest request, string clientNonce, params byte[][] regionHashes)
        {
            Assert.Equal("key-7", request.WrappingKeyId);
            Assert.Equal(clientNonce, request.ClientNonce);
            // The split below takes the first 32 bytes as the AES key and the remaining bytes as
            // the GCM nonce.
            var keyAndNonce = _rsa.Decrypt(Convert.FromBase64String(request.HashInfo.SymmetricKeyAndNonce),
                RSAEncryptionPadding.OaepSHA1);
            // The seal was authenticated with the sizes written in, so the placeholders become 32
            // and 12. Any other aad text makes Decrypt fail.
            var aad = Encoding.UTF8.GetString(new MECryptoHelper().GetMePopulatedAdditionAuthData("TAG1", "image",
                    "1.0", "key-7", request.FirmwareId, clientNonce))
                .Replace("symmetricKeySize=%d,symmetricIvSize=%d", "symmetricKeySize=32,symmetricIvSize=12");
            var hashes = Convert.FromBase64String(request.HashInfo.Hashes);
            var plain = new byte[hashes.Length];
            using (var gcm = new AesGcm(keyAndNonce.AsSpan(0, 32), 16))
            {
                // Decrypt throws a CryptographicException if the key, nonce, tag, ciphertext or
                // aad differ, so reaching the next line already proves the seal.
                gcm.Decrypt(keyAndNonce.AsSpan(32), hashes, Convert.FromBase64String(request.HashInfo.GcmTag), plain,
                    Encoding.UTF8.GetBytes(aad));
            }

            // The plaintext must be the given region hashes joined in order, 48 bytes each; for
            // example, 144 bytes for the three regions of "main".
            Assert.Equal(regionHashes.SelectMany(h => h), plain);
        }

        private class FakeDriver : IDriver, ITorritixSpiDeviceManagement
        {
            public string DeviceId;
            public int Opened;
            public int Closed;

            public void Open() => Opened++;

            public void Close() => Closed++;

            public void Ioctl(TorritixBVIoctlCode code, string deviceId, byte[] buffer, uint inputLength,
                uint outputLength, uint address, uint flags)
            {
            }

            /// <summary>
            /// A call here would throw NotSupportedException, so the bad-key test, which expects
            /// InvalidCastException, passes only if the key fails before measurement.
            /// </summary>
            public List<MeSealedMeasurement> MeasureMeMultiple(BiosInformationResponseList biosInformation,
                List<byte[]> additionalAuthData, byte[] modulus, byte[] exponent) => throw new NotSupportedException();

            public string FindSpiDeviceId() => DeviceId;
        }
    }
}
