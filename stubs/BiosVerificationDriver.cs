// Stand-in for the BIOS verification driver, the maker's kernel driver over the SPI flash. The
// file named by the SPI_FLASH_IMAGE environment variable stands in for the flash; sealing is
// done here the way the device does it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.TorritixBVInterface.Interfaces;

namespace Torritix.TrustedDevice.TorritixBVInterface.Interfaces
{
    public interface IDriver
    {
        void Open();
        void Close();
        void Ioctl(TorritixBVIoctlCode code, string deviceId, byte[] buffer, uint inputLength, uint outputLength,
            uint address, uint flags);
        List<MeSealedMeasurement> MeasureMeMultiple(BiosInformationResponseList biosInformation,
            List<byte[]> additionalAuthData, byte[] modulus, byte[] exponent);
    }

    public interface ITorritixSpiDeviceManagement
    {
        string FindSpiDeviceId();
    }
}

namespace Torritix.TrustedDevice.TorritixBVInterface
{
    public enum TorritixBVIoctlCode
    {
        IOCTL_FLASH_SPI_AUTO_DETECT_BUS
    }

    public enum MapHashType
    {
        SHA3_384
    }

    /// <summary>
    /// One sealed measurement as the driver returns it.
    /// </summary>
    public struct MeSealedMeasurement
    {
        public byte[] encryptedKeyAndNonce;
        public uint symmetricKeySize;
        public uint symmetricIvSize;
        public byte[] regionData;
        public byte[] tag;
    }

    public class TorritixSpiDeviceManagement : ITorritixSpiDeviceManagement
    {
        public string FindSpiDeviceId()
        {
            return Environment.GetEnvironmentVariable("SPI_FLASH_IMAGE");
        }
    }

    public class Driver : IDriver
    {
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private string _flashImage;

        public void Open()
        {
            // The flash image needs no session: the auto-detect Ioctl names it.
        }

        public void Close()
        {
            _flashImage = null;
        }

        public void Ioctl(TorritixBVIoctlCode code, string deviceId, byte[] buffer, uint inputLength,
            uint outputLength, uint address, uint flags)
        {
            // IOCTL_FLASH_SPI_AUTO_DETECT_BUS: the device found is the one named.
            _flashImage = deviceId;
        }

        /// <summary>
        /// Hashes each entry's regions with SHA3-384 in the order given and seals the hashes with a
        /// fresh AES-GCM key and nonce, which are wrapped with RSA-OAEP (SHA-1).
        /// </summary>
        public List<MeSealedMeasurement> MeasureMeMultiple(BiosInformationResponseList biosInformation,
            List<byte[]> additionalAuthData, byte[] modulus, byte[] exponent)
        {
            var results = new List<MeSealedMeasurement>();
            using (var flash = File.OpenRead(_flashImage))
            {
                for (var i = 0; i < biosInformation.ParameterBiosInformation.Count; i++)
                {
                    var entry = biosInformation.ParameterBiosInformation[i];
                    var hashes = new List<byte>();
                    foreach (var region in entry.BiosHashRegions)
                    {
                        var data = new byte[region.RegionLength];
                        flash.Position = entry.BiosStartAddress + region.AddressOffset;
                        if (flash.Read(data, 0, data.Length) != data.Length)
                        {
                            throw new EndOfStreamException("Region lies beyond the end of the flash");
                        }

                        var digest = new Sha3Digest(384);
                        var hash = new byte[digest.GetDigestSize()];
                        digest.BlockUpdate(data, 0, data.Length);
                        digest.DoFinal(hash, 0);
                        hashes.AddRange(hash);
                    }

                    results.Add(Seal(hashes.ToArray(), additionalAuthData[i], modulus, exponent));
                }
            }

            return results;
        }

        private static MeSealedMeasurement Seal(byte[] hashes, byte[] additionalAuthData, byte[] modulus,
            byte[] exponent)
        {
            var key = new byte[KeySize];
            var nonce = new byte[NonceSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
                rng.GetBytes(nonce);
            }

            var aad = Encoding.UTF8.GetString(additionalAuthData);
            aad = FillIn(FillIn(aad, KeySize), NonceSize);

            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, Encoding.UTF8.GetBytes(aad)));
            var sealedData = new byte[gcm.GetOutputSize(hashes.Length)];
            var length = gcm.ProcessBytes(hashes, 0, hashes.Length, sealedData, 0);
            gcm.DoFinal(sealedData, length);

            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
                return new MeSealedMeasurement
                {
                    encryptedKeyAndNonce = rsa.Encrypt(key.Concat(nonce).ToArray(), RSAEncryptionPadding.OaepSHA1),
                    symmetricKeySize = KeySize,
                    symmetricIvSize = NonceSize,
                    regionData = sealedData.Take(hashes.Length).ToArray(),
                    tag = sealedData.Skip(hashes.Length).ToArray()
                };
            }
        }

        /// <summary>
        /// Puts the value in place of the first "%d".
        /// </summary>
        private static string FillIn(string text, int value)
        {
            var at = text.IndexOf("%d", StringComparison.Ordinal);
            return text.Substring(0, at) + value + text.Substring(at + 2);
        }
    }
}
