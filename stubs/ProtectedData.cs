// Stand-in for the Windows-only DPAPI package System.Security.Cryptography.ProtectedData, compiled
// off Windows only. It hands the work to ASP.NET Core Data Protection, whose key ring lives in a
// folder of this machine's user profile, so bytes protected by one run are unprotected by the next.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private static readonly IDataProtector Protector = DataProtectionProvider
            .Create(
                new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileUploader", "keys")),
                builder => builder.SetApplicationName("FileUploader"))
            .CreateProtector("ProtectedData");

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            return Protector.CreateProtector(Purpose(optionalEntropy, scope)).Protect(userData);
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            return Protector.CreateProtector(Purpose(optionalEntropy, scope)).Unprotect(encryptedData);
        }

        private static string Purpose(byte[]? optionalEntropy, DataProtectionScope scope)
        {
            return $"{scope}:{Convert.ToBase64String(optionalEntropy ?? Array.Empty<byte>())}";
        }
    }
}
