/*
 * Describes the identity an app supplies: Spectator and PMET naming, device ids used as PMET
 * dimensions, and user-agent name and version.
 */
using System;
namespace Amazon.Diagnostics.Spectator
{
    public interface IAppInfo
    {
        // Spectator-specific info 
        string SpectatorName { get; }
        string PmetDomain { get; }
        string PmetSource { get; }

        // Determines PMET dimensions 
        string DeviceSerialId { get; }
        string DeviceTypeId { get; }

        // Determines HTTP User-Agent 
        string HttpUserAgentName { get; }
        string Version { get; }
    }
}
