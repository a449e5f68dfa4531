/*
 * Tracks whether the add-in runs under a QLM license or an evaluation window, and activates,
 * validates, stores and deletes the license keys. The constructor reads the stored activation and
 * computer keys and passes them to LoadLicense. LoadLicense keeps a valid result, or else falls
 * back to an evaluation status built from the expiration date passed in. Activate contacts the
 * licensing service, retrying once with proxy credentials on a 407 response, and stores the
 * returned computer key only if it validates. Each library call uses a fresh QlmLicense from
 * CreateQlmLicense, while the shared licenseStatus is replaced only by a valid Register or
 * Activate.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;
using InteractiveStudios.QlmLicenseLib;
using Obvirio.Telvivex.UI;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;


namespace Obvirio.Telvivex
{
    internal class LicenseManager
    {
        private ILogger Log;

        private static string DefaultQlmServiceUrl = "https://licensing.example/qlm/qlmservice.asmx";
        private static string QlmCommunicationKey = "<QLM_COMMUNICATION_KEY>";

        private static string QlmVersion = "5.0.00";
        private static string QlmUserData = "";

        /// <summary>
        /// Current result that the public flags read. It is set in the constructor and replaced by
        /// Register or Activate only when they validate a key; DeleteKeys leaves it unchanged.
        /// </summary>
        private LicenseStatus licenseStatus;

        /// <summary>
        /// Address Activate sends to; the constructor falls back to DefaultQlmServiceUrl when given
        /// null or empty.
        /// </summary>
        private string serviceUrl;
        /// <summary>
        /// Passed to each LicenseForm this class opens; it is never validated or stored here.
        /// </summary>
        private string defaultActivationKey;

        public LicenseManager(DateTime expiration,string serviceUrl, string defaultActivationKey)
        {
            Log = LogManager.Create(typeof(LicenseManager));

            this.serviceUrl = DefaultQlmServiceUrl;
            // ExpiresOn must be set before LoadLicense runs below, because a fallback evaluation
            // status reads DaysLeft from it.
            this.ExpiresOn = expiration;
            if ( ! string.IsNullOrEmpty ( serviceUrl ) ) 
            {
                this.serviceUrl = serviceUrl;
            }
            this.defaultActivationKey = defaultActivationKey;
            var qlm = CreateQlmLicense();
            string activationKey = "", computerKey = "";
            // Stored keys come back through ref arguments; a null is turned into an empty string,
            // which ValidateLicense treats as no key, so the evaluation fallback is used.
            qlm.ReadKeys(ref activationKey, ref computerKey);
            this.ActivationKey = activationKey ?? "";
            this.ComputerKey = computerKey ?? "";
            this.licenseStatus = LoadLicense(this.ActivationKey, this.ComputerKey);
        }

        /// <summary>
        /// Builds a library object with the product definition and keys applied; every operation
        /// below makes its own instance instead of sharing one.
        /// </summary>
        private QlmLicense CreateQlmLicense()
        {
            var qlm = new QlmLicense();
            qlm.DefineProduct(1, "ProperSync for Microsoft Outlook", 1, 0, "", "<QLM_PRODUCT_GUID>");
            qlm.PublicKey = "<QLM_PUBLIC_KEY>";
            qlm.CommunicationEncryptionKey = QlmCommunicationKey;
            return qlm;
        }

        public DateTime ExpiresOn { get; protected set; }

        /// <summary>
        /// A valid license never counts as expired; otherwise the trial ends once the current local
        /// time passes ExpiresOn.
        /// </summary>
        public bool Expired
        {
            get
            {
                if (this.licenseStatus.ValidLicense) return false;
                return DateTime.Now > this.ExpiresOn;
            }
        }

        public int DaysLeft
        {
            get
            {
                // Rounds partial days up, so 1.2 days left gives 2 and half a day past the date
                // gives 0 (the ceiling of -0.5); negative values appear from a full day past.
                return (int) Math.Ceiling((this.ExpiresOn - DateTime.Now).TotalDays);
            }
        }

        public bool IsEvaluation
        {
            get
            {
                return this.licenseStatus.IsEvaluation;
            }
        }

        /// <summary>
        /// Returns true if this is a qlm license and is not within the trial period.
        /// </summary>
        public bool IsRegistered
        {
            // True only for a status that is valid, does not need activation and is not an
            // evaluation.
            get { return this.licenseStatus.IsRegistered; }
        }

        /// <summary>
        /// Determine if the license activation keys are valid.
        /// </summary>
        public LicenseStatus LoadLicense(string activationKey, string computerKey)
        {
            // A key that validates as anything short of a full valid license, including an
            // evaluation or a key needing activation, is replaced by the local evaluation status
            // below.
            var licenseStatus = ValidateLicense(activationKey, computerKey);
            if (licenseStatus.ValidLicense)
                return licenseStatus;
            return CreateEvaluationLicenseStatus();
        }

        private LicenseStatus CreateEvaluationLicenseStatus()
        {
            // Grants every feature bit and counts days from the constructor's expiration date, not
            // from the library; a DaysLeft of 0 or less marks it expired.
            return new LicenseStatus
            {
                IsEvaluation = true,
                Features = Features.AllFeatures,
                EvaluationRemainingDays = this.DaysLeft,
                EvaluationExpired = this.DaysLeft <= 0
            };
        }

        /// <summary>
        /// Runs Activate on a BackgroundWorker thread and reports true only when activation
        /// succeeds and the resulting status is registered. An activated evaluation key therefore
        /// reports false, and any exception also reports false. getCredentials, when a proxy prompt
        /// is needed, is called on that worker thread.
        /// </summary>
        public void BackgroundActivate(string activationKey, Action<bool> activationComplete, Func<LicenseManager.ProxyCredentials> getCredentials)
        {
            BackgroundWorker wrk = new BackgroundWorker();
            wrk.DoWork += (sender, args) =>
                {
                    try
                    {
                        string message;
                        args.Result = this.Activate(activationKey, out message, getCredentials) && this.IsRegistered;
                    }
                    catch ( Exception )
                    {
                        args.Result = false;
                    }
                };
            // RunWorkerCompleted is raised on the synchronization context that was current at
            // RunWorkerAsync. On a Windows Forms UI thread, the callback therefore runs back on
            // that thread.
            wrk.RunWorkerCompleted += (sender, args) =>
                {
                    var result = (bool)args.Result;
                    activationComplete.Invoke(result);
                };
            wrk.RunWorkerAsync();
        }

        /// <summary>
        /// Only the computer key is validated; the activation key is stored alongside it unchecked.
        /// An empty computer key gives an all-false status, so the method returns false and changes
        /// nothing.
        /// </summary>
        public bool Register(string activationKey, string computerKey)
        {
            var licenseStatus = ValidateLicense(null, computerKey);
            if (licenseStatus.ValidLicense)
            {
                var qlm = CreateQlmLicense();

                this.ActivationKey = activationKey;
                this.ComputerKey = computerKey;

                // Keys are persisted through the library before the in-memory status is replaced.
                qlm.StoreKeys(this.ActivationKey, this.ComputerKey);

                this.licenseStatus = licenseStatus;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only for an HTTP 407 response; a WebException without an HTTP response, such as a
        /// connection failure, gives false.
        /// </summary>
        private bool ProxyRequiresAuthentication(WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            return (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired);
        }

        public bool Activate(string activationKey, out string message, Func<ProxyCredentials> getCredentials)
        {
            // Sends the key with CurrentComputerID and the machine name; the service reply comes
            // back through the ref argument and is parsed later by ParseResults.
            Func<QlmLicense, 
                string, 
                string> lt = (QlmLicense lic, 
                string key) =>
                {
                    string retv = "";
                    lic.ActivateLicense(serviceUrl, key, CurrentComputerID, System.Environment.MachineName,
                        QlmVersion, QlmUserData, ref retv);
                    return retv;
                };

            var qlm = CreateQlmLicense();
            try
            {
                string retVal = "";
                try
                {
                    // This is a static ServicePointManager setting, so it applies to service
                    // points the whole application domain creates afterwards, not only to this
                    // call.
                    ServicePointManager.Expect100Continue = false;
                    retVal = lt(qlm, activationKey);
                }
                catch (WebException ex)
                {
                    // Only a 407 with a credentials callback gets one retry. Any other
                    // WebException is rethrown to the outer catch, which turns it into a failure
                    // message.
                    if (ProxyRequiresAuthentication(ex) && getCredentials != null)
                    {
                        var exMessage = ex.Message;
                        ProxyCredentials credentials = getCredentials();
                        // Missing credentials or an empty user name raise an exception that the
                        // outer catch reports, so the request is not retried without
                        // authentication.
                        if ( credentials == null || !credentials.LooksValid)
                        {
                            throw new Exception("Invalid proxy information (not using):" + exMessage);
                        }
                        qlm.ProxyUser = credentials.User;
                        qlm.ProxyDomain = credentials.Domain;
                        qlm.ProxyPassword = credentials.Password;
                        qlm.UseProxyServer = true;
                        // A failure on this second attempt is not caught here and ends up in the
                        // outer catch.
                        retVal = lt(qlm, activationKey);
                    }
                    else
                    {
                        throw;
                    }
                }
                ILicenseInfo licInfo = new LicenseInfo();
                message = "";
               
                // ParseResults fills licInfo and message from the reply; when it returns false,
                // message keeps whatever text it set and the method returns false below.
                if (qlm.ParseResults(retVal, ref licInfo, ref message))
                {
                    // successful - now let's read it back in
                    var licenseStatus = ValidateLicense(activationKey, licInfo.ComputerKey);
                    // Re-validation uses the computer key the service returned, which
                    // ValidateLicense prefers over the activation key; only a full valid result is
                    // stored and made current.
                    if (licenseStatus.ValidLicense)
                    {
                        this.ActivationKey = activationKey;
                        this.ComputerKey = licInfo.ComputerKey;
                        qlm.StoreKeys(this.ActivationKey, this.ComputerKey);
                        this.licenseStatus = licenseStatus;
                        message = "Activation successful.";
                        return true;
                    }
                    // The service accepted the key but local validation did not, for example an
                    // evaluation or a key needing activation; nothing is stored.
                    message = "Activation was successful but the license is not valid.";
                    Log.Warning("Activation failure (invalid)");
                    return false;
                }
                Log.Warning("Activation failure (license validation)");
            }
            catch (Exception ex)
            {
                // Every exception ends here, including the proxy ones thrown above; message is
                // assigned on this path too, as the out parameter requires.
                message = "An activation error has occured: " + ex.Message;
                Log.Critical("Activation failure (exception)", ex);
            }

            return false;
        }

        /// <summary>
        /// Shows the license dialog box
        /// </summary>
        public void DisplayLicenseForm()
        {
            LicenseForm licenseForm = new LicenseForm(this, this.defaultActivationKey);
            licenseForm.ShowDialog();
        }

        public void DisplayLicenseForm(Action<bool> result)
        {
            LicenseForm licenseForm = new LicenseForm(this, this.defaultActivationKey);
            // FormClosed fires before ShowDialog returns, so the callback receives IsRegistered as
            // left by whatever the form did.
            licenseForm.FormClosed += (sender, args) =>
                {
                    result.Invoke(this.IsRegistered);
                };
            licenseForm.ShowDialog();
        }

        internal bool LicensedForType(OlItemType type)
        {
            return true;
        }

        /// <summary>
        /// Rejects appointments without the Calendar bit and tasks without the TaskList bit; every
        /// other item type passes whatever the feature bits are.
        /// </summary>
        internal bool ApprovedForType(LicenseStatus license, OlItemType type)
        {
            if (type == OlItemType.olAppointmentItem && !license.HasCalendarFeature)
#pragma warning disable 162
            {
                return false;
            }
#pragma warning restore 162
            if (type == OlItemType.olTaskItem && !license.HasTaskFeature)
#pragma warning disable 162
            {
                return false;
            }
#pragma warning restore 162
            return true;
        }

        /// <summary>
        /// Validate the license
        /// </summary>
        public LicenseStatus ValidateLicense(string activationKey, string computerKey)
        {
            // if computer key specified, use that
            // if computer key not specified, use activation key
            string licenseKey = !string.IsNullOrEmpty ( computerKey ) ? computerKey : activationKey;

            // If both keys are null or empty, the overload below returns a default status whose
            // flags are all false.
            return ValidateLicense(licenseKey);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: no key, a key needing activation,
        /// any of bits 0x8, 0x10, 0x20, 0x80 or 0x100, then evaluation bit 4, then valid bit 2. A
        /// status matching none of these gives the all-false default.
        /// </summary>
        public LicenseStatus ValidateLicense(string licenseKey)
        {
            var qlm = CreateQlmLicense();
            var licenseStatus = new LicenseStatus();
            if (string.IsNullOrEmpty(licenseKey))
            {
                return new LicenseStatus();
            }
            // The library's message survives only on the evaluation and valid results; every other
            // return builds a fresh status without it.
            licenseStatus.Message = qlm.ValidateLicenseEx(licenseKey, this.CurrentComputerID);
            if (qlm.LicenseType == ELicenseType.ltActivation)
            {
                return new LicenseStatus
                {
                    NeedsActivation = true
                };
            }
#pragma warning disable 162
            int retval = (int)qlm.GetStatus();
            // Any of these flags ends validation with an all-false status, before the evaluation
            // and valid bits are looked at.
            if (IsTrue(retval, 0x8) || IsTrue(retval, 0x10) || IsTrue(retval, 0x20) || IsTrue(retval, 0x100) || IsTrue(retval, 0x80))
            {
                return new LicenseStatus();
            }
            if (IsTrue(retval, 4))
            {
                licenseStatus.IsEvaluation = true;
                licenseStatus.Features = Features.AllFeatures;
                // An expired evaluation leaves EvaluationRemainingDays at 0; the library's day
                // count is copied only while bit 0x40 is clear.
                if (IsTrue(retval, 0x40))
                {
                    licenseStatus.EvaluationExpired = true;
                }
                else
                {
                    licenseStatus.EvaluationRemainingDays = qlm.DaysLeft;
                }
                return licenseStatus;
            }
            if (IsTrue(retval, 2))
            {
                licenseStatus.ValidLicense = true;
                // Features come from the library's feature list here, not AllFeatures as for
                // evaluations.
                licenseStatus.Features = GetFeatures(qlm);
                return licenseStatus;
            }
#pragma warning restore 162
            return new LicenseStatus();
        }

        /// <summary>
        /// Clears the keys in memory and in the library's store, but leaves licenseStatus as it
        /// was, so the flags keep their last values until a new status is set.
        /// </summary>
        public void DeleteKeys()
        {
            var qlm = CreateQlmLicense();
            this.ActivationKey = "";
            this.ComputerKey = "";
            qlm.DeleteKeys();
        }

        public string ActivationKey
        {
            get;
            protected set;
        }

        public string ComputerKey
        {
            get;
            protected set;
        }

        public string CurrentComputerID
        {
            get
            {
                // Returns the Windows account name of the current process identity; Activate and
                // ValidateLicense both pass this value to the library as the computer ID.
                return WindowsIdentity.GetCurrent().Name;
            }
        }

        /// <summary>
        /// Bits tested by LicenseStatus.HasFeature; AllFeatures sets all 32 bits, so every Has
        /// property is true for an evaluation status.
        /// </summary>
        [Flags]
        public enum Features : uint
        {
            AllFeatures = 0xFFFFFFFF,
            Calendar = 1,
            TaskList = 2,
            DiscussionBoard = 4,
            Contact = 8
        }

        /// <summary>
        /// A new instance has every flag false and no feature bits, so all Has properties are false
        /// and ApprovedForType rejects appointments and tasks.
        /// </summary>
        public class LicenseStatus
        {
            public bool NeedsActivation;
            public bool ValidLicense;
            public bool IsEvaluation;
            public bool EvaluationExpired;
            public bool IsRegistered
            {
                get { return this.ValidLicense && !this.NeedsActivation && !this.IsEvaluation; }
            }

            public bool IsActivated
            {
                get
                {
                    return this.ValidLicense && !this.NeedsActivation;
                }
            }            
            
            public int EvaluationRemainingDays;
            public string Message;
            public Features Features;

            /// <summary>
            /// True if any bit of the argument is set in Features, so a combined argument passes
            /// when just one of its bits is held.
            /// </summary>
            public bool HasFeature(Features feature)
            {
                return ((feature & this.Features) != 0);
            }

            public bool HasCalendarFeature
            {
                get
                {
                    return HasFeature(Features.Calendar);
                }
            }

            public bool HasTaskFeature
            {
                get
                {
                    return HasFeature(Features.TaskList);
                }
            }

            public bool HasDiscussionBoardFeature
            {
                get
                {
                    return HasFeature(Features.DiscussionBoard);
                }
            }

            public bool HasContactFeature
            {
                get
                {
                    return HasFeature(Features.Contact);
                }
            }
        }

        /// <summary>
        /// Packs up to four feature values into one number, value i shifted left by 8*i bits, and
        /// ignores any values beyond four. For example, [3, 0] gives 3, which holds both the
        /// Calendar and TaskList bits.
        /// </summary>
        private Features GetFeatures(IQlmLicense license)
        {
            int[] features = license.GetFeatures();

            ulong retVal = 0;
            for (int i = 0; i < Math.Min(4, features.Length); i++)
            {
                retVal |= (ulong)features[i] << (i * 8);
            }

            return (Features)retVal;
        }

        /// <summary>
        /// True when one argument's bits all lie within the other's. With a status of 6 and flag 4,
        /// 6 &amp; 4 is 4, which equals the flag, so the test passes.
        /// </summary>
        private bool IsTrue(int nVal1, int nVal2)
        {
            return ((nVal1 & nVal2) == nVal1 || (nVal1 & nVal2) == nVal2);
        }

        /// <summary>
        /// Proxy login supplied through Activate's callback; LooksValid needs only a non-empty
        /// user, so domain and password may stay empty.
        /// </summary>
        internal class ProxyCredentials
        {
            public bool LooksValid
            {
                get { return !string.IsNullOrEmpty(this.User); }
            }

            public string User = "";
            
            public string Domain = "";
            
            public string Password = "";
        }
    }
}
