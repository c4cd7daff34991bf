/*
 * Static helpers that a service or desktop process uses to manage a Windows machine: launching and
 * closing programs, running shutdown and ipconfig, reading and writing registry values, editing
 * the hosts file, switching two update services on or off, pruning a download folder and writing
 * small batch and PowerShell scripts. Many methods catch every exception, log a message tagged
 * with the current module name through LogUtility and return a fallback instead of throwing; the
 * others let exceptions reach the caller. getRegistryEntry is the shared way to read settings, and
 * several callers pass it a default so the value is written on first read. The class keeps no
 * state of its own; shared inputs come from static members of Program such as isService,
 * windowsUpdates and the UDP server fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Pilot.Utilities;
using Microsoft.Win32;
using WUApiLib;
using System.IO;
using System.ServiceProcess;

namespace PelroNor
{
    /// <summary>
    /// Holds only static members, so nothing has to be created or initialised before any method is
    /// called.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Picks the name handed to the launcher: it reads the shell's process name from the
        /// registry and uses it only if a process with that name is running, otherwise it keeps
        /// "explorer". For example, a Shell value ending in app.exe with a running app process
        /// yields "app". When Program.isService is set, the file and that name go to
        /// ProcessAsUser.Launch; otherwise Process.Start runs the file in the current session.
        /// Failures are logged and swallowed.
        /// </summary>
        public static Process startApp(string fileName)
        {
            try
            {
                // Fallback used when the shell process is not found; it is also what getShellName
                // returns when the Shell value is missing.
                string username = "explorer";
                string shellv = getShellName();
                // findAppByName expects a process name without extension, which is why
                // getShellName strips ".exe".
                Process p = findAppByName(shellv);
                if (p != null) username = shellv;

                // The log entry is written before the launch, so it appears even when the launch
                // then fails.
                String msg = String.Format("[{0}]Starting {1} as user from {2}. ", Process.GetCurrentProcess().MainModule.ModuleName, fileName, username);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
                
                if (Program.isService)
                {
                    ProcessAsUser.Launch(fileName, username);
                }
                else
                {
                    Process proc = new Process();
                    // Only the file name is set, so no arguments are passed and the other
                    // ProcessStartInfo settings keep their defaults.
                    proc.StartInfo = new ProcessStartInfo(fileName);
                    proc.Start();
                }

                return null;
            }
            catch (Exception ex)
            {
                String msg = "";
                // The inner exception's message is added when there is one, so both levels of the
                // error reach the log; the same pattern recurs in every handler in this class.
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]startApp Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]startApp Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                return null;
            }

        }

        /// <summary>
        /// Forcibly terminates the process if it is still running. An exception, such as the
        /// process exiting between the HasExited check and Kill, or proc being null, is logged
        /// rather than thrown.
        /// </summary>
        public static void killApp(Process proc)
        {
            try
            {
                if (!proc.HasExited)
                    proc.Kill();

            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]killApp Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]killApp Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
            }
        }



        /// <summary>
        /// Asks the process to close through its main window first and falls back to killApp only
        /// if it has not exited within 30000 ms, that is 30 seconds. A process without a main
        /// window does not receive the close request, so it normally exits only after the full wait
        /// and the forced kill.
        /// </summary>
        public static void killAppCleanly(Process proc)
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.CloseMainWindow();
                    // WaitForExit blocks the calling thread for the whole timeout when the process
                    // does not react.
                    Boolean exited = proc.WaitForExit(30000);
                    if (!exited)
                        killApp(proc);

                }

            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]killApp Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]killApp Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
            }
        }

        /// <summary>
        /// Closes every process with the given name, one after another through killAppCleanly, so
        /// with three unresponsive matches the call can block for about 3 × 30 = 90 seconds. Names
        /// are given without the ".exe" extension, as GetProcessesByName expects.
        /// </summary>
        public static void killAppByName(String appName)
        {
            try
            {
                // An empty array means the loop does nothing and the method returns at once.
                Process[] procs = Process.GetProcessesByName(appName);
                foreach (Process proc in procs)
                {
                    killAppCleanly(proc);
                }
            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]killAppByName Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]killAppByName Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
            }
        }

        /// <summary>
        /// Returns the first process with the given name, or null when none is running or the
        /// lookup throws; the loop body returns on its first pass, so the loop acts as a
        /// first-or-null lookup.
        /// </summary>
        public static Process findAppByName(String appName)
        {
            try
            {
                Process[] procs = Process.GetProcessesByName(appName);
                foreach (Process proc in procs)
                {
                    return proc;
                }
            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]killAppByName Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]killAppByName Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                // The stack trace goes into a second, separate log entry after the message.
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");
            }
            return null;
        }

        /// <summary>
        /// Writes a two-line batch file: the first line changes to a fixed application directory,
        /// switching drive too because of /D; the second asks PowerShell to start cabinet.exe
        /// elevated through -Verb runas, passing the given window size, fullscreen off and the
        /// popup-window flag.
        /// </summary>
        public static void writeStartBat( string fileName, int width, int height)
        {
            try
            {
                StringBuilder Script = new StringBuilder();

                Script.AppendLine("cd /D C:\\telbeno\\NDGDRelease");
                // The placeholders are swapped relative to the parameter order: {1} is height and
                // {0} is width, so width 1920 and height 1080 produce '-screen-height', '1080',
                // '-screen-width', '1920'. The explicit \r\n gives this last line a Windows line
                // ending like the AppendLine above.
                Script.AppendFormat("powershell -command \"Start-Process cabinet.exe -Verb runas -ArgumentList '-screen-height', '{1}', '-screen-width','{0}', '-screen-fullscreen', '0', '-popupwindow'\"\r\n",
                    width, height);

                // WriteAllText replaces any existing file at that path.
                System.IO.File.WriteAllText(fileName, Script.ToString());
            }
            catch (Exception ex )
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]writeStartBat Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]writeStartBat Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }

        }

        /// <summary>
        /// Forced restart after a 5-second delay: -f closes running applications without prompting,
        /// -r restarts and -t 5 sets the delay.
        /// </summary>
        public static void Restart()
        {
            StartShutDown("-f -r -t 5");
        }

        /// <summary>
        /// -l ends the session that the started shutdown command runs in; no delay or force flag is
        /// passed.
        /// </summary>
        public static void LogOff()
        {
            StartShutDown("-l");
        }

        /// <summary>
        /// Kicks off the Windows Shut Down proces using Windows code
        /// </summary>
        public static void Shut()
        {
            // Same as Restart except that -s powers the machine off; -f and -t 5 mean the same as
            // there.
            StartShutDown("-f -s -t 5");
        }

        /// <summary>
        /// Private method that runs the shutdown command with the given parameters
        /// </summary>
        /// <param name="param"></param>
        private static void StartShutDown(string param)
        {
            // Runs shutdown through cmd /C in a hidden window and returns at once without waiting
            // for it; exceptions from Process.Start reach the caller because nothing here catches
            // them.
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = "cmd";
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Arguments = "/C shutdown " + param;
            Process.Start(proc);
        }

        /// <summary>
        /// Makes sure automatic logon is switched on: a missing AutoAdminLogon value counts as "0",
        /// and only "0" is changed to "1"; any other value is left as it is. The key is opened
        /// writable under HKEY_LOCAL_MACHINE, and exceptions are not caught here.
        /// </summary>
        public static void verifyAutoLogin()
        {
            String winLogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            // The using block disposes the key when the method leaves it.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(winLogonKey, true))
            {
                string keyName = "AutoAdminLogon";
                string val = "0";
                // GetValue returns null when the value does not exist, which keeps the "0" seed.
                object o = key.GetValue(keyName);
                if (o != null)
                {
                    val = o.ToString();
                }

                if( val == "0" )
                {
                    key.SetValue( keyName, "1");
                    String msg = String.Format("Setting AutoAdminLogon to 1");
                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
                }

 

            }
        }

        /// <summary>
        /// Returns the Winlogon Shell value exactly as stored, full path and extension included, or
        /// "explorer.exe" when it is missing. It reads through getRegistryEntry without a default,
        /// so nothing is written.
        /// </summary>
        public static String getShell()
        {
            String val = getRegistryEntry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Shell");
            if (val == null) return "explorer.exe";
            return val;
        }

        /// <summary>
        /// Reduces the Winlogon Shell value to a bare process name for findAppByName: the text
        /// after the last backslash with ".exe" removed, so a value ending in \app.exe gives "app".
        /// A missing value or any exception yields "explorer".
        /// </summary>
        public static String getShellName()
        {
            String val = getRegistryEntry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "Shell");
            if( val != null )
            {
                String msg = String.Format("Shell from Registry {0}", val);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
            }
            if (val == null) return "explorer";
            try
            {
                // A value without any backslash yields a single element, so the whole value is
                // kept.
                String[] vals = val.Split(new Char[] { '\\' });
                String last = vals[vals.Length - 1];

                // Replace removes every ".exe" occurrence, not only a trailing one, and it is
                // case-sensitive, so "APP.EXE" stays unchanged.
                return last.Replace(".exe", "");

            }
            catch (System.Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]Timer Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]Timer Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");
            }

            return "explorer";
        }

        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE as a string; when it is absent it returns
        /// defaultValue and, if that is not null, also writes it, creating the subkey when needed,
        /// so later reads find it. With no default, nothing is written and null comes back. Numeric
        /// values come back as their decimal text through ToString. The key is opened writable even
        /// for a pure read, and exceptions are not caught here.
        /// </summary>
        public static String getRegistryEntry(String subKey, String keyname, String defaultValue = null)
        {
            String val = null;
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, true);

            if (key != null)
            {
                Object o = key.GetValue(keyname);
                if (o != null)
                {
                    val = o.ToString();
                }
                else
                {
                    if (defaultValue != null)
                    {
                        key.SetValue(keyname, defaultValue);
                    }
                    val = defaultValue;
                }
                key.Close();
            }
            else
            {
                if (defaultValue != null)
                {
                    // CreateSubKey also creates any missing parent keys along the path.
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
                    key.SetValue(keyname, defaultValue);
                    key.Close();
                }
                val = defaultValue;
            }

            return val;
        }

        // set this to 96
        // https://stackoverflow.com/questions/48567036/the-win8dpiscaling-registry-value-always-gets-overwritten-to-2
        public static void setDPI()
        {
            try
            {
                // Seeded with 96 so that a missing LogPixels value counts as already correct and
                // is not written.
                int val = 96;

                // Works on HKEY_CURRENT_USER, so it changes the settings of whichever user the
                // process runs as; a missing key means nothing is changed.
                RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);

                if (key != null)
                {
                    Object o = key.GetValue("LogPixels");
                    if (o != null)
                    {
                        // The cast expects a DWORD; a value stored as another type throws
                        // InvalidCastException, which the handler below logs, and the rest of the
                        // method is skipped.
                        val = (int)o;
                    }
                    if (val != 96)
                    {
                        // LogPixels is written as 96 pixels per logical inch only when it differs,
                        // which avoids a needless write.
                        key.SetValue("LogPixels", 96);
                    }
                    // val is reused here, so if Win8DPIScaling is absent the comparison below
                    // still sees the LogPixels reading.
                    o = key.GetValue("Win8DPIScaling");
                    if (o != null)
                    {
                        val = (int)o;
                    }
                    if (val != 96)
                    {
                        key.SetValue("Win8DPIScaling", 1);
                    }
                    key.Close();
                }

            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]setDPI Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]setDPI Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }
        }

        /// <summary>
        /// Writes value as a string under HKEY_LOCAL_MACHINE, creating the subkey if OpenSubKey
        /// returned null. Unlike getRegistryEntry it always writes, replacing any existing value,
        /// and exceptions reach the caller.
        /// </summary>
        public static void setRegistryEntry(String subKey, String keyname, String value)
        {
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, true);

            if (key == null)
            {
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey);
            }

            key.SetValue(keyname, value);
            key.Close();
        }

        /// <summary>
        /// Appends one fixed name-to-address line to the system hosts file unless the file already
        /// mentions the domain, so repeated calls add it only once. The check is a plain substring
        /// search over the whole file, so a commented-out line or a longer name containing the
        /// domain also counts as present. Errors reading or writing the file are not caught.
        /// </summary>
        public static void addDNSEntry( )
        {
            String replace = "10.0.0.2    siteserver.cyrilix.example";
            // The path is the System folder plus drivers/etc/hosts; Windows treats the forward
            // slashes as separators.
            String hostsEntry = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers/etc/hosts"), Encoding.UTF8);

            if( ! hostsEntry.Contains( "cyrilix.example"))
            { 
                // AppendText adds to the end of the existing file, leaving every earlier line
                // untouched.
                using (StreamWriter sw = File.AppendText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers/etc/hosts")))
                {
                    sw.WriteLine(replace);

                    String msg = String.Format("Host DNS Entry added {0}", replace);
                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
                }
            }
        }

        /// <summary>
        /// Downloads url through wu into the folder named by the download_location registry value,
        /// which getRegistryEntry creates with a default on first use, keeping the last URL segment
        /// as the file name. For example, a url ending in /files/update.zip is saved as update.zip
        /// in that folder. Folder and name are joined by plain concatenation, so the stored
        /// location must end with a backslash. Returns true only when the response status is "ok";
        /// otherwise it logs the response message and returns false, while exceptions from the call
        /// reach the caller.
        /// </summary>
        public static bool getFile( NDwebuser wu, string url)
        {
            string download_location = getRegistryEntry(@"SOFTWARE\TelbeNo", "download_location", @"c:\telbeno\downloads\");

            String[] urlParts = url.Split(new Char[] { '/' });
            String toBeDownloadedFile = urlParts[urlParts.Length - 1];
            toBeDownloadedFile = download_location + toBeDownloadedFile;

            string msg = String.Format("Downloading file {0} to {1}", url, toBeDownloadedFile);
            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");

            // jResponse is dynamic, so status and message are looked up at run time on whatever
            // object wu.getFile returns.
            dynamic jResponse = wu.getFile(url, toBeDownloadedFile);

            if( jResponse.status == "ok")
            {
                msg = String.Format("Downloaded file {0} to {1}", url, toBeDownloadedFile);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
                return true;
            }
            else
            {
                msg = String.Format("Could not download file {0} error {1}", url, (string)jResponse.message);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                return false;

            }
        }

        /// <summary>
        /// Brings the automatic-update service in line with the flag stored under the value named
        /// by Program.windowsUpdates: "0" while the service is enabled stops it, "1" while it is
        /// disabled starts it, and any other combination does nothing. A missing flag is written as
        /// "1" by getRegistryEntry. Exceptions are not caught here.
        /// </summary>
        public static void checkWindowsUpdates()
        {
            // Creates the COM object for the class id shown and casts it to WUApiLib's
            // AutomaticUpdates, whose ServiceEnabled property is read next.
            AutomaticUpdates automaticUpdates = (AutomaticUpdates)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803")));
            Boolean enabled =  automaticUpdates.ServiceEnabled;
            String updates = getRegistryEntry(@"SOFTWARE\TelbeNo", Program.windowsUpdates, "1");
            // The single & evaluates both operands; with two bools the result is the same as with
            // &&.
            if (updates == "0" & enabled)
            {
                stopWindowsUpdates();
            }
            else if (updates == "1" && !enabled)
            {
                // Start up the updates again!
                startWindowsUpdates( );
            }
        }

        /// <summary>
        /// Stops and then disables two services, wuauserv and WaaSMedicSvc, in that order and in
        /// separate try blocks, so a failure on the first still lets the second be attempted. For
        /// each one: stop it if running, wait until it reports Stopped, then set its Start value to
        /// 4 in the service's registry key. requestSource only labels the log messages with the
        /// current flag.
        /// </summary>
        public static void stopWindowsUpdates()
        {
            String requestSource = "";
            String updates = getRegistryEntry(@"SOFTWARE\TelbeNo", Program.windowsUpdates, "1");
            // "1" gives the label "Updates On"; any other value, including an unexpected one,
            // gives "Updates Off".
            if (updates == "1") requestSource = "Updates On"; else requestSource = "Updates Off";

            ServiceController service = new ServiceController("wuauserv");
            try
            {
                if (service != null && (service.Status == ServiceControllerStatus.Running))
                {
                    service.Stop();
                }
                // WaitForStatus without a timeout blocks until the service reports Stopped; for a
                // service that is already stopped it returns at once.
                service.WaitForStatus(ServiceControllerStatus.Stopped);
                service.Close();


                String msg = String.Format("Windows Update Service has been stopped: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");

                // The registry write runs only after the stop has completed; an exception earlier
                // in the block skips it and goes to the handler.
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wuauserv", true);

                // 4 = disabled
                key.SetValue("Start", 4);
                msg = String.Format("Windows Update Service has been disabled: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
            }
            catch (System.Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]stopWindowsUpdates Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]stopWindowsUpdates Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }


            // The same steps as above for the second service, with its own handler.
            ServiceController service2 = new ServiceController("WaaSMedicSvc");
            try
            {
                if (service2 != null && (service2.Status == ServiceControllerStatus.Running))
                {
                    service2.Stop();
                }
                service2.WaitForStatus(ServiceControllerStatus.Stopped);
                service2.Close();


                String msg = String.Format("Windows Update Medic Service has been stopped: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");

                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WaaSMedicSvc", true);

                // 4 = disabled
                key.SetValue("Start", 4);
                msg = String.Format("Windows Update Medic Service has been disabled: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
            }
            catch (System.Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]stopWindowsMedic Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]stopWindowsMedic Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }

        }


        /// <summary>
        /// Reverses stopWindowsUpdates for the same two services: each gets its Start value set to
        /// 2, is stopped if running, is waited on until Stopped and is then started, so a service
        /// that was running ends up restarted. Each service has its own try block, and the registry
        /// write comes first, so it remains in place even if starting fails.
        /// </summary>
        public static void startWindowsUpdates()
        {
            String requestSource = "";
            String updates = getRegistryEntry(@"SOFTWARE\TelbeNo", Program.windowsUpdates, "1");
            if (updates == "1") requestSource = "Updates On"; else requestSource = "Updates Off";

            ServiceController service = new ServiceController("wuauserv");
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wuauserv", true);

                // 2 is the automatic start type; it has to be set before Start is called, because
                // a disabled service cannot be started.
                key.SetValue("Start", 2);
                String msg = String.Format("Windows Update Service has been enabled: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");


                if (service != null && (service.Status == ServiceControllerStatus.Running))
                {
                    service.Stop();
                }
                // Waiting for Stopped ensures Start is not called while a stop is still pending,
                // which would throw.
                service.WaitForStatus(ServiceControllerStatus.Stopped);
                service.Start();
                msg = String.Format("Windows Update Service has been started: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
            }
            catch (System.Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]startWindowsUpdates Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]startWindowsUpdates Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }

            // The same steps for the second service, with its own handler.
            ServiceController service2 = new ServiceController("WaaSMedicSvc");
            try
            {

                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WaaSMedicSvc", true);

                key.SetValue("Start", 2);
                String msg = String.Format("Windows Update Medic Service has been enabled: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");


                if (service2 != null && (service2.Status == ServiceControllerStatus.Running))
                {
                    service2.Stop();
                }
                service2.WaitForStatus(ServiceControllerStatus.Stopped);
                service2.Start();
                msg = String.Format("Windows Update Medic Service has been started: Last System Request {0}", requestSource);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");

            }
            catch (System.Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]startWindowsMedic Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]startWindowsMedic Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }
        }

        /// <summary>
        /// Rewrites the hosts file so it holds an entry for the UDP server. Each line containing
        /// current_udp_server as a substring is replaced by a line built from Program.udp_server_ip
        /// and Program.udp_server; if no line matched, a line built from the two parameters is
        /// appended. The whole file is read into memory and written back in one step, and
        /// exceptions are not caught here.
        /// </summary>
        public static void updateDNSEntry(String current_udp_server, String current_udp_server_ip)
        {
            OperatingSystem OS = Environment.OSVersion;
            string HostPath = @"hosts";
            // On NT-family Windows the hosts file is under system32\drivers\etc below the Windows
            // folder; otherwise a file named hosts directly in the Windows folder is used.
            if (OS.Platform == PlatformID.Win32NT)
            {
                HostPath = @"system32\drivers\etc\hosts";
            }

            string fullPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Windows), HostPath);

            bool foundServer = false;
            string line;
            string fileData = "";
            // Read the file line by line.  
            StreamReader file = File.OpenText(fullPath);

            while ((line = file.ReadLine()) != null)
            {
                // The plain substring test also matches the name inside a longer host name or
                // inside a comment line.
                if (line.Contains(current_udp_server))
                {
                    string data = "  " + Program.udp_server_ip + "  " + Program.udp_server + Environment.NewLine;
                    Console.WriteLine("updateDNSEntry: replaced {0} with {1})", line, data);
                    fileData = fileData + data + Environment.NewLine;
                    foundServer = true;
                    string msg = String.Format("[{0}]updateDNSEntry: replaced {1} with {2}", Process.GetCurrentProcess().MainModule.ModuleName, line, data);
                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");

                }
                else
                {
                    fileData = fileData + line + Environment.NewLine;

                }
            }
            if (!foundServer)
            {
                // Add the line.
                string addLine = "  " + current_udp_server_ip + "  " + current_udp_server + Environment.NewLine;
                Console.WriteLine("updateDNSEntry: Added DNS Entry {0}", addLine);
                fileData = fileData + addLine + Environment.NewLine;
                string msg = String.Format("[{0}]updateDNSEntry: Added DNS Entry {1}", Process.GetCurrentProcess().MainModule.ModuleName, addLine);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");


            }
            // The reader has to be closed before WriteAllText, which could not otherwise open the
            // file it still holds.
            file.Close();

            // WriteAllText replaces the whole file with the rebuilt text.
            System.IO.File.WriteAllText(fullPath, fileData);
        }

        /// <summary>
        /// Deletes files in the download folder whose last write time is more than one day before
        /// now; a file last written 25 hours ago is removed and one written 23 hours ago stays.
        /// Only the top level is scanned. Any failure, such as a missing folder or a locked file,
        /// is logged and ends the loop, so the remaining files wait for the next call.
        /// </summary>
        public static void deleteDownloads( )
        {
            try
            {

                // Read through getRegistryEntry, so the default location is written on first use.
                string download_location = getRegistryEntry(@"SOFTWARE\TelbeNo", "download_location", @"c:\telbeno\downloads\");

                // Strips one trailing backslash; an empty string makes Substring throw, and the
                // handler below logs that.
                if( download_location.Substring( (download_location.Length - 1), 1 ).Equals("\\")) download_location = download_location.Substring(0, (download_location.Length - 1));            

                String[] files = System.IO.Directory.GetFiles(download_location);

                foreach (string f in files)
                {
                    FileInfo fi = new FileInfo(f);
                    // DateTime.Now is evaluated again for each file, in local time like
                    // LastWriteTime.
                    if (fi.LastWriteTime < DateTime.Now.AddDays(-1))
                        fi.Delete();
                }


            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]deleteDownloads Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]deleteDownloads Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");


            }
        }

        /// <summary>
        /// Releases and renews DHCP leases for all adapters through two hidden ipconfig runs. The
        /// release is not awaited; a fixed 5-second sleep gives it time before the renew starts,
        /// and the renew is not awaited either. The same ProcessStartInfo is reused with only its
        /// Arguments changed, and exceptions reach the caller.
        /// </summary>
        public static void IPReleaseRenew()
        {
            String msg = String.Format("[{0}]Releasing and Renewing DHCP settings. ", Process.GetCurrentProcess().MainModule.ModuleName);
            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = "cmd";
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Arguments = "/C ipconfig /release";
            Process.Start(proc);
            System.Threading.Thread.Sleep(5000);
            proc.Arguments = "/C ipconfig /renew";
            Process.Start(proc);


        }

        /// <summary>
        /// Returns the first IPv4 address of this host that does not start with 127.0, as dotted
        /// text, or null when there is none; IPv6 addresses are skipped. Exceptions from the DNS
        /// lookups reach the caller, and hasDHCPAddress catches them.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            // The local host name is resolved first, and the addresses are then looked up for the
            // name that comes back.
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in System.Net.Dns.GetHostAddresses(host.HostName))
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    string[]  ipItems = ip.ToString().Split(new Char[] { '.' });
                    if ( ipItems[0].Equals("127") && ipItems[1].Equals("0"))
                    {
                        continue;
                    }
                    return ip.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Reports whether the machine seems to hold a usable IPv4 address: no address at all, an
        /// address in 169.254.x.x (the link-local range Windows assigns itself when no DHCP lease
        /// is obtained) or one in 127.0.x.x gives false, anything else true. An exception is logged
        /// and answered with true.
        /// </summary>
        public static bool hasDHCPAddress() 
        { 
            try
            {
                String ipAddress = GetLocalIPAddress();
                if( ipAddress == null)
                {
                    String msg1 = String.Format("[{0}]No Network Card Available. ", Process.GetCurrentProcess().MainModule.ModuleName);
                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg1, "Information");
                    return false;
                }
                string[] array = ipAddress.Split(new Char[] { '.' });
                if (array[0].Equals("169") && array[1].Equals("254")) return false;
                // Repeats the loopback filter that GetLocalIPAddress already applies.
                if (array[0].Equals("127") && array[1].Equals("0")) return false;
                return true;
            }
            catch (System.Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]hasDHCPAddress Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]hasDHCPAddress Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

                return true;
            }
        }


        /// <summary>
        /// Writes a PowerShell script to fileName, replacing any existing file, that, unless the
        /// machine's PCSystemType equals 2, switches off the setting that lets the computer turn
        /// off each physical network adapter supporting it. The script is only written here;
        /// RunPowerShellScript can start it.
        /// </summary>
        public static void writeDisablePowerSave(string fileName)
        {
            try
            {
                StringBuilder Script = new StringBuilder();

                Script.AppendLine("if ((Get-CimInstance -ClassName Win32_ComputerSystem).PCSystemType -ne 2)");
                Script.AppendLine("{");
                // Adapters reporting "Unsupported" are filtered out, so only those that expose the
                // setting are changed.
                Script.AppendLine("    $adapters = Get-NetAdapter -Physical | Get-NetAdapterPowerManagement | Where-Object -FilterScript {$_.AllowComputerToTurnOffDevice -ne \"Unsupported\"}");
                Script.AppendLine("                    foreach ($adapter in $adapters)");
                Script.AppendLine("    { ");
                Script.AppendLine("        $adapter.AllowComputerToTurnOffDevice = \"Disabled\"");
                // The change takes effect only when the modified object is piped back to
                // Set-NetAdapterPowerManagement.
                Script.AppendLine("        $adapter | Set-NetAdapterPowerManagement");
                Script.AppendLine("    }");
                Script.AppendLine("}");

                System.IO.File.WriteAllText(fileName, Script.ToString());

            }
            catch (Exception ex)
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]writeDisablePowerSave Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]writeDisablePowerSave Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }
        }

        /// <summary>
        /// Starts powershell.exe on the given script file and returns without waiting for it to
        /// finish. Launch failures are logged, not thrown, and errors raised inside the script are
        /// never seen here.
        /// </summary>
        public static void RunPowerShellScript(string fileName)
        {
            try
            {
                String msg = String.Format("[{0}]Running PowerShell Script ({1}) . ", Process.GetCurrentProcess().MainModule.ModuleName, fileName);
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Information");

                ProcessStartInfo proc = new ProcessStartInfo();
                proc.FileName = "powershell.exe";
                // The path is wrapped in quotes so that a file name containing spaces reaches
                // -File as a single argument.
                proc.Arguments = "-File \"" + fileName + "\"";
                // UseShellExecute has to be false for RedirectStandardOutput to be allowed.
                proc.UseShellExecute = false;
                proc.RedirectStandardOutput = true;

                Process powerShellProcess = new Process();
                powerShellProcess.StartInfo = proc;
                powerShellProcess.Start();

            }
            catch( Exception ex )
            {
                String msg = "";
                if (ex.InnerException != null)
                {
                    msg = String.Format("[{0}]RunPowerShellScript Error Exception ({1} - {2}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, ex.InnerException.Message);
                }
                else
                {
                    msg = String.Format("[{0}]RunPowerShellScript Error Exception ({1}).", Process.GetCurrentProcess().MainModule.ModuleName, ex.Message);
                }
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
                LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, ex.StackTrace.ToString(), "Error");

            }
        }
    }
}
