/*
 * Makes start-up of a command manager depend on file signature checks, then drives it through
 * reflection. Start may read a JSON debug settings file, then checks each file in
 * ModuleList.mod_check_list beside the executing assembly; a missing or untrusted file clears
 * mod_check, and the service asks Program to stop. When every file passes, it loads the command
 * manager assembly, creates CommandManager with the stop callback and invokes its Start with
 * AppGuid. Stop calls Stop on that same object and forces a garbage collection, and it does
 * nothing unless Start created the object.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Thinktecture.Relay.OnPremiseConnectorService
{
    sealed class OnPremisesService
    {
        private const string AppGuid = "ASUSZAW-CE0010E3-0A69-48C6-A9A4-72054774F969";
        /// <summary>
        /// Typed as object because the concrete type is only known after the assembly loads at run
        /// time.
        /// </summary>
        object _cmdManager;
        Type cmdType;
        PowerEventManager pwMgr;
        private Action<int> _stopMethod;

        string _DbgSettingPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA\BRIVERIA System Control Interface\LinktoMyBRIVERIA\dbgsetting";
        string signflag = "mod_chk_bypass";
        bool mod_check = true;
        public OnPremisesService()
        {
            pwMgr = new PowerEventManager();
        }
        public OnPremisesService(Action<int> stopMethod)
        {
            this._stopMethod = stopMethod;
            pwMgr = new PowerEventManager();
        }
        public void Start()
        {
            try
            {
                if (File.Exists(_DbgSettingPath))
                {
                    Logger.Instance.LogOutput("Read dbgsetting...");
                    string content = File.ReadAllText(_DbgSettingPath);
                    try
                    {
                        // If dbg_signflag is absent, Property returns null and the Value access
                        // throws; the inner catch turns that into a log line and start-up goes on.
                        JObject jobj = JObject.Parse(content);
                        signflag = jobj.Property("dbg_signflag").Value.ToString();
                        Logger.Instance.LogOutput("signflag: " + signflag);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.LogOutput("no dbg_signflag");
                    }
                }
                signflag = "official release build";
                Logger.Instance.LogOutput("Start mod check...(" + signflag + ")");
                // Any value other than the bypass string runs the check over the whole list.
                if (signflag != "mod_chk_bypass")
                {
                    // The loop does not stop at the first failure, so every file is checked and
                    // logged; a single failure leaves mod_check false.
                    foreach (var mod_check_item in ModuleList.mod_check_list)
                    {
                        string modulePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), mod_check_item.Name);
                        if (File.Exists(modulePath))
                        {
                            bool mod_is_valid = ModuleChecker.IsTrusted(modulePath);
                            if (!mod_is_valid)
                            {
                                Logger.Instance.LogOutput("check failed: " + modulePath);
                                mod_check = false;
                            }
                            else
                            {
                                Logger.Instance.LogOutput("check success: " + modulePath);
                            }
                        }
                        else
                        {
                            Logger.Instance.LogOutput("doesn't exist: " + modulePath);
                            mod_check = false;
                        }
                    }
                }

                if (mod_check)
                {
                    string str_cmdmgr_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BriveriaLinkRemoteCmdManager.dll");
                    Logger.Instance.LogOutput("Load Zaw.CmdMgr: " + str_cmdmgr_path);
                    Assembly CmdMgrAssembly = Assembly.LoadFrom(str_cmdmgr_path);
                    if (CmdMgrAssembly != null)
                    {
                        cmdType = CmdMgrAssembly.GetType("BRIVERIA.Zaw.CommandManager");
                        if (cmdType != null)
                        {
                            // Passes _stopMethod as the constructor argument; with the
                            // parameterless service constructor this is null.
                            _cmdManager = Activator.CreateInstance(cmdType, _stopMethod);
                            if (_cmdManager != null)
                            {
                                object[] param = { AppGuid };
                                // If no public Start method is found, GetMethod returns null and
                                // the Invoke throws, which the outer catch logs and rethrows.
                                cmdType.GetMethod("Start").Invoke(_cmdManager, param);
                            }
                        }
                    }
                }
                else
                {
                    // Ends Main's wait without an exit code, so the code stays at its current
                    // value.
                    Program.Stop();
                }
            }
            catch (Exception ex)
            {
                string msg = "Fatal exception occured";
                if (Program.zawdbg_en)
                {
                    msg += ": " + ex.Message;
                }
                Logger.Instance.LogOutput(msg);
                // Rethrowing lets Main's handler log the crash and set exit code 1.
                throw;
            }
        }

        public void Stop()
        {
            if (_cmdManager != null)
            {
                try
                {
                    // Stop is invoked with an empty string as its single argument.
                    cmdType.GetMethod("Stop").Invoke(_cmdManager, new object[] { string.Empty });
                }
                catch (Exception ex)
                {
                    string msg = "Fatal exception occured";
                    if (Program.zawdbg_en)
                    {
                        msg += ": " + ex.Message;
                    }
                    Logger.Instance.LogOutput(msg);
                }
                finally
                {
                    // Forces a collection and waits for pending finalisers after the manager is
                    // stopped, so its finalisable objects are dealt with before Main returns.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }
    }
}
