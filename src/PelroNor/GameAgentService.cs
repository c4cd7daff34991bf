/*
 * Runs as a Windows service that keeps a game cabinet running on its terminal and registers the
 * terminal with a server. OnStart hands off to a background thread, which reads registry settings,
 * runs any pending cabinet upgrade and arms a one-shot timer. Each timer tick checks the shell,
 * the game, Windows updates, downloads and DHCP state; until a session token is held it also
 * reloads registry settings and calls the activate endpoint. A successful activation stores the
 * token in the shared NDwebuser instance and starts a worker thread running SimAsyncThread with
 * it. Some error replies download files and run an agent or cabinet upgrade instead.
 */
using log4net.Util;
using Microsoft.Win32;
using NDsql;
using Newtonsoft.Json;
using Pilot.Utilities;
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;
using System.Windows.Forms;
using WUApiLib;

using System.Text.RegularExpressions;
using System.Threading;
using System.Net.NetworkInformation;

namespace PelroNor
{
    class GameAgentService : ServiceBase
    {
        /// <summary>
        /// One-shot timer that drives OnTimedEvent. It starts at 60 s and drops to 20 s after the
        /// first tick; because AutoReset is off, each tick re-arms it at its end.
        /// </summary>
        private System.Timers.Timer _Timer = null;
        /// <summary>
        /// Worker thread running ThreadFunction. It is started only when activation yields a
        /// session token, and OnStop aborts it.
        /// </summary>
        public Thread asyncThread;

        /// <summary>
        /// Assigned on the worker thread inside ThreadFunction, so it stays null until that thread
        /// has run; OnStop checks for null before signalling it.
        /// </summary>
        private SimAsyncThread myThreadClassObject;
        /// <summary>
        /// Start of the current update-check window; it is set on the tick where firstCheck is
        /// true.
        /// </summary>
        private DateTime startCheckTime;
        /// <summary>
        /// Shared web client whose connectResp holds the session token. While connectResp is null,
        /// every tick retries activation. The same instance is passed to SimAsyncThread and to
        /// getFile.
        /// </summary>
        private NDwebuser wu = new NDwebuser();
        /// <summary>
        /// Cleared by OnStop so that any later tick returns at once.
        /// </summary>
        private Boolean running = true;
        /// <summary>
        /// Makes the shell check and power-save script run only on the first tick.
        /// </summary>
        private Boolean firstRun = true;
        /// <summary>
        /// Limits the start-batch decision to the first time the game is found not running in this
        /// service run.
        /// </summary>
        private Boolean firstWrite = true;
        /// <summary>
        /// When true, the next tick opens a new update-check window instead of measuring against
        /// the old one.
        /// </summary>
        private Boolean firstCheck = true;
        private DateTime lastPurgeTime = DateTime.Now;
        private DateTime lastIpCheckTime = DateTime.Now;
        /// <summary>
        /// A time in the future means an address was present at the last check; a past time marks
        /// when the address was first missed. It starts a day ahead, so the first check without an
        /// address takes the "changed to not having" branch.
        /// </summary>
        private DateTime noIPTime = DateTime.Now.AddDays(1);
        private System.ComponentModel.IContainer components = null;

        public GameAgentService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Program.isService = true;
            // Program.isService is set before the work thread starts, so StartApplication and
            // everything it calls see it.
            new Thread(StartApplication).Start(); //a pending upgrade outlasts the service start timeout
        }

        protected override void OnStop()
        {
            // Stops the timer path first, then the worker loop, then the worker thread itself.
            running = false;
            if (myThreadClassObject != null)
            {
                myThreadClassObject.running = false;
                if (asyncThread != null)
                { 
                    asyncThread.Abort();
                    asyncThread.Interrupt();
                }
            }
        }

