/*
 * Gives the add-in transaction helpers over its LiteOh context and a lazily created connection
 * agent whose credential events it answers. Credential caches are kept per realm name under one
 * lock. Credential prompts are sent to the main thread under a second lock. For HTTP
 * authentication it first tries credentials stored in CredMan under a target name built from the
 * realm. Failing that, it shows a credentials dialog and can save the entry. For portal
 * authentication it shows a login form and keeps that form's cookies. GetSiteUsers queries site
 * users through the same agent.
 */
using System;
using System.Linq;
using Obvirio.Telvivex.DA;
using System.Collections.Generic;
using Obvirio.Telvivex.OutlookSupport;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.Component;
using Obvirio.Telvivex.RemoteAccess.SP;
using System.Net;
using Obvirio.Telvivex.Util.Credential;
using System.Text.RegularExpressions;
using Obvirio.Telvivex.UI;
using System.Windows.Forms;

namespace Obvirio.Telvivex
{
    class ShadowAccess : IAtomicTxProvider
    {
        readonly ILogger log = LogManager.Create(typeof(ShadowAccess));

        readonly LiteOh ohContext;

        /// <summary>
        /// Stays null until ConnectionAgent is first read.
        /// </summary>
        Obvirio.Telvivex.RemoteAccess.ConnAgent agent;

        public ShadowAccess(LiteOh ohContext)
        {
            this.ohContext = ohContext;
        }

        ILogger Log { get { return log; } }

        NameSpace Session { get { return AddinModule.Active.Session; } }

        SchemaSync SchemaSync { get { return AddinModule.Active.SchemaSync; } }

        ISyncContext OutlookContext { get { return AddinModule.Active.OutlookContext; } }

        Microsoft.Office.Interop.Outlook.Application OutlookApp { get { return AddinModule.Active.OutlookApp; } }

        #region IAtomicTxProvider implementation

        /// <summary>
        /// Runs the action inside a LiteOh transaction context opened with TransactionOptions.None.
        /// The action receives the context and its transaction options bundled as an AtomicTx, and
        /// its result is passed back.
        /// </summary>
        public T AtomicTx<T>(Func<IAtomicTx, T> action)
        {
            return ohContext.UseTransactionContext(TransactionOptions.None, (opt) =>
            {
                var atx = new AtomicTx()
                {
                    Oh = ohContext,
                    Tx = opt,
                };
                return action(atx);
            });
        }

        public void AtomicTx(Action<IAtomicTx> action)
        {
            // The void overload reuses the generic one by returning a discarded null.
            AtomicTx<object>((atx) =>
            {
                action(atx);
                return null;
            });
        }

        public void ForceUpdateSchema(SourceController sc)
        {
            var schemaSync = AddinModule.Active.SchemaSync;
            // The schema is updated before the lookup data for the same source controller.
            schemaSync.ForceUpdateSchema(sc);
            schemaSync.ForceUpdateLookup(sc);
        }

        #endregion

        #region Web connection agent

        public RemoteAccess.ConnAgent ConnectionAgent
        {
            get
            {
                // Both event handlers are attached once, when the agent is created.
                if (agent == null)
                {
                    agent = new Obvirio.Telvivex.RemoteAccess.ConnAgent();
                    agent.GetAuthCache += agent_GetCredentialCache;
                    agent.GetCredentials += agent_GetCredentials;
                }
                return agent;
            }
        }

        readonly object _credentialLock = new object();

        /// <summary>
        /// Cache fetches and credential prompts use separate locks, so a thread waiting on a user
        /// prompt does not block cache lookups.
        /// </summary>
        readonly object _credentialRequestLock = new object();

        /// <summary>
        /// Keyed by the key of the last entry in the resource's AuthRealm.Realms.
        /// </summary>
        readonly IDictionary<string, RemoteAccess.ConnAuthCache> credentialCaches = new Dictionary<string, RemoteAccess.ConnAuthCache>();

        RemoteAccess.ConnAuthCache agent_GetCredentialCache(RemoteAccess.ConnAgent sender, RemoteAccess.ConnAgent.GetCredentialCacheEventArgs args)
        {
            lock (_credentialLock)
            {
                var realmName = args.Resource.AuthRealm.Realms.Last().Key;
                Log.Verbose("Fetching credential cache: realm='{0}'", realmName);

                // An empty realm name gets no cache and returns null. Otherwise the same name
                // always gets back the same cache instance.
                if (!string.IsNullOrEmpty(realmName))
                {
                    RemoteAccess.ConnAuthCache result;
                    if (!credentialCaches.TryGetValue(realmName, out result))
                    {
                        Log.Verbose("Created new credential cache: realm='{0}'", realmName);
                        result = new RemoteAccess.ConnAuthCache();
                        credentialCaches[realmName] = result;
                    }

                    return result;
                }
                else
                {
                    return null;
                }
            }
        }

