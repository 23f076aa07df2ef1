/*
 * Registers the agent's event callback endpoints with the TNG service and turns the events it
 * reports back into OnServerEvent notifications. The constructor chooses the service URL and the
 * agent callback address from the current DeviceCommunicationType.DeviceType, then starts a timer
 * that pings the service through IDIHeartBeat. Every successful ping re-runs SetEndPoints, because
 * the ping itself may have switched between HTTP and HTTPS, and then replays any buffered
 * registrations. Register stores an event/topic pair in RegisteredEventsRequested whenever the
 * service is not alive, and ReconnectTNG removes it once a retry succeeds. Register and DeRegister
 * both reinstall a process-wide certificate callback and TLS 1.2 before sending a request.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using System.Threading;

using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using System.Net.Security;

using Brimerel.Agent.Service.Model.Util;
using Brimerel.Adapt.BaseModel;
using Brimerel.AgentApiClient;
using Brimerel.ApiClientBase;

namespace Brimerel.Agent.InstrumentConfigReporter.TngManager
{
    internal abstract class TngCommunicationBase : IDeviceCommunicationManager, IDeviceEventInvoker, System.IDisposable
    {
        private readonly IProgressNotifier _progressNotifier;
        private IDIHeartBeat _diHeartBeat;
        private readonly IDIClientFactory _diClientFactory;
        /// <summary>
        /// Replaced with a new client on every SetEndPoints call, so it always targets the BaseUri
        /// chosen most recently.
        /// </summary>
        public DIClient _dIClient;

        public const string EventSourceTNG = "TngCommunicationBase";

        public string BaseUri { get; set; }
        public string AgentEndPoint { get; set; }

        /// <summary>
        /// List of registered Events in TNG Service
        /// </summary>
        public IList<RegisteredEvents> RegisteredEventsRequested { get; set; }

        /// <summary>
        /// list of Requested Service Bundle(s) to Generate
        /// </summary>
        public IList<string> ServiceBundleRequestId { get; }

        /// <summary>
        /// Headers for API calls which required them
        /// </summary>
        protected  List<HeaderValue> Headers;

        /// <summary>
        /// Runs until Dispose is called; it is the only resource this class releases.
        /// </summary>
        private System.Threading.Timer _tngCommuncationBasePingTimer;

        /// <summary>
        /// Wait for Service to start first, then try to connect to TNG Service
        /// </summary>
        private readonly TimeSpan _dueTime = TimeSpan.FromSeconds(10);
        /// <summary>
        /// After the first tick at ten seconds, the service is pinged once a minute.
        /// </summary>
        private readonly TimeSpan _period = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Raised only from Invoke, and only for the two event names it recognizes.
        /// </summary>
        public event EventHandler<ServerEventArgs> OnServerEvent;

        /// <summary>
        /// Constructor For TNG communication
        /// </summary>
        /// <param name="ServiceId">Id of the TNG service</param>
        public TngCommunicationBase(string ServiceId, IProgressNotifier progressNotifier, IDIHeartBeat diHeartBeat, IDIClientFactory diClientFactory)
        {
            _progressNotifier = progressNotifier;
            _diHeartBeat = diHeartBeat;
            _diClientFactory = diClientFactory;

            // Endpoints and a client exist before the first timer tick, so Register can be called
            // right after construction.
            SetEndPoints(DeviceCommunicationType.DeviceType);

            //Periodically check if TNG service is running
            _tngCommuncationBasePingTimer = new System.Threading.Timer(new TimerCallback(RunDeviceTimer), null, _dueTime, _period);
        }

        /// <summary>
        /// Runs on a thread-pool thread. Ping may change DeviceCommunicationType.DeviceType, so
        /// SetEndPoints runs again afterwards to build a client for the new scheme before the
        /// buffered registrations are replayed.
        /// </summary>
        private  void RunDeviceTimer(object state)
        {
            if (_diHeartBeat.Ping())
            {
                SetEndPoints(DeviceCommunicationType.DeviceType);
                ReconnectTNG();
            }
        }

        public void SetEndPoints(DeviceDiType deviceDiType)
        {
           // The values are compared by name, so every value other than Http, including Https,
           // takes the secure branch.
           if (deviceDiType.ToString().Equals(DeviceDiType.Http.ToString()))
            {
                BaseUri = ConfigurationManager.AppSettings["TNGUrl"];
                // This is the agent's own address; each registration sends it to TNG as the
                // callback base.
                AgentEndPoint = "http://127.0.0.1:42830";
            }
            else
            {
                BaseUri = ConfigurationManager.AppSettings["TNGSecureUrl"];
                AgentEndPoint = "https://127.0.0.1:42828";
            }
            // Each call builds a new client, even when the URL has not changed.
            _dIClient = _diClientFactory.CreateDIClient(BaseUri);
        }
        /// <summary>
        /// Check for any Events that are registered and get the communication started.
        /// </summary>
        public virtual void ReconnectTNG()
        {
            if (RegisteredEventsRequested != null)
            {

                if (RegisteredEventsRequested.Count > 0)
                {
                    // Iterating backwards keeps the unvisited indexes valid when an item is
                    // removed. With three entries, removing index 2 leaves indexes 1 and 0
                    // unchanged. A retry that fails again does not grow the list, because Register
                    // skips duplicates.
                    for (int i = RegisteredEventsRequested.Count - 1; i >= 0; i--)
                    {
                        var result = Register(RegisteredEventsRequested[i].DeviceCommunicationEventType,
                                            RegisteredEventsRequested[i].Topic);
                        // Failed retries stay in the list for the next successful ping.
                        if (result.IsSuccess)
                        {
                            RegisteredEventsRequested.Remove(RegisteredEventsRequested[i]);
                        }
                    }
                }
            }
        }

        public  DeviceServerResult Register(DeviceCommunicationEventType eventType, string topic)
        {
            // This runs outside the try, so an exception from it reaches the caller instead of
            // becoming a failed result.
            SetSSLAuthentication();
            try
            {
               

                RegisterTNGRequest body = new RegisterTNGRequest
                {
                    EventType = eventType,
                    EndPoint = $@"{AgentEndPoint}/agent/inst/tng/events/{topic}"
                };

                // Every registration makes its own heartbeat request, which may also change the
                // device type.
                if (!_diHeartBeat.Ping())
                {
                    if (RegisteredEventsRequested == null)
                    {
                        RegisteredEventsRequested = new List<RegisteredEvents>();
                    }

                    // An event already buffered (the reconnect loop registers it again) is not added twice.
                    if (!RegisteredEventsRequested.Any(r => r.DeviceCommunicationEventType == eventType && r.Topic == topic))
                    {
                        RegisteredEventsRequested.Add(
                       new RegisteredEvents
                       {
                           DeviceCommunicationEventType = eventType,
                           Topic = topic
                       });
                    }

                    // The 400 status is built locally; no request reached the service.
                    return new DeviceServerResult(result: false, statusCode: 400, errorMessage: "TNG Service DI not alive, buffering request", message: null);
                }
                var result = _dIClient.SendPostRequestH<RegisterTNGResponse>(body: body, url: "system/client/registration/register",headers: Headers);

                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"Register: {result.IsSuccess}" );

                // The status is always 200; success is carried only by the result flag.
                return new DeviceServerResult(result: result.IsSuccess, statusCode: 200, errorMessage: result?.ErrorDetail, message: result?.Result?.Message);
            }
            catch (Exception e)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"Register: {e.Message}");
                return new DeviceServerResult(result: false, statusCode: 400, errorMessage: e.Message, message: null);
            }
        }

        public  DeviceServerResult DeRegister(DeviceCommunicationEventType eventType, string topic)
        {
            SetSSLAuthentication();
            try
            {
                string endpoint;
                // A null topic deregisters the bare agent address instead of a topic-specific
                // callback path.
                if (topic == null)
                {
                    endpoint = AgentEndPoint;
                }
                else
                {
                    endpoint = $@"{AgentEndPoint}/agent/inst/tng/events/{topic}";
                }
                RegisterTNGRequest body = new RegisterTNGRequest
                {
                    EventType = eventType,
                    EndPoint = endpoint
                };

                
                  // Unlike Register, nothing is stored for a later retry here, so the caller has
                  // to repeat the deregistration.
                  if (!_diHeartBeat.Ping())
                {
                    return new DeviceServerResult(result: false, statusCode: 400, errorMessage: "TNG Service DI not alive, buffering request", message: null);
                }
                var result = _dIClient.SendPostRequestH<RegisterTNGResponse>(body: body, url: "/system/client/registration/deregister",headers: Headers);

                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"DeRegister: {result.IsSuccess}");

                return new DeviceServerResult(result: result.IsSuccess, statusCode: 200, errorMessage: result?.ErrorDetail, message: result?.Result?.Message);
            }
            catch (Exception e)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"DeRegister: {e.Message}");
                return new DeviceServerResult(result: false, statusCode: 400, errorMessage: e.Message, message: null);
            }

        }

        /// <summary>
        /// The completion callback is registered first. If the service is down, Register buffers
        /// the request and returns failure, so this method throws AgentServiceException while the
        /// timer still replays the registration later. The POST itself is not wrapped in a try, so
        /// client exceptions reach the caller.
        /// </summary>
        public  DeviceServerResult GenerateServiceBundle(string outputDirPath, string RequestTargetDay)
        {
            var requestResult = Register(DeviceCommunicationEventType.ServiceBundleEvent, "ServiceBundleCompleted");

            if (!requestResult.IsSuccess)
            {
                throw new AgentServiceException($"MS Service Bundle content is missing. Please check that your MS is upgraded to the newest Instrument Control Software. Error Details: " +
                    $"Unable to register service bundle complete event with TNG {requestResult?.ErrorMessage}");
            }

            TngOutputDirectory body = new TngOutputDirectory
            {
                outputDirectory = outputDirPath,
                targetDate = RequestTargetDay
            };


            var result = _dIClient.SendPostRequestH<RegisterTNGResponse>(body: body, url: "system/maintenance/service_bundle",headers: Headers);
            

            // The mapping differs from Register: Error becomes errorMessage and ErrorDetail
            // becomes message.
            return new DeviceServerResult(result: result.IsSuccess, statusCode: 200, errorMessage: result?.Error, message: result?.ErrorDetail);
        }

        /// <summary>
        /// Names other than the two cases are ignored and nothing is raised.
        /// </summary>
        public virtual void Invoke(string eventName, object eventDetails)
        {
            switch (eventName)
            {
                case "ServiceBundleCompleted":
                    ServerEventDetail eventSessionDetailinvokeBundle = new ServerEventDetail
                    {
                        EventName = $"ServiceBundleCompleted",
                        ServerResponse = eventDetails
                    };

                    OnServerEvent?.Invoke(this, new ServerEventArgs(eventSessionDetailinvokeBundle));
                    break;
                case "SessionComplete":
                    ServerEventDetail eventSessionDetailinvokeClosed = new ServerEventDetail
                    {
                        EventName = $"SessionComplete",
                        ServerResponse = eventDetails
                    };

                    OnServerEvent?.Invoke(this, new ServerEventArgs(eventSessionDetailinvokeClosed));
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Certificates with policy errors are accepted only when the sender is an HttpWebRequest
        /// whose host matches the host of BaseUri, compared case-insensitively. A BaseUri that is
        /// null or not absolute makes TryCreate fail, and then every such certificate is rejected.
        /// </summary>
        public bool RemoteCertificateValidationCallback(object sender,
                                                           X509Certificate certificate,
                                                           X509Chain chain,
                                                           SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // Only the configured TNG service host may present an untrusted certificate
            var request = sender as HttpWebRequest;
            Uri tngUri;
            return request != null
                && Uri.TryCreate(BaseUri, UriKind.Absolute, out tngUri)
                && string.Equals(request.RequestUri.Host, tngUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ServicePointManager settings apply to the whole process. Delegates registered by other
        /// instances remain attached, and SecurityProtocol is overwritten to TLS 1.2 alone for
        /// every connection.
        /// </summary>
        public void SetSSLAuthentication()
        {
            ///Remove ServerCertificateValidationCallback to avoid duplication each time RemoteCertificateValidationCallback is called
            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Remove(ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback));
            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationCallback;
            
            ///Added SSL Tls12 protocol for using HTTPS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        #region IDisposable Support
        /// <summary>
        /// Only the timer is released and there is no finalizer, so Dispose(false) only sets this
        /// flag.
        /// </summary>
        private bool _disposed = false; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _tngCommuncationBasePingTimer?.Dispose();
            }

            _disposed = true;
        }
        #endregion
    }
}
