/*
 * Provides two helpers for ME measurement. One reads an RSA public key from PEM text with
 * BouncyCastle and returns .NET RSAParameters. The other builds the comma-separated key=value
 * string, UTF-8 encoded, that serves as additional authenticated data for one firmware entry.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Torritix.TrustedDevice.Agent.Plugin.MEDriver.Interfaces;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver
{
    public class MECryptoHelper : IMECryptoHelper
    {
        public RSAParameters RetrieveRsaParamsFromPublicKey(string pem)
        {
            using (var reader = new StringReader(pem))
            {
                var pemReader = new PemReader(reader);
                // The cast throws InvalidCastException when the PEM yields anything other than RSA
                // key parameters.
                var keyParams = (RsaKeyParameters)pemReader.ReadObject();
                pemReader.Reader.Close();
                return DotNetUtilities.ToRSAParameters(keyParams);
            }
        }

        public byte[] GetMePopulatedAdditionAuthData(
            string serviceTag,
            string biosImageId,
            string biosImageVersion,
            string wrappingKeyId,
            string firmwareId,
            string inputNonce)
        {
            // Only the nonce is validated: a null or whitespace-only nonce throws, while null
            // values in the other fields concatenate as empty text.
            if (string.IsNullOrWhiteSpace(inputNonce))
            {
                throw new ArgumentNullException(nameof(inputNonce));
            }

            // Both size fields are written as fixed literal text, not computed numbers.
            string symmetricKeySize = "%d", symmetricIvSize = "%d";

            var clientNonceStr = inputNonce;
            if (clientNonceStr.Length > MEDriverConstants.MaximumClientNonceLength)
            {
                clientNonceStr = clientNonceStr.Substring(0, MEDriverConstants.MaximumClientNonceLength);
            }

            // Example: nonce "abcd" gives UTF-8 bytes 61 62 63 64 and Base64 "YWJjZA==", which
            // becomes "YWJjZA" after the padding is trimmed.
            clientNonceStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientNonceStr));
            clientNonceStr = clientNonceStr.TrimEnd('=');

            var meStr = "serviceTag=" + serviceTag +
                        ",biosImageId=" + biosImageId + ",biosImageVersion=" + biosImageVersion +
                        ",clientNonce=" + clientNonceStr + ",wrappingKeyId=" + wrappingKeyId + ",firmwareId=" +
                        firmwareId +
                        ",symmetricKeySize=" + symmetricKeySize + ",symmetricIvSize=" + symmetricIvSize;
            return Encoding.UTF8.GetBytes(meStr);
        }
    }
}