        void agent_GetCredentials(RemoteAccess.ConnAgent sender, RemoteAccess.ConnAgent.GetCredentialsEventArgs args)
        {
            // The lock is held across the Send call, so a second credential request waits until
            // the first Send returns.
            lock (_credentialRequestLock)
            {
                // Jump to the main thread
                OutlookContext.Send(() => { GetCredentials(sender, args); });
            }
        }

        NetworkCredential BuildCredentials(string username, string password)
        {
            var match = Regex.Match(username, @"^(?<domain>.+?)\\(?<name>.+)$");
            if (match.Success)
            {
                return new NetworkCredential()
                {
                    Domain = match.Groups["domain"].Value,
                    UserName = match.Groups["name"].Value,
                    Password = password,
                };
            }
            else
            {
                return new NetworkCredential()
                {
                    UserName = username,
                    Password = password,
                };
            }
        }

        /// <summary>
        /// Uses the first realm's URI. Its non-empty path segments are reversed and joined with
        /// dots after the fixed prefix, so path "/sites/team" on host "srv" gives
        /// "(team.sites@srv)". With no path segments only the host appears.
        /// </summary>
        string RealmToTargetName(RemoteAccess.IAuthRealm realm)
        {
            var leafUri = realm.Realms.First().Value;

            var path = leafUri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
            var host = leafUri.GetComponents(UriComponents.Host, UriFormat.Unescaped);

            var pathParts = path.Split('/');
            var formedPathParts = pathParts.Where(p => !string.IsNullOrEmpty(p)); 
            if (formedPathParts.Any())
            {
                return string.Format("ProperSync ({0}@{1})", string.Join(".", formedPathParts.Reverse().ToArray()), host);
            }
            else
            {
                return string.Format("ProperSync ({0})", host);
            }
        }

        /// <summary>
        /// Returns null when nothing is stored. The stored user name goes through BuildCredentials,
        /// so a "domain\name" entry is split again.
        /// </summary>
        NetworkCredential LoadCredentials(string authTarget)
        {
            var fetch = CredMan.ReadGenericCred(authTarget);
            if (fetch != null)
            {
                var cred = fetch.Value;
                var username = cred.UserName;
                var password = cred.TextCredential;
                return BuildCredentials(username, password);
            }
            else
            {
                return null;
            }
        }

        bool SaveCredentials(string authTarget, NetworkCredential networkCreds, string secret)
        {
            var userName = !string.IsNullOrEmpty(networkCreds.Domain) ? networkCreds.Domain + "\\" + networkCreds.UserName : networkCreds.UserName;

            var order = new[] { CredMan.CRED_PERSIST.LOCAL_MACHINE, CredMan.CRED_PERSIST.SESSION }; 
            foreach (var persist in order)
            {
                var cred = new CredMan.Credential()
                {
                    Type = CredMan.CRED_TYPE.GENERIC,
                    Persist = persist,
                    TargetName = authTarget,
                    UserName = userName,
                    TextCredential = secret,
                };
                try
                {
                    CredMan.WriteCredential(cred);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning("Could not save credentials with {0} persistence", ex,
                                Enum.GetName(typeof(CredMan.CRED_PERSIST), cred.Persist));
                    continue;
                }
            }
            return false;
        }

        void GetCredentials(RemoteAccess.ConnAgent sender, RemoteAccess.ConnAgent.GetCredentialsEventArgs args)
        {
            // Any HTTPAuth flag means a local prompt. Otherwise a login portal is required, and
            // having neither throws.
            if ((args.AuthType & RemoteAccess.ConnAgent.GetCredentialsEventArgs.AuthTypes.HTTPAuth) != RemoteAccess.ConnAgent.GetCredentialsEventArgs.AuthTypes.None)
            {
                GetLocalCredentials(args);
            }
            else
            {
                // remote auth type
                if (args.LoginPortal != null)
                {
                    GetPortalCredentials(args);
                }
                else
                {
                    throw new Exception(Common.InternalError);
                }
            }
        }

