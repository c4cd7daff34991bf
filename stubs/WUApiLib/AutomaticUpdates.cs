// Stand-in for WUApiLib, the interop assembly of the Windows Update Agent's COM library (wuapi.dll),
// which no package registry serves and Mono cannot load. Only what the agent calls is here.
using Microsoft.Win32;

namespace WUApiLib
{
    public class AutomaticUpdates
    {
        // The Windows Update service is disabled when its Start value is 4, as stopWindowsUpdates writes it
        public bool ServiceEnabled
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wuauserv"))
                {
                    object start = key == null ? null : key.GetValue("Start");
                    return start == null || start.ToString() != "4";
                }
            }
        }
    }
}
