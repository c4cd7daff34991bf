/*
 * Keeps the session with the server. Run loops while running is true: it posts the serial number
 * to game_agent/heartbeat, then hands each entry of the reply's answer array to doCommand. A
 * missing reply, or a status other than "ok", logs the reason, clears wu.connectResp and ends the
 * thread at once. Exceptions are logged and the loop carries on after its 20-second sleep. So
 * stopping through running can take up to one sleep plus one request.
 */
using Pilot.Utilities;
using System;
using System.Diagnostics;
using System.Threading;

namespace PelroNor
{
    /// <summary>
    /// The session with the game server: a heartbeat every 20 seconds, carrying out the commands in its answer
    /// </summary>
    class SimAsyncThread
    {
        /// <summary>
        /// Checked only at the top of each pass, so clearing it does not cut short a sleep or a
        /// request in progress.
        /// </summary>
        public Boolean running = true;
        private NDwebuser wu;

        public SimAsyncThread(NDwebuser wu)
        {
            this.wu = wu;
        }

        public void Run()
        {
            while (running)
            {
                try
                {
                    // The heartbeat body carries only the serial number, serialized to JSON from
                    // an anonymous object.
                    String data = NDwebuser.convertToJson(new { serial_number = Program.serial });
                    dynamic heartbeatResponse = wu.postGenericData(null, "game_agent/heartbeat", data);
                    // The null test comes first and short-circuits, so status is never read from a
                    // missing reply.
                    if (heartbeatResponse == null || heartbeatResponse.status != "ok")
                    {
                        String entry = String.Format("[{0}]Session ended ({1}).", Process.GetCurrentProcess().MainModule.ModuleName,
                            heartbeatResponse == null ? "no answer" : (String)heartbeatResponse.message);
                        LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");
                        // The connection response on the shared NDwebuser is cleared before
                        // returning, and the thread ends without sleeping.
                        wu.connectResp = null;
                        return;
                    }
                    // Commands run in the order received. An exception in one skips the rest of
                    // that answer and jumps to the catch.
                    foreach (dynamic command in heartbeatResponse.answer)
                    {
                        doCommand(command);
                    }
                }
                catch (Exception intException)
                {
                    String errorStr2 = "";

                    // The inner exception's message is added when present, giving "(outer -
                    // inner)" instead of "(outer)".
                    if (intException.InnerException != null)
                    {
                        errorStr2 = String.Format("[{0}]Heartbeat Exception ({1} - {2}).",
                            Process.GetCurrentProcess().MainModule.ModuleName, intException.Message, intException.InnerException.Message);
                    }
                    else
                    {
                        errorStr2 = String.Format("[{0}]Heartbeat Exception ({1}).",
                           Process.GetCurrentProcess().MainModule.ModuleName, intException.Message);
                    }

                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, errorStr2, "Error");
                    // The stack trace goes in as a second, separate Error entry.
                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, intException.StackTrace.ToString(), "Error");
                }
                // This sleep also follows an exception, so a failing server is retried every 20
                // seconds instead of in a tight loop.
                Thread.Sleep(20000);
            }
        }

        private void doCommand(dynamic command)
        {
            String name = (String)command.command;
            // Every command is logged as JSON before dispatch, including ones that turn out to be
            // unknown.
            String entry = String.Format("[{0}]Received command {1}.", Process.GetCurrentProcess().MainModule.ModuleName, NDwebuser.convertToJson(command));
            LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Information");
            switch (name)
            {
                case "stop_game":
                    // Sets the shared stop flag, then ends the process named by Program.app_name.
                    Program.receivedStopCommand = true;
                    Utilities.killAppByName(Program.app_name);
                    break;
                case "start_game":
                    Program.receivedStopCommand = false;
                    break;
                case "restart":
                    Utilities.Restart();
                    break;
                case "shutdown":
                    Utilities.Shut();
                    break;
                case "logoff":
                    Utilities.LogOff();
                    break;
                case "udp_server":
                    // Both values are stored in the shared fields before the DNS entry is updated
                    // with them.
                    Program.udp_server = (String)command.udp_server;
                    Program.udp_server_ip = (String)command.udp_server_ip;
                    Utilities.updateDNSEntry(Program.udp_server, Program.udp_server_ip);
                    break;
                case "windows_updates":
                    // Writes the command's value under the windows_updates value name at this key.
                    Utilities.setRegistryEntry(@"SOFTWARE\TelbeNo", Program.windowsUpdates, (String)command.value);
                    break;
                default:
                    // An unknown command is logged as an Error and otherwise ignored; the
                    // remaining commands still run.
                    entry = String.Format("[{0}]Unknown command {1}.", Process.GetCurrentProcess().MainModule.ModuleName, name);
                    LogUtility.LogEntry(Process.GetCurrentProcess().MainModule.ModuleName, entry, "Error");
                    break;
            }
        }
    }
}
