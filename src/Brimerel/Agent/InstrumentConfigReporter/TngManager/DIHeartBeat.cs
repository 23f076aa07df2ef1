/*
 * Checks whether the local TNG service answers a system-information request and, from the software
 * version it reports, sets the process-wide DeviceCommunicationType.DeviceType to HTTP or HTTPS,
 * which the TNG communication classes read when choosing endpoints. Ping wraps
 * GetDeviceSystemInformation: a non-null payload means alive, and any exception is logged and
 * yields false. The DI client is built once, in the constructor, from the TNGUrl app setting.
 */
using System;
using System.Configuration;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.AgentApiClient;

namespace Brimerel.Agent.InstrumentConfigReporter.TngManager
{
    public class DIHeartBeat : IDIHeartBeat
    {
        private readonly IProgressNotifier _progressNotifier;
        public const string EventSourceDI = "DIHeartbeat";
        private readonly DIClient _dIClient;
        private string tngBaseUrl = ConfigurationManager.AppSettings["TNGUrl"];
        public bool IsAlive { get; private set; }
        public string deviceType { get; set; }


       
        public DIHeartBeat(IProgressNotifier progressNotifier,IDIClientFactory diClientFactory)
        {
            _progressNotifier = progressNotifier;
            _dIClient = diClientFactory.CreateDIClient(tngBaseUrl);
        }

        public bool Ping()
        {
            try
            {

                var result = GetDeviceSystemInformation();

                // A failed reply whose Result is non-null also counts as alive here, because only
                // the returned object is tested.
                IsAlive = result != null;

                return IsAlive;
            }
            catch (Exception ex)
            {
                // This also catches the wrapped exception thrown by GetDeviceSystemInformation, so
                // Ping never propagates a failure.
                _progressNotifier.RaiseNotifyLogOnly(EventSourceDI, $"Ping: {ex.Message}");
                IsAlive = false;
            }
            return IsAlive;
        }

        public SystemInformationTNG GetDeviceSystemInformation()
        {
            try
            {
                // When the agent settings report TNG as not installed, no request is sent and the
                // null result makes Ping report not alive.
                if(ICAgentSettingsInstance.IsTngInstalled == false)
                {
                    _progressNotifier?.RaiseNotifyLogOnly(EventSourceDI, $"SystemInformationTNG: TNG is not installed");
                    return null;
                }
                var result = _dIClient.SendGetRequestH<SystemInformationTNG>(url: "system/information", headers: null, diBaseUrl: tngBaseUrl);

                if (result != null && (!result.IsSuccess))
                {
                    _progressNotifier?.RaiseNotifyLogOnly(EventSourceDI, $"SystemInformationTNG: Unable to get system information from DI Client, error message :  {result.ErrorDetail} ");
                    // A failed reply changes neither IsAlive nor the device type, so the previous
                    // HTTP/HTTPS choice stays in effect.
                    return result.Result;
                }

                if (result != null && (result.IsSuccess))
                {
                    IsAlive = true;
                    string currentVersion = "3.4.0";
                    System.Version systemCurrentVersion = new Version(result.Result?.SoftwareVersion);
                    System.Version systemVersion = new Version(currentVersion);

                    // The comparison is strictly greater: "3.4.0" itself selects Http, "3.4.1" or
                    // "3.5" selects Https, and "3.4" also selects Http because its missing build
                    // part sorts below 3.4.0.
                    DeviceCommunicationType.DeviceType = systemCurrentVersion.CompareTo(systemVersion) > 0 ? DeviceDiType.Https : DeviceDiType.Http;

                    deviceType = DeviceCommunicationType.DeviceType.ToString();

                    _progressNotifier?.RaiseNotifyLogOnly(EventSourceDI, "Version Detected: " + result.Result?.SoftwareVersion + ", " + DeviceCommunicationType.DeviceType.ToString());
                    _progressNotifier?.RaiseNotifyLogOnly(EventSourceDI, $"SystemInformationTNG: IsAlive : {IsAlive}");
                }

                return result?.Result;

            }
            catch (Exception ex)
            {
                _progressNotifier?.RaiseNotifyLogOnly(EventSourceDI, $"GetDeviceSystemInformation: {ex.Message}");
                // Version parsing errors end up here too; a null or malformed SoftwareVersion
                // throws inside the Version constructor.
                throw new Exception($"TNG Service did not return any response: {ex.Message}");
            }
        }
    }
}
