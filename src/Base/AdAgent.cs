/*
 * Reads users from Active Directory and mirrors them to a remote identity service, keeping a local
 * store of what was last sent. Sync runs the pipeline in order: GetConfig loads settings,
 * GetAdUsers and GetDepartments build users keyed by distinguished name, each user gets an md5,
 * and DiffUsers compares against the store, posts the keep list and changed users, and updates the
 * store. A private monitor lets only one Sync run per agent, while InternalLock guards the Force,
 * SyncNow and LastSynced flags that the other public methods set before saving all agents.
 * Authenticate, AttemptLogin and TestCredentials check credentials against the configured
 * directory server.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Web.Hosting;
using System.Threading;
using Newtonsoft.Json;
using System.Security;
using System.DirectoryServices;
using System.Collections.Generic;
using PelviVan.Lib.Logger;
using System.Security.Cryptography;
using System.DirectoryServices.AccountManagement;
using MoreLinq;
using PelviVan.Store;

namespace PelviVan.Base
{
    public class AdAgent : Lib.Agent
    {
        /// <summary>
        /// Passed as the optional DPAPI entropy on both Protect and Unprotect, so it must stay
        /// unchanged or stored passwords can no longer be decrypted.
        /// </summary>
        [JsonIgnore]
        private static readonly byte[] Entropy =
        {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09,
        };
        [JsonIgnore]
        private readonly object _syncLock;
        /// <summary>
        /// Serialized as DPAPI ciphertext with LocalMachine scope, so a saved agent file can only
        /// be decrypted on the machine that wrote it.
        /// </summary>
        [JsonProperty]
        private byte[] _ldapPassword;
        public DateTime LastSynced;
        /// <summary>
        /// When true, Sync skips the md5 comparison, always posts the full keep list, resends every
        /// user and logs in detail; UpdateLastSynced clears it.
        /// </summary>
        public bool Force;
        /// <summary>
        /// Set by TriggerSync and cleared by UpdateLastSynced after a successful sync.
        /// </summary>
        public bool SyncNow;
        readonly AdAgentStore _agentStore;

        public string LdapPassword
        {
            // Returns an empty string rather than null when no password was ever set, which Update
            // and the sync error log rely on.
            get
            {
                return _ldapPassword != null ? 
                        Encoding.UTF8.GetString(ProtectedData.Unprotect(_ldapPassword, Entropy, DataProtectionScope.LocalMachine)) :
                        "";
            }

            set
            {
                // A null assignment is ignored and keeps the existing ciphertext.
                if (value != null)
                {
                    _ldapPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy,
                                                        DataProtectionScope.LocalMachine);
                }
            }
        }

        /// <summary>
        /// Not serialized, so it resets to MinValue whenever the agent is loaded.
        /// </summary>
        [JsonIgnore]
        public DateTime LastAttempted = DateTime.MinValue;
        /// <summary>
        /// Calls GetConfig on every read.
        /// </summary>
        public bool FullLogging => GetConfig()["debug_mode"];

        public AdAgent()
        {
            _syncLock = new object();
            ConfigEndpoint = "/api/v1/identities/{0}/";
            _agentStore = new AdAgentStore(Common.StoreManager, this);
            // A new agent starts with Force set, so its first Sync sends the full user list.
            Force = true;
        }

        /// <summary>
        /// Runs only at the end of a successful Sync, so after a failed sync Force and SyncNow stay
        /// set and the next attempt is forced again.
        /// </summary>
        public void UpdateLastSynced()
        {
            lock (InternalLock)
            {
                SyncNow = false;
                Force = false;
                LastSynced = DateTime.Now;
            }

            // Saved outside the lock, once the flags are consistent.
            Common.SaveAdAgents();
        }

        public void InitializeStore()
        {
            _agentStore.Create();
        }

        public void UpdateStore()
        {
            _agentStore.UpdateSchema();
        }

        public void DropStore()
        {
            _agentStore.Drop();
        }

        /// <summary>
        /// Copies connection settings from another agent instance; an empty LdapPassword on the
        /// source means "keep the current password", since the getter yields "" when nothing was
        /// set.
        /// </summary>
        public void Update(AdAgent adAgent)
        {
            lock (InternalLock)
            {
                Token = adAgent.Token;
                DaldatorUrl = adAgent.DaldatorUrl;
                if (adAgent.LdapPassword != "")
                {
                    LdapPassword = adAgent.LdapPassword;
                }
            }

            // Reloads configuration with the new token and URL before the agents are persisted.
            GetConfig();
            Common.SaveAdAgents();
            Common.Logger.Log("Changed LDAP password.", LogLevel.Info, new Dictionary<string, string> {
                {"Token", Token }
            });
        }

        public void ForceSync()
        {
            lock (InternalLock)
            {
                Force = true;
            }
            Common.SaveAdAgents();
        }

        public void TriggerSync()
        {
            lock (InternalLock)
            {
                SyncNow = true;
            }
            Common.SaveAdAgents();
            Common.Logger.Log("Immediate sync requested.", LogLevel.Info, new Dictionary<string, string> {
                {"Token", Token }
            });
        }

        /// <summary>
        /// Takes the sync monitor and releases it at once: failing to get it means another thread
        /// is inside Sync. Because monitors are reentrant, the thread running Sync itself would see
        /// false.
        /// </summary>
        public bool IsSyncing()
        {
            var lockTaken = false;
            try
            {
                lockTaken = Monitor.TryEnter(_syncLock);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_syncLock);
            }
            return !lockTaken;
        }

        public Dictionary<string, string> GetStatus()
        {
            return new Dictionary<string, string>
            {
                {"name", Name},
                {"status",IsSyncing() ? "In progress" : LastSynced.ToString()},
            };
        }

        public static string ParseServerUri(string url)
        {
            var parts = url.Split(new[] { "://" }, StringSplitOptions.None);
            var proto = parts.Length > 1 ? parts.First().ToUpper() : "LDAP";
            // Drops any path after the first slash, then splits host from port.
            parts = parts.Last().Split('/').First().Split(':');
            var host = parts.First();
            var port = parts.Length > 1
                ? parts[1].Split('/').First()
                : proto == "LDAPS"
                    ? "636"
                    : "389";

            return $"{proto}://{host}:{port}";
        }

        public static string HostFromUri(string url)
        {
            var parts = url.Split(new[] { "://" }, StringSplitOptions.None);
            return parts.Last().Split('/').First().Split(':').First();
        }

        /// <summary>
        /// Here username is a distinguished name; the store maps it to the logon name last seen for
        /// that user. If the cached logon fails, the current UPN or sAMAccountName is read from the
        /// directory and, when it differs, is stored and tried once more, so a renamed account
        /// still authenticates.
        /// </summary>
        public bool Authenticate(string username, string password)
        {
            var valid = false;
            var userLogon = _agentStore.GetUserLogon(username);
            var currentLogon = userLogon;
            // The directory calls run under the hosting process identity rather than the
            // request's.
            using (HostingEnvironment.Impersonate())
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, HostFromUri((string) Config["server_url"]), Config["base_dn"], ContextOptions.Negotiate, Config["username"], LdapPassword))
                {
                    valid = pc.ValidateCredentials(userLogon, password, ContextOptions.Negotiate);
                    if (!valid)
                    {
                        // Looks the user up by distinguished name with the service account
                        // credentials of the context.
                        var principal = UserPrincipal.FindByIdentity(pc, IdentityType.DistinguishedName, username);
                        // A DN missing from the directory keeps the cached logon, so the attempt
                        // simply fails.
                        currentLogon = principal?.UserPrincipalName ?? principal?.SamAccountName ?? userLogon;
                        // The retry only happens when the directory reports a different logon; an
                        // unchanged logon means the password itself was wrong.
                        if (!userLogon.Equals(currentLogon))
                        {
                            _agentStore.UpdateUserLogon(username, currentLogon);
                            valid = pc.ValidateCredentials(currentLogon, password, ContextOptions.Negotiate);
                        }
                    }
                }
            }

            Common.Logger.Log("AD authentication attempt", LogLevel.Info, new Dictionary<string, string> {
                {"Token", Token},
                {"username", username},
                {"logon", currentLogon},
                {"success", valid ? "True" : "False"}
            });
            return valid;
        }

        /// <summary>
        /// Binds to the configured server with the given credentials; reading NativeObject forces
        /// the bind, and any exception counts as a failed login.
        /// </summary>
        public bool AttemptLogin(string username, string password)
        {
            GetConfig();

            var success = false;
            var de = new DirectoryEntry(ParseServerUri((string) Config["server_url"]), username, password);
            try
            {
                var _ = de.NativeObject;
                success = true;
            }
            catch (Exception) { }
            de.Close();
            return success;
        }

        /// <summary>
        /// With no argument, tests the stored service password together with the configured service
        /// username.
        /// </summary>
        public bool TestCredentials(string password = null)
        {
            GetConfig();

            password = password ?? LdapPassword ?? "";

            var credentialsValid = AttemptLogin(Config["username"], password);
            Common.Logger.Log("Credentials validation request.", LogLevel.Info, new Dictionary<string, string>
            {
                {"Token", Token},
                {"status", credentialsValid.ToString()}
            });
            return credentialsValid;
        }

        /// <summary>
        /// Sync logic needs the distinguished name as the user key and the UPN or sAMAccountName as
        /// the logon, so these are fetched even when no mapping asks for them.
        /// </summary>
        private void AddMissingQueryFields(IList<string> queryFor)
        {
            if (!queryFor.Contains("distinguishedName"))
            {
                queryFor.Add("distinguishedName");
            }
            if (!queryFor.Contains("userPrincipalName"))
            {
                queryFor.Add("userPrincipalName");
            }
            if (!queryFor.Contains("sAMAccountName"))
            {
                queryFor.Add("sAMAccountName");
            }
        }

        /// <summary>
        /// Runs one directory search per permission group and merges results by distinguished name.
        /// A user found in several groups keeps the mapped fields from the first match, but
        /// collects every group's permission_group id and becomes admin if any group is an admin
        /// group.
        /// </summary>
        private Dictionary<string, User> GetAdUsers(IEnumerable<Dictionary<string, dynamic>> permissionGroups)
        {
            var retval = new Dictionary<string, User>();
            // Maps directory attribute (idp_field) to local field name; duplicate idp_field values
            // would make ToDictionary throw.
            var mappings = ((List<dynamic>) Config["identity_provider"]["mappings"]).ToDictionary(value => (string) value["idp_field"],
                                                                                                  value => (string) value["local_field"]);
            var queryFor = mappings.Select(v => v.Key).ToList();
            // Keyed in lower case to match the lowercase attribute names the code reads back from
            // search results.
            var inverseMappings = mappings.ToDictionary(v => v.Key.ToLower(), v => v.Value);
            //we require this entry to do biz logic
            AddMissingQueryFields(queryFor);

            foreach (var pg in permissionGroups)
            {
                var path = $"{ParseServerUri((string) Config["server_url"])}/{pg["extension"]["base_dn_suffix"] ?? ""}{Config["base_dn"]}";
                var usersFound = new List<string>();
                DirectoryEntry de = new DirectoryEntry(path, Config["username"], LdapPassword);
                // Paging lets the search return more results than a single server response holds.
                var ds = new DirectorySearcher(de) { PageSize = Common.AdPageSize };
                ds.Filter = pg["extension"]["search_query"];
                ds.PropertiesToLoad.AddRange(queryFor.ToArray());
                ds.ClientTimeout = new TimeSpan(0, 0, 30);
                using (SearchResultCollection results = ds.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        var userId = result.Properties["distinguishedName"][0].ToString();
                        usersFound.Add(userId);
                        if (!retval.ContainsKey(userId))
                        {
                            retval[userId] = new User();
                            foreach (string propName in result.Properties.PropertyNames)
                            {
                                if (inverseMappings.ContainsKey(propName))
                                {
                                    // Only the first value of a multi-valued attribute is kept.
                                    retval[userId].entry.Add(inverseMappings[propName], result.Properties[propName][0].ToString());
                                }
                            }
                        }
                        try
                        {
                            // Uses the UPN as email only when the fallback flag is on and no
                            // mapping already supplied an email; any failure here, such as a
                            // missing flag, leaves the user without it.
                            if ((bool) Config["identity_provider"]["extension"]["email_fallback"] && !retval[userId].entry.ContainsKey("email") && result.Properties["userprincipalname"].Count > 0)
                            {
                                retval[userId].entry.Add("email", result.Properties["userprincipalname"][0].ToString());
                            }
                        }
                        catch (Exception) { }
                        retval[userId].permission_group.Add((int) pg["permission_group"]);

                        if (pg["is_admin_group"])
                        {
                            retval[userId].admin = true;
                        }
                        try
                        {
                            // Prefers the UPN as logon and falls back to sAMAccountName;
                            // Authenticate later validates against this stored value.
                            retval[userId].logon = result.Properties["userprincipalname"].Count > 0
                                ? (string) result.Properties["userprincipalname"][0]
                                : (string) result.Properties["samaccountname"][0];
                        }
                        catch (Exception) { }
                    }
                }
                ds.Dispose();
                de.Dispose();
                // Per-group details are logged only for forced syncs or in debug mode.
                if (Force || FullLogging)
                {
                    Common.Logger.Log("Getting AD users from server.", LogLevel.Info, new Dictionary<string, string> {
                        {"Token", Token}
                    }, new Dictionary<string, string> {
                        { "path",  path },
                        { "query", pg["extension"]["search_query"] },
                        { "users", string.Join(",", usersFound) }
                    });
                }

            }
            return retval;
        }

        /// <summary>
        /// Adds department ids to users already found by permission groups; directory matches that
        /// are not among them are ignored, so departments never add users.
        /// </summary>
        private Dictionary<string, User> GetDepartments(Dictionary<string, User> users, IEnumerable<Dictionary<string, dynamic>> departments)
        {
            foreach (var dg in departments)
            {
                var path = $"{ParseServerUri((string) Config["server_url"])}/{dg["extension"]["base_dn_suffix"] ?? ""}{Config["base_dn"]}";
                DirectoryEntry de = new DirectoryEntry(path, Config["username"], LdapPassword);
                var ds = new DirectorySearcher(de) {PageSize = Common.AdPageSize};
                ds.Filter = dg["extension"]["search_query"];
                ds.PropertiesToLoad.AddRange(new[] {"distinguishedName"});
                using (SearchResultCollection results = ds.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        var userId = result.Properties["distinguishedName"][0].ToString();
                        if (users.ContainsKey(userId))
                        {
                            users[userId].department.Add((int) dg["department"]);
                        }
                    }
                }
                ds.Dispose();
                de.Dispose();
            }
            return users;
        }

        /// <summary>
        /// Posts the full list of AD user keys to keep; the remote service works out removals
        /// itself, and local rows are removed in batches of 50 only after it reports a true status.
        /// </summary>
        private void SendListUpdate(IEnumerable<string> toKeep, IEnumerable<string> toDelete)
        {
            var req = WebRequest.Create($"{DaldatorUrl}/api/v1/identities/{Token}/users/sync/");
            req.Method = "POST";
            req.ContentType = "application/json";
            using (var writer = new StreamWriter(req.GetRequestStream()))
            {
                writer.Write(JsonConvert.SerializeObject(new Dictionary<string, dynamic> { { "keep", toKeep } }));
                writer.Flush();
            }
            var resp = req.GetResponse();
            using (StreamReader responseReader = new StreamReader(resp.GetResponseStream()))
            {
                var jsonResp = responseReader.ReadToEnd();
                if (JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonResp)["status"])
                {
                    foreach (var chunk in toDelete.Batch(50))
                    {
                        var users = chunk.ToList();
                        try
                        {
                            // A failing batch is logged and skipped so later batches are still
                            // removed.
                            _agentStore.RemoveUsers(users);
                        }
                        catch (Exception e)
                        {
                            Common.Logger.FromException(e, LogLevel.Error, null, new Dictionary<string, string> {
                                {"users", string.Join(", ", users)},
                                {"Token", Token}
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts up to 20 users for update and returns the keys not confirmed. Every key starts as
        /// failed and is removed only when the response lists it as updated and the local store
        /// write succeeds.
        /// </summary>
        private IEnumerable<string> SendChunk(Dictionary<string, User> chunk)
        {
            var failed = chunk.Select(v => v.Key).ToList();
            var req = WebRequest.Create($"{DaldatorUrl}/api/v1/identities/{Token}/users/sync/");
            req.Method = "POST";
            req.ContentType = "application/json";
            using (var writer = new StreamWriter(req.GetRequestStream()))
            {
                writer.Write(JsonConvert.SerializeObject(new Dictionary<string, dynamic> { { "update", chunk } }));
                writer.Flush();
            }
            try
            {
                var resp = req.GetResponse();
                using (StreamReader responseReader = new StreamReader(resp.GetResponseStream()))
                {
                    var jsonResp = responseReader.ReadToEnd();
                    var respData = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonResp);
                    if (respData["status"])
                    {
                        foreach (string id in respData["updated"])
                        {
                            try
                            {
                                _agentStore.CreateUpdateUser(id, chunk[id]);
                                failed.Remove(id);
                            }
                            catch (Exception e)
                            {
                                Common.Logger.FromException(e, LogLevel.Error, new Dictionary<string, string> {
                                    {"user", id},
                                    {"Token", Token}
                                });
                                // Rethrowing reaches the outer handler, so ids after the failing
                                // one in "updated" stay in the failed list too.
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Logger.FromException(e, LogLevel.Error, new Dictionary<string, string> {
                    {"Token", Token}
                });
            }
            return failed;
        }

        /// <summary>
        /// Returns keys to keep, keys sent successfully and keys that failed. Without Force, stored
        /// users whose md5 matches are removed from the caller's dictionary, and stored names
        /// absent from the directory go to toDelete, detected by the KeyNotFoundException on
        /// lookup.
        /// </summary>
        private Tuple<List<string>, List<string>, List<string>> DiffUsers(Dictionary<string, User> users)
        {
            var toKeep = users.Keys.ToList();
            var toDelete = new List<string>();
            var failed = new List<string>();
            if (!Force)
            {
                var existingUsers = _agentStore.GetUsers();
                foreach (var record in existingUsers)
                {
                    try
                    {
                        if (users[record["name"]].md5.Equals(record["md5"]))
                        {
                            users.Remove(record["name"]);
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        toDelete.Add(record["name"]);
                    }
                }
            }
            // The keep list is posted only on a forced sync or when someone left the directory,
            // not when users merely changed.
            if (Force || toDelete.Count > 0)
            {
                if (Force || FullLogging)
                {
                    Common.Logger.Log("Sending AD users update to daldator core.", LogLevel.Info, new Dictionary<string, string> {
                        {"Token", Token}
                    }, new Dictionary<string, string> {
                        {"keeping", string.Join(",", toKeep)},
                        {"deleting", string.Join(",", toDelete)}
                    });
                }
                SendListUpdate(toKeep, toDelete);
            }

            if (users.Count > 0)
            {
                // Whatever remains is new or changed; it goes out in batches of 20 so one failing
                // request costs at most 20 users.
                var chunks = users.Batch(20).Select(c => c.ToDictionary(v => v.Key, v => v.Value)).ToList();
                foreach (var chunk in chunks)
                {
                    failed.AddRange(SendChunk(chunk));
                }
            }
            // Users neither unchanged nor failed were confirmed by the remote service.
            return Tuple.Create(toKeep, users.Where(v => !failed.Contains(v.Key)).Select(v => v.Key).ToList(), failed);
        }

        /// <summary>
        /// Non-blocking: if another thread holds the sync monitor, this call returns at once
        /// without queuing another sync.
        /// </summary>
        public void Sync()
        {
            var lockTaken = Monitor.TryEnter(_syncLock);
            if (!lockTaken)
            {
                return;
            }
            Common.Logger.Log("Sync process starting.", LogLevel.Info, new Dictionary<string, string> {
                {"Token", Token},
                {"force", Force.ToString()}
            });
            // Recorded before loading configuration, so it reflects attempts that fail early too.
            LastAttempted = DateTime.Now;
            try
            {
                GetConfig();
            }
            catch (Exception)
            {
                // A configuration failure releases the monitor and returns without logging or
                // updating LastSynced.
                Monitor.Exit(_syncLock);
                return;
            }
            try
            {
                // get mapped local fields
                string[] fieldsMapping = ((List<dynamic>)Config["identity_provider"]["mappings"]).Select(value => (string)value["local_field"]).ToArray();
                // get relevant users from ad
                var users = GetAdUsers(((List<dynamic>)Config["identity_provider"]["permission_groups"]).Select(v => (Dictionary<string, dynamic>)v).ToList());

                users = GetDepartments(users, ((List<dynamic>)Config["identity_provider"]["departments"]).Select(v => (Dictionary<string, dynamic>)v).ToList());

                // update md5 for users
                foreach (var userPair in users)
                {
                    // The md5 is calculated over the mapped local fields only, and DiffUsers
                    // compares it with the stored value.
                    userPair.Value.CalculateMd5(fieldsMapping);
                }
                // compare users between ldap and the local store, send changes
                // DiffUsers returns the users that failed to update
                var diffReport = DiffUsers(users);
                var failed = diffReport.Item3;
                // log failed users
                if (failed.Count > 0)
                {
                    IEnumerable<string> failedReport;
                    try
                    {
                        // Forced or debug runs list the failed users' field values; otherwise only
                        // their keys.
                        failedReport = (Force || FullLogging)
                        ? users.Where(i => failed.Contains(i.Key))
                              .Select(i => string.Join(";", i.Value.entry.Select(x => (x.Key + "=" + x.Value))))
                        : failed;
                    }
                    catch (Exception ex)
                    {
                        Common.Logger.FromException(ex, LogLevel.Error, new Dictionary<string, string> {
                            {"Token", Token}
                        });
                        failedReport = failed;
                    }

                    Common.Logger.Log("Failed to update following users while syncing.", LogLevel.Warning, new Dictionary<string, string> {
                        {"Token", Token}
                    }, new Dictionary<string, string> {
                        {"users", string.Join(" && ", failedReport)}
                    });
                }

                // record last sync time
                UpdateLastSynced();

                Common.Logger.Log("Sync process finished successfully.", LogLevel.Info, new Dictionary<string, string> {
                    {"Token", Token},
                    {"force", Force.ToString()}
                });
            }
            catch (Exception e)
            {
                Common.Logger.Log("Unable to perform AD sync.", LogLevel.Error, new Dictionary<string, string> {
                    {"Token", Token},
                    {"server", ParseServerUri(Config["server_url"])},
                    {"username", Config["username"]},
                    {"password_set", LdapPassword != "" ? "True" : "False"},
                    {"exception", e.GetType().ToString()}
                }, new Dictionary<string, string>
                {
                    {"exception_stacktrace", e.StackTrace},
                    {"exception_source", e.Source},
                    {"exception_message", e.Message},
                });
            }
            finally
            {
                // Releases the monitor on every path past configuration loading, including
                // failures inside the pipeline.
                Monitor.Exit(_syncLock);
            }
        }
    }
}
