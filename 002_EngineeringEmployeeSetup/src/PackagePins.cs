/*
 * Holds pinned package data: a version string, a set of SHA-256 hex digests, and the expected
 * path, size and digest of two files.
 */
namespace Engineering.EmployeeSetup
{
    internal static class PackagePins
    {
        internal const string Version = "1.3.33";
        /// <summary>
        /// The executable's digest pinned in Files below also appears in this list.
        /// </summary>
        internal static readonly string[] LegacyHashes = new string[] { "18607d7e1efe67344ac47fc465d3cca64c2c48cb7920d19412e7991d01fe8eb9", "1eca4e08800a4ad9998f92d8368e3a649f255084b2c3ea76860a7029202c8740", "3eaa5e8233acbefe49063a81cab81930c833183e4f3b22fa37029dc71e7d4a8f", "55436312d51554bd37ffa766e9d902a0f191411ae6cff0fdcc40f6286e59f756", "886333f9cc35145636e64920226987b0c632770c5a07edb37081ace6fcfd2b19" };
        /// <summary>
        /// Each entry pairs a relative path with its expected byte length and lowercase hex digest.
        /// </summary>
        internal static readonly Member[] Files = new Member[] { new Member { path = "EngineeringEmployee.exe", bytes = 1590272, sha256 = "1eca4e08800a4ad9998f92d8368e3a649f255084b2c3ea76860a7029202c8740" }, new Member { path = "employee-connection.json", bytes = 154, sha256 = "87e40f4478743b24354a0585ed1d01989ec3076e1e2829b3a0163b1c8dbf274c" } };
    }
}
