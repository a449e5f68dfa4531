/*
 * Fixed status texts for the license dialog, one per licence or activation outcome.
 */
namespace Obvirio.Telvivex.UI
{
    /// <summary>
    /// Status texts of the license dialog.
    /// </summary>
    static class LicenseFormResources
    {
        /// <summary>
        /// Being const, these strings are built into each caller when it is compiled.
        /// </summary>
        public const string ValidLicense = "ProperSync is registered and activated.";
        public const string ValidEvalutaionLicense = "This evaluation of ProperSync is activated.";
        public const string ActivationSuccess = "The license key was activated.";
        public const string ActivationFailed = "Activation failed.";
        public const string InvalidLicense = "ProperSync is not activated.";
    }
}
