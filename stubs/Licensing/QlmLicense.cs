// Stand-in for InteractiveStudios.QlmLicenseLib, the Quick License Manager library and its licence server
// (not available here). It always refuses: no key is ever stored, no key validates and every activation
// is refused. Nothing in it, and no setting, can make a key valid.
using System;

namespace InteractiveStudios.QlmLicenseLib
{
    public enum ELicenseType { ltNone, ltActivation }

    [Flags]
    public enum ELicenseStatus { Invalid = 0x8, NotFound = 0x10 }

    public interface ILicenseInfo { string ComputerKey { get; } }

    public class LicenseInfo : ILicenseInfo
    {
        public string ComputerKey => "";
    }

    public interface IQlmLicense { int[] GetFeatures(); }

    public class QlmLicense : IQlmLicense
    {
        const string Refusal = "Refused: this stand-in licence server accepts no key.";

        public string PublicKey { get; set; }
        public string CommunicationEncryptionKey { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyDomain { get; set; }
        public string ProxyPassword { get; set; }
        public bool UseProxyServer { get; set; }
        public ELicenseType LicenseType => ELicenseType.ltNone;
        public int DaysLeft => 0;

        public void DefineProduct(int id, string name, int major, int minor, string key, string guid) { }

        public void ReadKeys(ref string activationKey, ref string computerKey)
        {
            activationKey = "";
            computerKey = "";
        }

        public void StoreKeys(string activationKey, string computerKey) { }

        public void DeleteKeys() { }

        public void ActivateLicense(string url, string key, string computerId, string computerName, string version,
            string userData, ref string response)
        {
            response = Refusal;
        }

        public bool ParseResults(string response, ref ILicenseInfo info, ref string message)
        {
            message = string.IsNullOrEmpty(response) ? Refusal : response;
            return false;
        }

        public string ValidateLicenseEx(string key, string computerId) => "The licence key is not valid.";

        public ELicenseStatus GetStatus() => ELicenseStatus.Invalid | ELicenseStatus.NotFound;

        public int[] GetFeatures() => new int[0];
    }
}
