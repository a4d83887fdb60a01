/*
 * Runs the commit phase of the configuration wizard. Execute walks a fixed sequence: read the
 * domain table, normalize and check the service account, point the Windows service at that
 * account, and grant the dcagent_services group access to the install tree, registry key and
 * service. It then saves the configuration, sets the work-allocation signal and starts the
 * service. The steps share private fields: readDomainTable sets _usingFakeDomain for
 * validateServiceAccount, which sets _normalizedServiceAccount for initializeServiceAccount, so
 * the order in Execute matters. Problems a person can fix later set _manualSetupRequired and let
 * the sequence go on, while hard failures return false and stop it.
 */
using System;
using LibDcAgent;

namespace ConfigWiz
{
    /// <summary>
    /// The public read-only properties report the outcome of Execute; no flag is reset when Execute
    /// starts, so a second call on the same instance begins with the values the first call left.
    /// </summary>
    public class CommitConfig
    {
        public TeamConfig Config
        {
            get { return _cfg; }
            set { _cfg = value; }
        }
        private TeamConfig _cfg;

        /// <summary>
        /// Assigned only when the domain table cannot be read; every other failure leaves it at its
        /// previous value.
        /// </summary>
        private WizFSM.State _failedState;
        public WizFSM.State FailedState { get { return _failedState; } }

        /// <summary>
        /// Holds the formatted text of the most recent Error-level message passed to log, for the
        /// caller to show after a failure.
        /// </summary>
        private string _errMsg;
        public string ErrorMsg { get { return _errMsg; } }

        private bool _serviceStarted;
        public bool ServiceStarted { get { return _serviceStarted; } }


        /// <summary>
        /// Set by any step that hits a problem a person can correct afterwards; when true, Execute
        /// does not start the service and reports that manual steps remain.
        /// </summary>
        private bool _manualSetupRequired;
        public bool ManualSetupRequired { get { return _manualSetupRequired; } }

        public event ProgressHandler ProgressMessage;

        public delegate void ProgressHandler(object sender, ProgressArgs e);

        public class ProgressArgs : EventArgs
        {
            public string Message;
            public TraceHelp.TraceLevel Level;
        }

        /// <summary>
        /// One ProgressArgs object is reused for every event, so a handler that keeps a reference
        /// sees its Message and Level overwritten by the next log call.
        /// </summary>
        ProgressArgs _progressArgs = new ProgressArgs();

        /// <summary>
        /// Formats msg with vargs through string.Format, keeps it as ErrorMsg when the level equals
        /// TraceLevel.Error, raises ProgressMessage when there is a subscriber, and writes it to
        /// the debug output.
        /// </summary>
        private void log(int level, string msg, params object[] vargs)
        {
            msg = string.Format(msg, vargs);

            if (level == (int)TraceHelp.TraceLevel.Error)
                _errMsg = msg;

            // raise progress event
            if (ProgressMessage != null)
            {
                _progressArgs.Message = msg;
                _progressArgs.Level = (TraceHelp.TraceLevel)level;
                ProgressMessage(this, _progressArgs);
            }

            System.Diagnostics.Debug.WriteLine(msg);
        }

        /// <summary>
        /// Set by readDomainTable only when it fabricates a domain from the registry setting, and
        /// read by validateServiceAccount to skip the account checks.
        /// </summary>
        private bool _usingFakeDomain;
        /// <summary>
        /// The NETBIOS\USER form produced by validateServiceAccount, or the literal cached name on
        /// the fake-domain path; initializeServiceAccount writes it into the service configuration.
        /// </summary>
        private string _normalizedServiceAccount;

