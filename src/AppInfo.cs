/*
 * Holds fixed program-wide constants: the version string, the publisher name, and
 * signing-certificate SHA-1 fingerprints as hex strings.
 */
namespace Teltalor
{
    internal static class AppInfo
    {
        public const string Version = "3.0.4";
        public const string Publisher = "Teltalor Group Ltd";

        /// <summary>Trusted signing certificates, by SHA-1 fingerprint.</summary>
        public static readonly string[] TrustedThumbprints = new string[]
        {
            "E0178C96FDFCDE2E9959FA04747B5EE61B31F4EF",
        };
    }
}
