/*
 * How FuelPump names itself to the log and metrics services and to the sign-in library: program
 * name, device type, a serial number that stays the same for one user on one machine, and the
 * program's version.
 */
using System;
using System.Reflection;

namespace FuelPump
{
    public class AppInfo : Amazon.Diagnostics.Spectator.IAppInfo, Amazon.Auth.Map.IAppInfo
    {
        public string SpectatorName => "FuelPump";
        public string PmetDomain => "Fuel";
        public string PmetSource => "FuelPump";

        public string DeviceSerialId => (Environment.MachineName + Environment.UserName).ToHashString();
        public string DeviceTypeId => "FuelPump";

        public string HttpUserAgentName => "FuelPump/" + Version;
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