        /// <summary>
        /// Returns false at the first step that fails hard, and true otherwise, even when manual
        /// setup remains. With preserveConfigFile true, the domain table is not re-read and the
        /// configuration is not saved, so the configuration as loaded is used.
        /// </summary>
        public bool Execute(bool preserveConfigFile)
        {
            //init version info...
            initVersion();

            // Only this failure sets FailedState, pointing the wizard back at the account setup
            // state.
            if (!preserveConfigFile && !readDomainTable())
            {
                _failedState = WizFSM.State.PendingAccountSetup;
                return false;
            }

            // Must run before initializeServiceAccount, which reads the normalized account name
            // this step produces.
            if (!validateServiceAccount())
                return false;

            if (!initializeServiceAccount())
                return false;

            if (!adjustACLs())
                return false;

            // Saving comes after the account and ACL steps, so a failure in any of them returns
            // before the file is written.
            if (!preserveConfigFile)
            {
                log((int)TraceHelp.TraceLevel.Info, "Saving configuration file {0}", Program.WorkingConfig.ConfigPath);
                Program.WorkingConfig.Save();
            }

            log((int)TraceHelp.TraceLevel.Info, "Enabling global work allocation");
            // The work-allocation signal is set whether or not manual setup remains, and before
            // any attempt to start the service.
            new DCA_Registry().GlobalWorkAllocSignal = DCA_Registry.GWA_Type.GO;

            // With manual setup pending, the service is not started and ServiceStarted stays
            // false.
            if (!_manualSetupRequired)
            {
                log((int)TraceHelp.TraceLevel.Info, "Starting service...");
                if (!startService())
                    return false;
                log((int)TraceHelp.TraceLevel.Info, "Service started successfully, configuration completed.");
                _serviceStarted = true;
            }
            else
            {
                log((int)TraceHelp.TraceLevel.Info, "Wizard complete; some manual steps must be performed before starting the 8e6DCAgent service.");
            }

            log((int)TraceHelp.TraceLevel.Info, "======================================================");
            return true;
        }

        /// <summary>
        /// Only logs the OS version string at Info level; no version check is made.
        /// </summary>
        private void initVersion()
        {
            string osVersion = Environment.OSVersion.ToString();
            log((int)TraceHelp.TraceLevel.Info, "OS Version is {0}", osVersion);

        }

