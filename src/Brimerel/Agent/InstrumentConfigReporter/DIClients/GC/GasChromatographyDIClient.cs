/*
 * Drives one GCDI service connection in the same way as the CM client. It uses the GCSecureUrl app
 * setting and its own log sources. GCDIRegistration creates the DICommunicationBase, fetches a
 * bearer token into a shared header list kept fresh by a one-shot timer, and starts a minute-long
 * ping timer after a ten-second delay. The first successful ping registers the signature webhook,
 * attaches the event listener, then fetches and sends the full signature packet. Later
 * SignatureComplete events are forwarded to SendSignature. GCDIRegistration must run first,
 * because every other path uses the fields it sets.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Configuration;
using Brimerel.ApiClientBase;
using Brimerel.Agent.DeviceIdentity;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;


namespace Brimerel.Agent.InstrumentConfigReporter.DIClients.GC
{
    public class GasChromatographyDIClient : IGasChromatographyDIClient
    {
        readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Null until GCDIRegistration runs; the timer callbacks and the event handler all go
        /// through it.
        /// </summary>
        DICommunicationBase _diCommunicationBase;
        /// <summary>
        /// Set only in RunDeviceTimer and never cleared here, so the startup sequence is started
        /// once per client.
        /// </summary>
        bool _isRegistered;
        Timer _tokenTimer;
        Timer _deviceTimer;
        /// <summary>
        /// Carries the bearer token on each signature request and serves as RenewTokenTimer's lock
        /// object.
        /// </summary>
        private List<HeaderValue> Headers;
        /// <summary>
        /// Log source for the webhook-driven send in OnServerEventReceived.
        /// </summary>
        const string sigProcessingManager = "GCSignature";

        readonly ITokenUtilityWrapper _tokenUtilityWrapper;

        /// <summary>
        /// First ping 10 seconds after registration starts, then one per minute.
        /// </summary>
        private readonly TimeSpan _dueTime = TimeSpan.FromSeconds(10);
        private readonly TimeSpan _period = TimeSpan.FromMinutes(1);
        string serviceId = "GCDI";
        string EventSourceGC = "GCDI Event Logger";

        /// <summary>
        /// Read when the object is built; a missing setting gives null, and DICommunicationBase
        /// then builds its paths from the suffixes alone.
        /// </summary>
        string BaseUri = ConfigurationManager.AppSettings["GCSecureUrl"];
        private readonly ISignatureManager _signatureManager;
        private readonly ISignatureDb _signatureDb;
        private readonly ISignatureEventSource _signatureEventSource;
        
        /// <summary>
        /// Stores dependencies only; nothing runs until GCDIRegistration.
        /// </summary>
        public GasChromatographyDIClient(ISignatureEventSource signatureEventSource, IProgressNotifier progressNotifier,
             ISignatureManager signatureManager, ITokenUtilityWrapper tokenUtilityWrapper, ISignatureDb signatureDb)
        {
            _signatureEventSource = signatureEventSource;
            _progressNotifier = progressNotifier;
            _signatureManager = signatureManager;
            _signatureDb = signatureDb;
            _tokenUtilityWrapper = tokenUtilityWrapper;
        }

        public void GCDIRegistration()
        {
            _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, "GCDIRegistration started");
            Headers = new List<HeaderValue>();
            _diCommunicationBase = CreateBaseURI();
            // The timer is armed by the direct call below (a zero due time could fire before
            // _tokenTimer is assigned, and RenewTokenTimer would throw on it).
            _tokenTimer = new Timer(RenewTokenTimer, null, Timeout.Infinite, Timeout.Infinite);
            // Runs synchronously, so the first token attempt finishes and the next renewal is
            // scheduled before the device timer starts.
            RenewTokenTimer(null);

            _deviceTimer = new Timer(RunDeviceTimer, null, _dueTime, _period);

        }
        private DICommunicationBase CreateBaseURI()
        {
            _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, "CreateBaseURI: " + BaseUri);
            return new DICommunicationBase(_progressNotifier, BaseUri, serviceId, _signatureEventSource, 
                _signatureManager, _signatureDb, _tokenUtilityWrapper);
        }
        /// <summary>
        /// Pings on every tick; a failed ping only skips this tick, so registration is tried again
        /// the next minute.
        /// </summary>
        public void RunDeviceTimer(object state)
        {
            if (_diCommunicationBase.Ping())
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, "GCDIRegistration Ping successful");
                if (!_isRegistered)
                {
                    // Set first, so a tick that comes while the sequence still runs does not start it again.
                    _isRegistered = true;
                    _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, "Calling RegisterGCDIOnStartup");
                    RegisterGCDIOnStartup();
                }
            }
        }
     
        /// <summary>
        /// A failed registration is only logged and the sequence goes on. An exception from
        /// GetSystemFullSignature propagates out of this method.
        /// </summary>
        public void RegisterGCDIOnStartup()
        {
            // Signature ON
            var result = _diCommunicationBase.RegisterForSignature(Headers);
            _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, $"RegisterGCDIOnStartup: {result.IsSuccess}");
            if (!result.IsSuccess)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, $"Registering with signature failed, check if 3.4+ is running");
            }
            InitializeSignatureEventListener();

            //Get Full Signature Packet on Startup 
            var fullSignatureResponse = _diCommunicationBase.GetSystemFullSignature(Headers);
            _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, $"GetSystemFullSignature: {fullSignatureResponse}");
            // Null Data means no Ping answer or a failed GET, so nothing is sent.
            if (fullSignatureResponse.Data == null)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, $"Retriving signature data failed");
                return;
            }

            _diCommunicationBase.SendSignature(fullSignatureResponse);

        }
        /// <summary>
        /// Blocks on the async token fetch, replaces the Authorization header and re-arms the timer
        /// from the token's remaining lifetime.
        /// </summary>
        private void RenewTokenTimer(object state)
        {
            _progressNotifier.RaiseNotify("RenewTokenTimer function : ", "");
            lock (Headers)
            {
                // After a failed fetch, or a token valid for 60 s or less, the timer is re-armed for a minute.
                int nextRenewalSeconds = 60;
                try
                {
                    //tenant and resource will pickup defaults if not given

                    string jwt = Factory.GetJsonWebTokenAsync().Result;
                    _progressNotifier.RaiseNotify("RenewTokenTimer function : Jwt Token fetched", "");
                    if (Headers.Count > 0)
                    {
                        // Removes every earlier Authorization entry; other headers stay.
                        Headers.RemoveAll((x) => x.Name == "Authorization");
                    }
                    Headers.Add(new HeaderValue("Authorization", $"Bearer {jwt}"));
                    // Example: 3600 s until expiry re-arms the timer for 3540 s, which renews 60 s
                    // early.
                    int timeUntilNext = Factory.GetJwtExpireInSeconds(jwt);
                    //have it be the expiration time - 1 minute
                    if (timeUntilNext > 60)
                    {
                        nextRenewalSeconds = timeUntilNext - 60; //60 seconds left on jwt now - do again at 59 seconds early
                    }
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyLogOnly(EventSourceGC, $"RenewTokenTimer: {ex.Message}");
                }
                // Runs after failure too, so renewal is retried; e.g. 3540 seconds becomes 3540000
                // ms.
                _tokenTimer.Change(nextRenewalSeconds * 1000, Timeout.Infinite);
            }
        }

        private void InitializeSignatureEventListener()
        {
            // Remove then add keeps a single subscription if this runs again.
            _signatureEventSource.OnSignatureEvent -= OnServerEventReceived;
            _signatureEventSource.OnSignatureEvent += OnServerEventReceived;
        }

        /// <summary>
        /// Handles only SignatureComplete; the direct cast throws for another payload type, and a
        /// null payload is skipped by SendSignature.
        /// </summary>
        private void OnServerEventReceived(object sender, ServerEventArgs serverEventArgs)
        {
            var eventName = serverEventArgs.ServerEventDetail.EventName;

            if (eventName == "SignatureComplete")
            {
                _diCommunicationBase.SendSignature((TngSignatureResponse)serverEventArgs.ServerEventDetail.ServerResponse);
                _progressNotifier.RaiseNotifyLogOnly(sigProcessingManager, "Received response from webhook  ");
            }
        }

    }
}
