/*
 * Entry point of the agent. Main reads the has_router registry value, then builds one
 * GameAgentService. It either runs that service under the service control manager or, in console
 * mode, starts it directly in this process. The constants are value names for registry reads and
 * writes. The static fields are process-wide state that the heartbeat thread changes when commands
 * arrive.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace PelroNor
{
    static class Program
    {
        // registry value names
        public const String appname = "app_name";
        public const String apploc = "app_loc";
        public const String upgrade = "upgrade";
        public const String writeStartBat = "write_start_bat";
        public const String serialkeyname = "serial";
        public const String aliaskeyname = "alias";
        public const String serverkeyname = "server";
        public const String versionname = "version";
        public const String windowsUpdates = "windows_updates";
        public const String has_router_keyname = "has_router";

        // settings shared by the service, its session thread and Utilities
        public static Boolean isService = false;
        /// <summary>
        /// Set to true by the stop_game command and back to false by start_game.
        /// </summary>
        public static Boolean receivedStopCommand = false;
        public static String app_name;
        public static String app_loc;
        public static String agent_app_name;
        public static Process running_game_instance;
        public static String serial;
        public static String alias;
        public static String server;
        public static String version;
        public static String id_site;
        public static String net_config;
        /// <summary>
        /// Both UDP fields are filled by the udp_server heartbeat command.
        /// </summary>
        public static String udp_server;
        public static String udp_server_ip;
        public static String has_router;
        /// <summary>
        /// Evaluated once, when the class is first initialized, from the running assembly's
        /// version.
        /// </summary>
        public static String agent_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Runs GameAgentService as a Windows service, or with the argument console in this process
        /// </summary>
        static void Main(string[] args)
        {
            // Read before the service is constructed, so the value is already set for everything
            // the service does.
            has_router = Utilities.getRegistryEntry("SOFTWARE\\Pilot Games", has_router_keyname, "0");
            GameAgentService service = new GameAgentService();
            // The match is exact and case-sensitive; any other first argument, or none, runs as a
            // Windows service.
            if (args.Length > 0 && args[0] == "console")
            {
                service.StartApplication();
                // StartApplication returns, and there is no service host here to keep the process
                // alive, so the main thread blocks until the process is killed.
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