        /// <summary>
        /// Starts the service synchronously; any exception from StartSync becomes two error
        /// messages and a false result, so Execute returns before ServiceStarted is set.
        /// </summary>
        private bool startService()
        {
            // start the service
            DcAgentServiceControl ctrl = new DcAgentServiceControl();
            try
            {
                ctrl.StartSync();
            }
            catch (System.Exception ex)
            {
                log ((int)TraceHelp.TraceLevel.Error, "Error starting service: " + ex.Message);
                log ((int)TraceHelp.TraceLevel.Error, "Check the Windows System event log for error details from the Service Control Manager");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refreshes the domain list in Program.WorkingConfig, then either falls back to a
        /// registry-defined domain when none was found or enables one real domain. Returns false
        /// only when the list is empty and no fallback name is configured.
        /// </summary>
        private bool readDomainTable()
        {
            log((int)TraceHelp.TraceLevel.Info, "Reading Active Directory domain tree...");

            DomainConfigLoader.UpdateTeamDomains(Program.WorkingConfig);

            // A bit of a hack; if no domains are returned, use the fake domain setting.
            DomainList domains = Program.WorkingConfig.Domains;
            if (domains.Count == 0)
            {
                // Stays empty when the registry key or its FakeDomain value is missing, which
                // leads to the fatal branch below.
                string fakeDomain = "";
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\8e6DCAgent");
                if (rk != null)
                {
                    fakeDomain = (string)rk.GetValue("FakeDomain", "");
                    if (fakeDomain.Length > 0)
                    {
                        // fabricate a domain trust object...
                        LibDcAgent.ADHelp.DS_DOMAIN_TRUSTS trust = new ADHelp.DS_DOMAIN_TRUSTS();
                        // For a setting value V, the fabricated DNS name is V with ".com" appended
                        // and the NetBIOS name is V itself; the new domain's only controller is
                        // this machine's name.
                        trust.DnsDomainName = fakeDomain + ".com";
                        trust.DomainGuid = Guid.NewGuid();
                        trust.NetbiosDomainName = fakeDomain;
                        // and add a domain config structure to the domain list for this object...
                        domains.Add(new DomainCfg(trust.DnsDomainName, trust.NetbiosDomainName, null, new String[] { System.Environment.MachineName } ));
                        // Makes validateServiceAccount skip the domain-based account checks, since
                        // this domain cannot be queried.
                        _usingFakeDomain = true;                        
                    }
                    rk.Close();
                }

                if (fakeDomain.Length == 0)
                {
                    log((int)TraceHelp.TraceLevel.Error, "FATAL ERROR: Unable to retrieve domains, aborting.");
                    return false;
                }
                else
                {
                    log((int)TraceHelp.TraceLevel.Warning, "WARNING: Fake domain {0} generated from HKLM\\Software\\8e6DCAgent~FakeDomain setting", fakeDomain);
                    
                }
           }
            else
            {
                // Check for a domain match...
                DomainCfg domainCfg = domains.FindByName(Environment.UserDomainName);
                // The running user's domain is preferred; without a match, index 0 is taken, and
                // the list is known to be non-empty in this branch.
                if (domainCfg == null)
                {
                    // Issue #42107: Changing the order domain selection so that the first domain returned is the one to pick.  This is more consistent with the behavior of the IPAuthProvider.
                    domainCfg = domains[0];  
                }
                // Only the chosen domain is enabled here; the others keep their current Enabled
                // value.
                domainCfg.Enabled = true;

                // Issue #42325 complains about lacking validation while specifying an empty DC list...
                // We still need to see if its empty, so that we can request that it be manually set.
                if (domainCfg.DCs.Count == 0)
                {
                    // An empty controller list does not fail the step; it only flags manual setup,
                    // so the service is not started.
                    log((int)TraceHelp.TraceLevel.Info, "MANUAL ACTION REQUIRED: Add the Domain Controllers for domain '{0}' to dcagent.config", domainCfg.NetbiosName);
                    _manualSetupRequired = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Derives a NETBIOS\USER account name, grants it the service logon right, and checks
        /// through a service logon that it belongs to a dcagent_services group. Problems found
        /// after parsing set manual setup instead of failing, so this method never returns false.
        /// </summary>
        private bool validateServiceAccount()
        {
            if (_usingFakeDomain)
            {
                // short-circuit processing…
                _normalizedServiceAccount = Program.StateCache.GetSafeItem("ServiceAccountName") as string;
                log((int)TraceHelp.TraceLevel.Info, "Skipping service account validation; fake domain in use.  Literal account name {0} will be applied.", _normalizedServiceAccount);

                return true;
            }

            // The (bool) cast needs ServiceAccountNoChanges in the state cache; GetSafeItem
            // returns null for a missing key, and unboxing null throws.
            if ((bool)Program.StateCache.GetSafeItem("ServiceAccountNoChanges"))
            {
                log((int)TraceHelp.TraceLevel.Info, "Skipping service account changes");
                return true;
            }

            string accountName = Program.StateCache.GetSafeItem("ServiceAccountName") as string;
            string password = Program.StateCache.GetSafeItem("ServiceAccountPassword") as string;
            
            // split account name into domain and user.
            string user, domain, netbios;
            netbios = Environment.UserDomainName;
            // For "corp\svc", the NetBIOS name is CORP, the DNS name comes from
            // ADHelp.GetDNS_DomainName("CORP") and the user is SVC, giving CORP\SVC.
            if (accountName.Contains("\\"))
            {
                string[] wordsIn = accountName.Split('\\');
                domain = wordsIn[0].ToUpper();
                try
                {
                    // netbios is set before the lookup, so it holds the NetBIOS form even when the
                    // lookup throws.
                    netbios = domain;
                    domain = ADHelp.GetDNS_DomainName(domain).ToUpper();
                }
                catch (Exception ex)
                {
                    log((int)TraceHelp.TraceLevel.Error, "Error mapping Netbios domain {0} to DNS:" + ex.Message, domain);
                    log((int)TraceHelp.TraceLevel.Error, "MANUAL ACTION REQUIRED: Correct DNS or domain setup and then re-run configuration wizard");
                    _manualSetupRequired = true;
                    // A failed DNS mapping ends validation early with true, skipping both the
                    // privilege grant and the group check.
                    return true;
                }
                user = wordsIn[1].ToUpper();
            }
            else
            {
                // A name without a backslash is read as user@domain: "svc@dom" gives domain DOM,
                // user SVC and a NetBIOS name from NormalizeDomainName. A name with no '@' either
                // splits into one element, and wordsIn[1] throws.
                string[] wordsIn = accountName.Split('@');
                domain = wordsIn[1].ToUpper();
                netbios = Program.WorkingConfig.Domains.NormalizeDomainName(domain);
                user = wordsIn[0].ToUpper();
            }

            _normalizedServiceAccount = netbios + "\\" + user;

            log((int)TraceHelp.TraceLevel.Info, "Normalized service account is {0}", _normalizedServiceAccount);

            // Assign the service logon right…
            log((int)TraceHelp.TraceLevel.Info, "Granting logon-as-service right to service account.");
            try
            {
                LibCpp.Security sec = new LibCpp.Security();
                // SeServiceLogonRight is the Windows right an account needs to run as a service.
                sec.AddPrivilegeToAccount(_normalizedServiceAccount, "SeServiceLogonRight", null);
            }
            catch (Exception ex)
            {
                log((int)TraceHelp.TraceLevel.Error, "Error granting logon-as-service privilege: {0}", ex.Message);
                log((int)TraceHelp.TraceLevel.Error, "MANUAL SETUP REQUIRED: Recheck user domain, account name, and password.");
                _manualSetupRequired = true;
            }

            // verify the account membership in the dcagent_services group…
            try
            {
                // A service-type logon succeeds only with the right password and the
                // logon-as-service right granted above, so this also tests the previous step.
                using (Impersonator imp = new Impersonator(user, netbios, password, Impersonator.LogonType.LOGON32_LOGON_SERVICE))
                {
                try
                {
                    // and if successful enumerate the groups (needs AD access)…
                    System.Security.Principal.WindowsIdentity identity = imp.Identity;
                    bool member = false;
                    // Each group SID in the logon token is translated to a DOMAIN\name account; a
                    // SID that cannot be translated throws, and the inner catch reports it like a
                    // missing membership.
                    foreach (System.Security.Principal.IdentityReference r in identity.Groups)
                    {
                        System.Security.Principal.SecurityIdentifier sid = r as System.Security.Principal.SecurityIdentifier;
                        System.Security.Principal.NTAccount acct = sid.Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount;
                        // Only the part after the backslash is compared, so a dcagent_services
                        // group in any domain matches; when the group is not found, the catch
                        // below logs it and marks manual setup.
                        if (acct.Value.Contains("\\") && acct.Value.Split('\\')[1] == "dcagent_services")
                        {
                            log((int)TraceHelp.TraceLevel.Info, "{0} IS a member of the dcagent_services group.", _normalizedServiceAccount);
                            member = true;
                            break;
                        }
                    }
                    if (!member)
                        throw new Exception(_normalizedServiceAccount + " is not a member of the dcagent_services group.");
                }
                catch (Exception ex)
                {
                    // Reaching here means the logon itself worked, so only the membership is left
                    // for manual checking.
                    log((int)TraceHelp.TraceLevel.Error, ex.Message);
                    log((int)TraceHelp.TraceLevel.Error, "MANUAL ACTION REQUIRED: Validate that {0}\\{1} is a member of the {0}\\dcagent_services group", netbios, user);
                    _manualSetupRequired = true;
                }
                }
            }
            catch (System.ComponentModel.Win32Exception wx)
            {
                // this exception came from the Impersonator LOGON32_LOGON_SERVICE, FAIL
                log((int)TraceHelp.TraceLevel.Error, wx.Message);  // (raise exception from failed impersonation)
                log((int)TraceHelp.TraceLevel.Error, "ERROR: Login failure for account {0}\\{1}.  Please recheck username and password.", netbios, user);
                log((int)TraceHelp.TraceLevel.Error, "MANUAL ACTION REQUIRED: Verify that {0} is a member of the {1}\\dcagent_services group", _normalizedServiceAccount, netbios);
                _manualSetupRequired = true;
            }

            return true;
        }

        /// <summary>
        /// Stops the service and sets its logon account to the normalized name with the cached
        /// password. A missing service is the only hard failure; query or change errors set manual
        /// setup and return true. It does nothing when ServiceAccountNoChanges is true.
        /// </summary>
        private bool initializeServiceAccount() 
        {
            if ((bool)Program.StateCache.GetSafeItem("ServiceAccountNoChanges"))
            {
                return true;
            }

            // stop the service...
            DcAgentServiceControl ctrl = new DcAgentServiceControl();
            // Connected being false is reported as the service not being installed, which makes
            // Execute return false.
            if (!ctrl.Connected)
            {
                log ((int)TraceHelp.TraceLevel.Error, "8e6dcagent service is not installed");
                return false;
            }

            // The service is stopped before its configuration changes; Execute starts it again
            // under the new account unless manual setup is pending.
            if (!ctrl.IsStopped)
            {
                ctrl.Stop();
            }

            // change service account settings (needs win32 code)
            ServiceConfig cfg = new ServiceConfig("8e6dcagent");
            if (!cfg.QueryConfig())
            {
                log ((int)TraceHelp.TraceLevel.Error, "Unable to query service configuration: " + cfg.LastError);
                log ((int)TraceHelp.TraceLevel.Error, "MANUAL ACTION REQUIRED: Configure 8e6dcagent service account and password");
                _manualSetupRequired = true;
                return true;
            }

            // On the fake-domain path, this is the literal cached account name, not a NETBIOS\USER
            // form.
            cfg.Config.lpServiceStartName = _normalizedServiceAccount;
            // The password comes straight from the state cache through an as-cast, so it is null
            // when no password was stored.
            if (!cfg.ChangeConfig(Program.StateCache.GetSafeItem("ServiceAccountPassword") as string))
            {
                log ((int)TraceHelp.TraceLevel.Error, "Error saving new service account settings: " + cfg.LastError);
                log ((int)TraceHelp.TraceLevel.Error, "MANUAL ACTION REQUIRED: Configure 8e6dcagent service account and password");
                _manualSetupRequired = true;
                return true;
            }

            log ((int)TraceHelp.TraceLevel.Info, "Service account updated successfully.");
            return true;
        }

        // used to count directories in adjustACLs
        private int dirCount;

        /// <summary>
        /// Grants GENERIC_ALL to the account domain's dcagent_services group on the install tree,
        /// then on the software registry key, then runs setacl to give the service account
        /// start/stop on the service. Any exception from the group lookup, the walk or the registry
        /// step becomes a false result; adjustServiceACL handles its own errors.
        /// </summary>
        private bool adjustACLs() 
        {
            string rootDir = Program.WorkingConfig.BaseDir;
            log((int)TraceHelp.TraceLevel.Info, "Granting full control to dcagent_services for directory {0} and its subdirectories...", rootDir);
            try
            {
                // Reset on every call so the logged count covers only this walk.
                dirCount = 0;
                Microsoft.Win32.Security.Sid addSid;
                // Indexing throws if "ServiceAccountName" is missing; the catch below turns that
                // into a failed step. The group is looked up in the account's own domain; a
                // "user@domain" name gives its domain's NetBIOS name, as validateServiceAccount does.
                string serviceAccountName = Program.StateCache["ServiceAccountName"] as string;
                string serviceAccountDomain = serviceAccountName.Contains("\\") ? serviceAccountName.Split('\\')[0] : Program.WorkingConfig.Domains.NormalizeDomainName(serviceAccountName.Split('@')[1]);
                // The group name is resolved to a SID once and shared by every file, folder and
                // registry grant below.
                addSid = new Microsoft.Win32.Security.Sid(serviceAccountDomain + "\\dcagent_services");

                // exclude subdirectories that nobody should have permissions for, and trim recursion overhead...
                skipList = new System.Collections.Specialized.StringCollection();
                // Each name is joined to the root, so a root R gives R\Temp. The callback matches
                // a file's directory path against these with an exact, case-sensitive string
                // comparison, so only these direct children of the root are listed.
                string[] skipDirs = {".svn", "C5", "Collector", "ConsoleShell", "ConsoleTest", "doc", "LibDcAgent", "Logscan", "Monitor", "Netscan",
                        "Pipette", "Proto", "RECYCLER", "ServiceShell", "Setup", "Temp", "Test", "Transmit", "User", "Utils", "Win32Security"};
                foreach (string skipDir in skipDirs)
                    skipList.Add(rootDir + "\\" + skipDir);

                LibDcAgent.DirectoryWalker walker = new LibDcAgent.DirectoryWalker();

                // Files whose folder is on the skip list set CancelLocal instead of being updated;
                // every other file and every directory gets the grant, and only directories are
                // counted.
                walker.ItemFound += delegate(object o, DirectoryItemFoundArgs e)
                {
                    if (e.IsFile)
                    {
                        if (skipList.Contains(e.File.Directory.FullName))
                        {
                            // in the following line, we must stop DirectoryWalker from recursing overly deep inside the folders...
                            e.CancelLocal = true;
                        }
                        else
                            setFileACLs(e.File.FullName, addSid);
                    }
                    else
                    {
                        dirCount++;
                        setFileACLs(e.Directory.FullName, addSid);
                    }
                };
                
                walker.RootDir = rootDir;
                walker.WalkTree();

                log ((int)TraceHelp.TraceLevel.Info, "Directory recursion completed, {0} directories updated.", dirCount);

                // The registry and service grants run only after the walk has finished without
                // throwing.
                adjustRegistryACLs(addSid);
                // This grant goes to the service account name as entered, not to the group.
                adjustServiceACL(Program.WorkingConfig.BinDir, serviceAccountName);
            }
            catch (Exception ex)
            {
                log((int)TraceHelp.TraceLevel.Error, "ACL adjustment failed: {0}", ex.Message);
                return false;
            }
            log((int)TraceHelp.TraceLevel.Info, "ACL adjustments completed.");
            return true;
        }

        /// <summary>
        /// Runs setacl.exe from binPath to add a start_stop entry for userAcct on this machine's
        /// service, and waits for it to exit. Errors, including a missing executable, are logged
        /// here and not passed on to adjustACLs.
        /// </summary>
        private void adjustServiceACL(string binPath, string userAcct)
        {
            // e.g. setacl.exe -on \\<machine>\8e6dcagent -ot srv -actn ace -ace n:<domain>\dcagent_services;p:start_stop
            const string ACL_CMD = "{0}\\setacl.exe";
            const string ACL_ARGS = "-on \"\\\\{0}\\8e6dcagent\" -ot srv -actn ace -ace \"n:{1};p:start_stop\"";

            string cmd = string.Format(ACL_CMD, binPath);
            // Double quotes are stripped from the account so it cannot end the quoted -ace
            // argument early; a null account becomes an empty name.
            string args = string.Format(ACL_ARGS, Environment.MachineName, (userAcct ?? "").Replace("\"", ""));

            try
            {
                log((int)TraceHelp.TraceLevel.Info, "Adjusting ACLs on 8e6dcagent service to allow self-restart...");
                System.Diagnostics.Process cproc = System.Diagnostics.Process.Start(cmd, args);
                if(cproc == null)
                    throw new Exception("Unable to launch setacl.exe");

                // Polls every 100 ms until setacl exits, with no time limit, so adjustACLs does
                // not go on before the tool has finished.
                while(!cproc.HasExited)
                    System.Threading.Thread.Sleep(100);
                cproc.Dispose();
            }
            catch(Exception ex)
            {
                log((int)TraceHelp.TraceLevel.Error, "Exception in adjustServiceACL: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Reads the DACL of a file or folder, appends an allow entry for addSid with GENERIC_ALL,
        /// and writes the DACL back. Static, so it uses no instance state; its exceptions propagate
        /// to the caller.
        /// </summary>
        static void setFileACLs(string pathname, Microsoft.Win32.Security.Sid addSid)
        {
            Microsoft.Win32.Security.SecurityDescriptor sd = Microsoft.Win32.Security.SecurityDescriptor.GetFileSecurity(
                pathname, 
                Microsoft.Win32.Security.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION
                );
            Microsoft.Win32.Security.Dacl dacl = sd.Dacl;

            // use GENERIC_ALL to overlay permissions on a file or folder
            Microsoft.Win32.Security.AceAccessAllowed allowAce = new Microsoft.Win32.Security.AceAccessAllowed(
                addSid, Microsoft.Win32.Security.AccessType.GENERIC_ALL,
                Microsoft.Win32.Security.AceFlags.CONTAINER_INHERIT_ACE | Microsoft.Win32.Security.AceFlags.OBJECT_INHERIT_ACE);
            // CONTAINER_INHERIT and OBJECT_INHERIT make this entry flow down to subfolders and
            // files under a folder, including ones created later.
            dacl.AddAce(allowAce);

            sd.SetDacl(dacl);
            sd.SetFileSecurity(pathname, Microsoft.Win32.Security.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION);
        }

        /// <summary>
        /// Adds the same GENERIC_ALL allow entry, with both inherit flags, to the DACL of the
        /// wizard's HKLM software key, so its subkeys inherit it.
        /// </summary>
        private void adjustRegistryACLs(Microsoft.Win32.Security.Sid addSid)
        {
            log ((int)TraceHelp.TraceLevel.Info, "Granting access to HKLM\\SOFTWARE\\8e6DCAgent for dcagent_services group");

            // claim the registry key (irrespective of read/write permissions)
            int result;
            IntPtr registryKey;
            result = Microsoft.Win32.Security.Win32.RegOpenKey(
                Microsoft.Win32.Security.Win32Consts.HKEY_LOCAL_MACHINE, 
                "Software\\8e6DCAgent", 
                out registryKey);
            // A nonzero RegOpenKey result is a Win32 error code; storing it as the last error lets
            // ThrowLastError raise it, which fails adjustACLs. The key is opened before the try,
            // so finally only closes a handle that was obtained.
            if (result != 0)
            {
                Microsoft.Win32.Security.Win32.SetLastError((uint)result);
                Microsoft.Win32.Security.Win32.ThrowLastError();
            }
            try
            {
                Microsoft.Win32.Security.SecurityDescriptor sd = Microsoft.Win32.Security.SecurityDescriptor.GetRegistryKeySecurity(
                    registryKey,
                    Microsoft.Win32.Security.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION
                    );
                Microsoft.Win32.Security.Dacl dacl = sd.Dacl;

                // Use GENERIC_ALL to overlay permissions on a file or folder. 
                // This particular key as observed in Windows 2003 SP2 appears to be KEY_ALL_ACCESS rendered as GENERIC_ALL.
                Microsoft.Win32.Security.AceAccessAllowed allowAce = new Microsoft.Win32.Security.AceAccessAllowed(addSid, Microsoft.Win32.Security.AccessType.GENERIC_ALL, Microsoft.Win32.Security.AceFlags.CONTAINER_INHERIT_ACE | Microsoft.Win32.Security.AceFlags.OBJECT_INHERIT_ACE);
                dacl.AddAce(allowAce);

                sd.SetDacl(dacl);
                sd.SetRegistryKeySecurity(registryKey, Microsoft.Win32.Security.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION);
            }
            finally
            {
                // release the key
                Microsoft.Win32.Security.Win32.RegCloseKey(registryKey);
            }
        }

        /// <summary>
        /// Rebuilt by each adjustACLs call before the walk, and read by the walker callback to
        /// decide which files to skip.
        /// </summary>
        private static System.Collections.Specialized.StringCollection skipList;
    }
}