        void GetLocalCredentials(RemoteAccess.ConnAgent.GetCredentialsEventArgs args)
        {
            var resource = args.Resource;
            var realm = resource.AuthRealm;
            Log.Verbose("Asking for local credentials: realms='{0}'", string.Join("', '", realm.Realms.Select(r => r.Key).ToArray()));

            var authTarget = RealmToTargetName(realm);

            #region Use stored credentials instead

            try
            {
                // Stored credentials are used only when the cache is still empty. A later request
                // for the same realm, after stored credentials were already placed there, skips
                // them and goes to the dialog. Load errors are only logged and also fall through
                // to the dialog.
                if (args.CredentialCache.Credentials == null)
                {
                    var loadedCreds = LoadCredentials(authTarget);
                    if (loadedCreds != null)
                    {
                        args.CredentialCache.Credentials = loadedCreds;
                        Log.Verbose("Using saved credentials: target={0}", authTarget);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Failed to load saved credentials: target={0}", ex, authTarget);
            }

            #endregion

            var resourceHost = realm.Realms.First().Value.GetComponents(UriComponents.Host, UriFormat.Unescaped);
            var credentialsDialog = new CredentialsDialog(resourceHost);

            var windowMessageDisplayBaseUri = resource.BaseUri.GetLeftPart(UriPartial.Path);
            const int MessageLength = 100;
            const string ellipsis = "...";
            // Keeps the text at 100 characters or fewer. A 150-character URI longer than 97
            // characters is shown as "..." plus its rightmost 97 characters, exactly 100 in total.
            if (windowMessageDisplayBaseUri.Length > MessageLength - ellipsis.Length)
            {
                credentialsDialog.Message = "..." + StringUtil.TakeRightmost(windowMessageDisplayBaseUri, MessageLength - ellipsis.Length);
            }
            else
            {
                credentialsDialog.Message = windowMessageDisplayBaseUri;
            }
            // Finding the owner window needs user32; without it the dialog opens unowned.
            var parentHandle = IntPtr.Zero;
            try { parentHandle = new OutlookWin32Window(OutlookApp.ActiveWindow()).Handle; }
            catch (Exception ex) { Log.Warning("No owner window for the credentials dialog", ex); }
            var credsOutcome = credentialsDialog.ShowDialog(parentHandle);

            // On OK the credentials go into the cache, and they are saved only if the box was
            // checked. The save result is ignored. Any other outcome marks the request as refused.
            if (credsOutcome == DialogResult.OK)
            {
                var networkCreds = BuildCredentials(credentialsDialog.Name, credentialsDialog.Password);
                args.CredentialCache.Credentials = networkCreds;

                if (credentialsDialog.SaveChecked)
                {
                    SaveCredentials(authTarget, networkCreds, credentialsDialog.Password);
                }
            }
            else
            {
                args.RefusesToAuthenticate = true;
            }
        }

        void GetPortalCredentials(RemoteAccess.ConnAgent.GetCredentialsEventArgs args)
        {
            var realm = args.Resource.AuthRealm;
            Log.Verbose("Asking for portal credentials: portal='{0}' realms='{1}'", args.LoginPortal,
                        string.Join("', '", realm.Realms.Select(r => r.Key).ToArray()));
            
            // The form is titled with the last realm's key and is loaded from the portal before it
            // is shown modally.
            var login = new FBALoginPortal();
            var realmName = args.Resource.AuthRealm.Realms.Last().Key;
            login.ResourceTitle = realmName;
            login.GetAuth(args.LoginPortal);
            login.ShowDialog();
            
            var loginOutcome = login.DialogResult;

            if (loginOutcome == DialogResult.OK)
            {
                if (args.CredentialCache.Cookies != null)
                {
                    // An unchanged FedAuth cookie value sets NoClientAuthChange. Either way, the
                    // cookies from the login form replace the cached ones.
                    Cookie oldCookie = args.CredentialCache.Cookies["FedAuth"],
                    newCookie = login.Cookies["FedAuth"];
                    if (oldCookie != null && newCookie != null && oldCookie.Value == newCookie.Value)
                        args.NoClientAuthChange = true;   
                }

                args.CredentialCache.Cookies = login.Cookies;
            }
            else
            {
                args.RefusesToAuthenticate = true;
            }
        }
        #endregion

        /// <summary>
        /// The ItemAccess is built over ConnectionAgent, so authentication prompts during the query
        /// go through the handlers above. siteUrl must be an absolute URI, or the Uri constructor
        /// throws.
        /// </summary>
        public IEnumerable<User> GetSiteUsers(string siteUrl, int scopeId)
        {
            if (scopeId == 0)
            {
                var uri = new Uri(siteUrl);
                var itemAccess = new RemoteAccess.SP.ItemAccess(ConnectionAgent);
                var siteInfo = ConnectionInfo.SiteInfo(uri);

                return itemAccess.GetUsersForSite(siteInfo);
            }
            else
            {
                var uri = new Uri(siteUrl);
                var itemAccess = new RemoteAccess.SP.ItemAccess(ConnectionAgent);
                var siteInfo = ConnectionInfo.SiteInfo(uri);

                return itemAccess.GetUsersForSite(siteInfo);
            }
        }

    }

}
