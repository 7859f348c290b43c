/*
 * Holds one shared constant: the maximum client nonce length, 32.
 */
namespace Torritix.TrustedDevice.Agent.Plugin.MEDriver
{
    public static class MEDriverConstants
    {
        public const int MaximumClientNonceLength = 32;
    }
}
