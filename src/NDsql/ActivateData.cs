/*
 * Holds activation details as public string fields: app and agent names, versions, serial number,
 * update and network settings.
 */
using System;

namespace NDsql
{
    public class ActivateData
    {
        public String app_name;
        public String agent_app_name;
        public String version;
        public String agent_version;
        public String serial_number;
        public String windows_updates;
        public String net_config;
    }
}