        public void StartApplication()
        {
            // Sends Debug.Print output to the console.
            TextWriterTraceListener writer = new System.Diagnostics.TextWriterTraceListener(System.Console.Out);
            Debug.Listeners.Add(writer);
            // The game name must be loaded before UpgradeCabinet, because the upgrade kills the
            // game by this name.
            Program.app_name = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", Program.appname, "Cabinet");
            Program.app_loc = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", Program.apploc, "C:\\telbeno\\start.bat");
            
            Utilities.verifyAutoLogin();
            // A non-empty value here is a pending cabinet version; UpgradeCabinet clears it before
            // doing anything else.
            String agentVersion = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", Program.upgrade, "");
            if (agentVersion != "")
            {
                UpgradeCabinet(agentVersion);    
            }
            // Recorded here so it can be included in the activate payload.
            Program.agent_app_name = Process.GetCurrentProcess().MainModule.ModuleName;
            // The first check waits a full minute; OnTimedEvent shortens later intervals.
            _Timer = new System.Timers.Timer(60000); //one minute for first check
            _Timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            _Timer.AutoReset = false;
            _Timer.Enabled = true;
        }

        /// <summary>
        /// Accepts null or a string made only of letters, digits, dot, underscore and hyphen, so
        /// "1.2.3" passes while "1.2 x" fails on the space. The empty string also passes, because
        /// the pattern allows zero characters.
        /// </summary>
        static private bool isSafeArgument(String value)
        {
            return value == null || Regex.IsMatch(value, "^[A-Za-z0-9._-]*$");
        }

        /// <summary>
        /// First logs the start and clears the pending-upgrade registry value, so a restart does
        /// not repeat the upgrade. It then kills the game and, on a devel profile, the hardware
        /// simulator, and waits a minute. Only after that does it check the version and run the
        /// deploy script with the version as its argument, blocking until the script exits. A
        /// rejected version therefore still leaves the game stopped; the next tick's StartCabinet
        /// restarts it.
        /// </summary>
        static private void UpgradeCabinet(String version)
        {
            String entry = String.Format("[{0}]Starting Game Software Upgrade {1}. ", Process.GetCurrentProcess().MainModule.ModuleName, version );
            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");
            Utilities.setRegistryEntry("SOFTWARE\\Pilot Games", Program.upgrade, "");
            Utilities.killAppByName(Program.app_name);
            if(Utilities.getRegistryEntry("SOFTWARE\\Pilot Games\\Game Terminal", "Profile", null) == "devel")
            {
                try
                {
                    // A failure to kill the simulator is ignored so the upgrade continues.
                    Utilities.killAppByName("HardwareSimulator");
                }
                catch(Exception)
                {
                }
            }
            // This blocks the calling thread for 60 s; when reached through connect, that is the
            // timer tick.
            Thread.Sleep(60000);

            String upgrade = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", "upgrade_game_script", "c:\\telbeno\\deployCabinet.bat");
            if (!isSafeArgument(version))
            {
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, "Rejected invalid upgrade version.", "Error");
                return;
            }
            // The script path comes from the registry, with a default, and WaitForExit holds the
            // caller until the script finishes.
            Process p = Process.Start(upgrade, version);
            p.WaitForExit();

