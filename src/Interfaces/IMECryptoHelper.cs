using System;
using System.Security.Cryptography;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces
{
    /// <summary>
    /// Crypto helper contract used by MEDriverLogic; implementations must produce the field string
    /// byte-exact, since it is authenticated.
    /// </summary>
    public interface IMECryptoHelper
    {
        /// <summary>
        /// Converts a PEM-encoded RSA public key into RSAParameters.
        /// </summary>
        /// <param name="pem">Wrapping key data</param>
        /// <returns>RSAParameters holding the modulus and exponent of the wrapping key</returns>
        RSAParameters RetrieveRsaParamsFromPublicKey(
            string pem);

        /// <summary>
        /// This builds the correct additional authentication data to be correctly received by the ME
        /// </summary>
        /// <param name="serviceTag">Service Tag</param>
        /// <param name="biosImageId">Bios Image ID of request</param>
        /// <param name="biosImageVersion">Bios Image Version of the request</param>
        /// <param name="wrappingKeyId">Wrapping Key ID of request</param>
        /// <param name="firmwareId">Firmware ID of request</param>
        /// <param name="inputNonce">Client nonce of request</param>
        /// <returns>UTF-8 encoded additional authentication data</returns>
        byte[] GetMePopulatedAdditionAuthData(string serviceTag, string biosImageId, string biosImageVersion,
            string wrappingKeyId,
            string firmwareId, string inputNonce);
    }
}