            entry = String.Format("[{0}]Ending Game Software Upgrade {1}. ", Process.GetCurrentProcess().MainModule.ModuleName, version);
            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");
        }

        private void StartCabinet(String application_name)
        {
            // The found process, or the one started below, is kept in
            // Program.running_game_instance; null means no match was found.
            Program.running_game_instance = Utilities.findAppByName(application_name);
            if (Program.running_game_instance == null)
            {
                if (firstWrite)
                {
                    // Writing the start batch is skipped unless this registry value is exactly
                    // "true", which is also its default.
                    String startBatMode = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", Program.writeStartBat, "true");
                    if (startBatMode == "true")
                    {
                        // The profile picks the size arguments passed to writeStartBat: nothing is
                        // written for devel, 1080 and 1920 for one named test profile, and 2160
                        // and 3840 for all others.
                        String profile = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games Settings",
                                "Profile", "");
                        if (profile == "devel")
                        {
                            //don't write the start file when in devel
                        }
                        else if (profile == "test-avery")
                        {
                            Utilities.writeStartBat(Program.app_loc, 1080, 1920);
                        }
                        else
                        {
                            Utilities.writeStartBat(Program.app_loc, 2160, 3840);
                        }

                    }
                    // Cleared whether or not a file was written, so later restarts go straight to
                    // launching.
                    firstWrite = false;
                }
                // The location is re-read before each launch, so a registry change made after
                // startup takes effect.
                Program.app_loc = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", Program.apploc, "C:\\telbeno\\start.bat");
                Program.running_game_instance = Utilities.startApp(Program.app_loc);
            }
        }

        private void StartShell()
        {
            // If no process matches the shell name, the machine is restarted.
            String shell = Utilities.getShellName();
            Process p = Utilities.findAppByName(shell);
            if (p == null)
            {
                Utilities.Restart();
            }
            
        }
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {     
            try
            {
                // OnStop clears running; returning here also skips the re-arm at the end, so ticks
                // stop.
                if (!running)
                    return;
                Debug.Print("Entering Timer");
                if (firstRun)
                {
                    // Done once, on the first tick only: check the shell, then write the
                    // power-save script and run it.
                    StartShell();
                    String powerSaveScript = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", "DisablePowerSavelocation", "C:\\telbeno\\DisablePowerSave.ps1");
                    Utilities.writeDisablePowerSave(powerSaveScript);
                    Utilities.RunPowerShellScript(powerSaveScript);
                    firstRun = false;
                }

                if (firstCheck)
                {
                    // Example with 20 s ticks: a tick at T opens the window. The first tick after
                    // T+5 min runs checkWindowsUpdates and sets firstCheck, and the tick after
                    // that opens a new window.
                    startCheckTime = DateTime.Now;
                    firstCheck = false;
                }
                else
                {
                    if (DateTime.Now.Subtract(startCheckTime).TotalMinutes > 5)
                    {
                        Utilities.checkWindowsUpdates();
                        firstCheck = true;
                    }
                }

                // A received stop command stops the game from being relaunched. The 30 s sleep
                // follows every StartCabinet call, whether or not anything was started.
                if (!Program.receivedStopCommand && Program.app_name != null)
                {
                    StartCabinet(Program.app_name);
                    Thread.Sleep(30000);
                }

                // Downloads are purged at most once an hour, timed from service start and then
                // from each purge.
                if (lastPurgeTime.AddHours(1) < DateTime.Now)
                {
                    Utilities.deleteDownloads();
                    lastPurgeTime = DateTime.Now;
                }

                // The DHCP check runs on the first tick more than a minute after the previous
                // check.
                if (lastIpCheckTime.AddMinutes(1) < DateTime.Now)
                {
                    try { 
                        if (Utilities.hasDHCPAddress())
                        {
                            // A past noIPTime means the address had been missing, so the return is
                            // logged; pushing noIPTime a day ahead marks the address as present.
                            if (noIPTime <= DateTime.Now)
                            {
                                String entry = String.Format("[{0}]Terminal has IP Address, resetting timer ",
                                Process.GetCurrentProcess().MainModule.ModuleName);
                                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");

                            }
                            noIPTime = DateTime.Now.AddDays(1);

                        }
                        else
                        {
                            // While no address is held, this entry is logged on every check.
                            String entry = String.Format("[{0}]Terminal does not have IP Address since ({1}) ",
                            Process.GetCurrentProcess().MainModule.ModuleName, noIPTime.ToString());
                            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");
                            if ((noIPTime <= DateTime.Now))
                            {
                                // Example: the address is first missed at 10:00, so noIPTime is
                                // set to 10:00. The first check after 10:05 releases and renews
                                // the address and resets noIPTime to about then, so the next renew
                                // waits another five minutes.
                                if (noIPTime.AddMinutes(5) < DateTime.Now)
                                {
                                    Utilities.IPReleaseRenew();
                                    noIPTime = DateTime.Now;
                                }
                            }
                            else
                            {
                                // First check without an address: noIPTime starts counting from
                                // now.
                                noIPTime = DateTime.Now;
                                entry = String.Format("[{0}]Terminal has changed to not having an IP Address, setting timer ",
                                    Process.GetCurrentProcess().MainModule.ModuleName);
                                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");
                            }

                        }
                        
                    }
                    catch (Exception intException)
                    {
                        String errorStr2 = "";

                        if (intException.InnerException != null)
                        {
                            errorStr2 = String.Format("[{0}]DHCP Check Exception ({1} - {2}).",
                                Process.GetCurrentProcess().MainModule.ModuleName, intException.Message, intException.InnerException.Message);
                        }
                        else
                        {
                            errorStr2 = String.Format("[{0}]DHCP Check Exception ({1}).",
                               Process.GetCurrentProcess().MainModule.ModuleName, intException.Message);
                        }

                        LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, errorStr2, "Error");
                        LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, intException.StackTrace.ToString(), "Error");
                    
                    }
                    // Updated even after an exception, so a failing check is retried a minute
                    // later rather than on every tick.
                    lastIpCheckTime = DateTime.Now;
                }

                // Activation is attempted on each tick until a token is stored. The program fields
                // are overwritten only by registry values that exist.
                if (wu.connectResp == null)
                {
                    Debug.Print("Connect Resp Null");
                    RegistryKey pgKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Pilot Games", true);
                    if (pgKey != null)
                    {
                        Debug.Print("Opened Key");
                        var valueObj = pgKey.GetValue(Program.appname);
                        if (valueObj != null)
                            Program.app_name = valueObj.ToString();
                        valueObj = pgKey.GetValue(Program.apploc);
                        if (valueObj != null)
                            Program.app_loc = valueObj.ToString();
                        pgKey.Close();
                        pgKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Pilot Games\\Game Terminal", true);
                        if (pgKey != null)
                        {
                            valueObj = pgKey.GetValue(Program.serialkeyname);
                            if (valueObj != null)
                                Program.serial = valueObj.ToString();
                            valueObj = pgKey.GetValue(Program.aliaskeyname);
                            if (valueObj != null)
                                Program.alias = valueObj.ToString();
                            valueObj = pgKey.GetValue(Program.serverkeyname);
                            if (valueObj != null)
                                Program.server = valueObj.ToString();
                            valueObj = pgKey.GetValue(Program.versionname);
                            if (valueObj != null)
                                Program.version = valueObj.ToString();
                            pgKey.Close();
                        }
                        // Activation needs a non-empty serial; without one the block is tried
                        // again on the next tick.
                        if (Program.serial != null && Program.serial != "")
                        {
                            Debug.Print("Found Serial");
                            NDwebuser.baseURI = Program.server;
                            connect();
                            // The worker thread starts only on a stored token, and later ticks
                            // skip this block while connectResp stays set.
                            if (wu.connectResp != null)
                            {
                                asyncThread = new Thread(new ThreadStart(this.ThreadFunction));
                                asyncThread.Start();
                            }
                        }
                    }
                }
            }
            catch (Exception intException)
            {
                // Any failure in the tick is logged with its inner message and stack trace, and
                // the timer is still re-armed below.
                Debug.Print("Timer Error");
                String errorStr2 = "";

                if (intException.InnerException != null)
                {
                   errorStr2 = String.Format("[{0}]Timer Error Exception ({1} - {2}).",
                       Process.GetCurrentProcess().MainModule.ModuleName, intException.Message, intException.InnerException.Message);
                }
                else
                {
                    errorStr2 = String.Format("[{0}]Timer Error Exception ({1}).",
                       Process.GetCurrentProcess().MainModule.ModuleName, intException.Message);
                }

                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, errorStr2, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, intException.StackTrace.ToString(), "Error");
            }

            // Example: the first tick runs 60 s after start; from the second tick on, the interval
            // is 20 s.
            if (_Timer.Interval == 60000)
            {
                _Timer.Interval = 20000; //20 seconds for later checks
            }
            _Timer.Enabled = true;
            Debug.Print("Exiting Timer");
        }
        /// <summary>
        /// Builds the activate payload as JSON: app and agent names and versions, the serial, a
        /// Windows-updates flag ("1" when the Automatic Updates service is enabled, otherwise "0")
        /// and a network summary.
        /// </summary>
        private String buildActivateData()
        {
            var au = new AutomaticUpdates();
            bool asEnabled = au.ServiceEnabled;
            ActivateData obj = new ActivateData();
            obj.app_name = Program.app_name;
            obj.agent_app_name = Program.agent_app_name;
            obj.version = Program.version;
            obj.agent_version = Program.agent_version;
            obj.serial_number = Program.serial;
            if(asEnabled)
                obj.windows_updates = "1";
            else
                obj.windows_updates = "0";
            // Rebuilt from scratch on each call, so repeated activations do not pile up addresses.
            // The summary is the host name followed by each resolved address on its own line.
            Program.net_config = Dns.GetHostName() + Environment.NewLine;
            var localhost = Dns.GetHostEntry(string.Empty);
            string localHostName = localhost.HostName;
            var ipHostInfo = Dns.GetHostByName(localHostName);
            IPAddress[] ipA = ipHostInfo.AddressList;
            for (int i = 0; i < ipA.Length; i++)   
            {  
            Program.net_config = Program.net_config + ipA[i].ToString()+ Environment.NewLine;
            }
            obj.net_config = Program.net_config;
            return NDwebuser.convertToJson(obj);
        }
        /// <summary>
        /// Posts the activate payload and acts on the status field. "ok" stores the session token
        /// and site id, sets the time zone and checks the router flag. "error" may start an agent
        /// or cabinet upgrade, depending on the message. A null response changes nothing, so the
        /// next tick retries.
        /// </summary>
        private void connect()
        {
            Debug.Print(NDwebuser.baseURI);
            String data = buildActivateData();
            dynamic connectResponse = wu.postGenericDataNoConnection(null, "game_agent/activate", data);
            if (connectResponse != null) {
                Debug.Print("Response:");
                String responseJson = NDwebuser.convertToJson(connectResponse);
                Debug.Print(responseJson);
                if (connectResponse.status == "ok")
                {
                    // Only the first element of answer is used.
                    wu.connectResp = connectResponse.answer[0].session_token;
                    Program.id_site = connectResponse.answer[0].id_site;
                    String timezoneS;
                    timezoneS   = connectResponse.answer[0].timezone;
                    if(timezoneS != null)
                    {
                        // Chicago maps to Central, Denver to Mountain, and any other zone name to
                        // Pacific. tzutil is started without waiting for it.
                        var tzString = "Pacific Standard Time"; //default
                        if (timezoneS.Equals("America/Chicago", StringComparison.OrdinalIgnoreCase))
                            tzString = "Central Standard Time";
                        else if (timezoneS.Equals("America/Denver", StringComparison.OrdinalIgnoreCase))
                            tzString = "Mountain Standard Time";
                        String arguments =  String.Format("/s \"{0}\"", tzString);
                        try {
                            Process tzProcess = new Process();
                            tzProcess.StartInfo = new ProcessStartInfo("tzutil", arguments);
                            tzProcess.Start();
                        }
                        catch (Exception e)
                        {
                            String intermediate = String.Format("Setting Time Zone error {0}",
                                e.Message);
                            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, intermediate, "Error");
                            
                        }
                    }
                    string securityTestMode = "";
                    // Program.has_router "1" means private and anything else means public. When
                    // the server's value is present and disagrees, the new value is stored in the
                    // registry and the machine restarts. A null server value keeps the stored
                    // state.
                    int? has_router = connectResponse.answer[0].has_router;
                    if (Program.has_router == "1")
                    {
                        if ((has_router.HasValue) && (has_router == 0))
                        {
                            securityTestMode = String.Format("[{0}]Network was private, now public. Has Router: ({1}) ",
                            Process.GetCurrentProcess().MainModule.ModuleName, has_router);
                            Program.has_router = "0";
                            Utilities.setRegistryEntry("SOFTWARE\\Pilot Games", Program.has_router_keyname, Program.has_router);
                            Utilities.Restart();
                        }
                        else
                        {
                            securityTestMode = String.Format("[{0}]Network is private. Has Router: ({1}) ",
                                Process.GetCurrentProcess().MainModule.ModuleName, Program.has_router);
                        }
                    }
                    else
                    {
                        if ((has_router.HasValue) && (has_router != 0))
                        {
                            securityTestMode = String.Format("[{0}]Network was public, now private. Has Router: ({1}) ",
                            Process.GetCurrentProcess().MainModule.ModuleName, has_router);
                            Program.has_router = "1";
                            Utilities.setRegistryEntry("SOFTWARE\\Pilot Games", Program.has_router_keyname, Program.has_router);
                            Utilities.Restart();
                        }
                        else
                        {
                            securityTestMode = String.Format("[{0}]Network is public. Has Router: ({1}) ",
                                Process.GetCurrentProcess().MainModule.ModuleName, Program.has_router);
                        }
                    }
                }
                else if (connectResponse.status == "error")
                {
                    // Error replies are matched by exact message text; an error without
                    // requested_version is ignored.
                    if (connectResponse.message == "Invalid agent version.")
                    {

                        if ((connectResponse.requested_version != null))
                        {
                            // The timer is paused while downloading and re-enabled at the end of
                            // this branch, before the calling tick finishes.
                            _Timer.Enabled = false;
                            String upgradeFile = connectResponse.upgrade_file;
                            bool result = Utilities.getFile(wu, upgradeFile);
                            if (result)
                            {
                                String myShell = Utilities.getShellName();

                                // The shell is killed before the agent deploy script runs.
                                Utilities.killAppByName(myShell);

                                String upgrade = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", "upgrade_script", "c:\\telbeno\\deployAgent.bat");
                                String agentRequested = connectResponse.requested_version;
                                if (isSafeArgument(agentRequested))
                                {
                                    // The script is not awaited; the 60 s sleep that follows is
                                    // the only wait.
                                    Process.Start(upgrade, agentRequested);
                                }
                                else
                                {
                                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, "Rejected invalid agent upgrade version.", "Error");
                                }

                                Thread.Sleep(60000);
                            }
                            else
                            {
                                String errorStr = String.Format("Could not download file {0}",
                                        connectResponse.upgrade_file);
                                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, errorStr, "Error");
                            }
                            _Timer.Enabled = true;
                        }

                    }
                    else if (connectResponse.message == "Invalid version.")
                    {
                        String versionRequested = "";
                        if ((connectResponse.requested_version != null))
                        {
                            _Timer.Enabled = false;
                            String upgradeFile = connectResponse.upgrade_file;
                            versionRequested = connectResponse.requested_version;
                            
                            bool result = Utilities.getFile(wu, upgradeFile); 
                            
                            if (result)
                            {
                                // Runs UpgradeCabinet in full on this thread, including its minute
                                // of waiting and the deploy script.
                                UpgradeCabinet(versionRequested);
                            }
                            else
                            {
                                
                                String errorStr = String.Format("Could not download file {0}", 
                                        connectResponse.upgrade_file);
                                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, errorStr, "Error");
                            }
                            _Timer.Enabled = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs on asyncThread. The SimAsyncThread object is stored so OnStop can clear its running
        /// flag; it shares wu and the session token held there.
        /// </summary>
        private void ThreadFunction()
        {
            myThreadClassObject = new SimAsyncThread(wu);
            myThreadClassObject.Run();
        }

        /// <summary>
        /// Releases the designer container created in InitializeComponent, then lets ServiceBase
        /// clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name Windows uses for the service, and creates the container released in
        /// Dispose.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "GameAgentService";
        }
    }
}
