/*
 * Talks to the TNG instrument service over its secure HTTP API, sending every call with the shared
 * Headers list, which holds a bearer token. It registers and removes a webhook for signature
 * events, relays incoming signature events to subscribers and fetches the full system signature.
 * The token is fetched once in the constructor and then renewed by a one-shot timer that re-arms
 * itself on each run. RegisterForSignature must succeed before DeRegisterSignature, because the
 * delete URL is built from the ID it stores. The webhook methods report failures as 400 results,
 * while GetSystemFullSignature throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brimerel.Adapt.Util;
using Brimerel.Agent.DeviceIdentity;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ApiClientBase;

namespace Brimerel.Agent.InstrumentConfigReporter.TngManager
{
    internal class TngSecureCommunicationManager : TngCommunicationBase, ISignatureEventSource
    {
        /// <summary>
        /// Source label for the log-only notifications written by the request methods.
        /// </summary>
        public const string EventSourceTNG = "TngSecureCommunicationManager";
        private const string ServiceId = "TNGClient";
        public IDIHeartBeat _diHeartBeat;
        private readonly IProgressNotifier _progressNotifier;
        /// <summary>
        /// Source label used only when logging incoming signature events.
        /// </summary>
        private string tngEventLogger = "TNG Event Logger";
        /// <summary>
        /// Created with both times infinite and later given only one-shot due times through Change,
        /// so it fires once per arming and never on a period.
        /// </summary>
        private Timer _tokenTimer;
        private const string AuthorizationHeaderName = "Authorization";
        /// <summary>
        /// The {0} slot receives the raw token, giving a value such as "Bearer &lt;token&gt;".
        /// </summary>
        private const string AuthorizationHeaderValue = "Bearer {0}";

        public event EventHandler<ServerEventArgs> OnSignatureEvent;

        /// <summary>
        /// Relative prefix for every call, so registration posts to
        /// ddi/v1/tng/webhooks/monitor/signature and the full signature is read from
        /// ddi/v1/tng/monitor/signature.
        /// </summary>
        private static string secureUrl = "ddi/v1/tng/";

        /// <summary>
        /// Null until RegisterForSignature succeeds; DeRegisterSignature puts it into the delete
        /// URL as it stands.
        /// </summary>
        public string SignatureId { get; set; }

        /// <summary>
        /// Replaced with a new GUID on every registration attempt and sent to TNG in the webhook
        /// request.
        /// </summary>
        public string SignatureSecret { get; set; }

        public TngSecureCommunicationManager(IProgressNotifier progressNotifier, IDIHeartBeat diHeartBeat, IDIClientFactory diClientFactory)
            : base(ServiceId, progressNotifier, diHeartBeat, diClientFactory)
        {
            this._progressNotifier = progressNotifier;
            this._diHeartBeat = diHeartBeat;
            // Starts as a new empty list; it is both the header list sent with each request and
            // the object locked during token renewal.
            this.Headers = new List<HeaderValue>();
            _progressNotifier.RaiseNotify("TngSecureCommunicationManager Cctor ", "", ProgressNotifyColor.Silver, null);

            // Not armed here (a due time 0 could fire before _tokenTimer is assigned); each firing
            // is scheduled only by RenewTokenTimer itself.
            _tokenTimer = new System.Threading.Timer(new TimerCallback(RenewTokenTimer), null, Timeout.Infinite, Timeout.Infinite);
            // This renews the token synchronously, so Headers holds an Authorization entry before
            // the constructor returns unless the fetch fails (then it is tried again in a minute).
            RenewTokenTimer(null);
        }

        private void RenewTokenTimer(object state)
        {

            _progressNotifier.RaiseNotify("RenewTokenTimer function : ", "", ProgressNotifyColor.Silver, null);
            lock (Headers)
            {
                // After a failed fetch, or a token valid for 60 s or less, the next renewal is in a minute.
                var nextRenewalSeconds = 60;
                try
                {
                    // Blocks on the async fetch inside the lock, so no request reads Headers while the
                    // old token is being replaced; a failure is logged, not thrown out of the timer
                    // callback or the constructor.
                    var value = Factory.GetJsonWebTokenAsync().Result;
                    _progressNotifier.RaiseNotify("RenewTokenTimer function : Jwt Token fetched", "", ProgressNotifyColor.Silver, null);
                    // Only Authorization entries are removed, so exactly one token header is left
                    // and any other headers are kept.
                    if (Headers.Count > 0)
                    {
                        Headers.RemoveAll(x => x.Name == AuthorizationHeaderName);
                    }
                    Headers.Add(new HeaderValue(AuthorizationHeaderName, String.Format(AuthorizationHeaderValue, value)));
                    // The expiry is read from the token just fetched, in seconds.
                    var expireDurationSeconds = Factory.GetJwtExpireInSeconds(value);
                    // The next renewal is scheduled 60 seconds before expiry, e.g. a token valid for
                    // 3600 s is renewed after 3540 s (3,540,000 ms).
                    if (expireDurationSeconds > 60)
                    {
                        nextRenewalSeconds = expireDurationSeconds - 60;
                    }
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotify("RenewTokenTimer Exception : TngSecureCommunicationManager", ex.Message, ProgressNotifyColor.Red, null);
                }
                // Re-armed after the try/catch, so a failed fetch still schedules another attempt;
                // the period stays infinite.
                _tokenTimer.Change(nextRenewalSeconds * 1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Posts a webhook registration with a fresh secret and a callback on the agent's secure
        /// signature route, and on success keeps the returned ID for later removal. Every failure,
        /// including an exception, comes back as a 400 result rather than a throw.
        /// </summary>
        public DeviceServerResult RegisterForSignature()
        {
            try
            {
                SetSSLAuthentication();
                // The secret is replaced before the heartbeat check, so even a call refused below
                // changes it.
                SignatureSecret = Guid.NewGuid().ToString();

                var request = new SignatureRequest()
                {
                    Name = "monitor/signature",
                    Secret = this.SignatureSecret,
                    Callback = $"{this.AgentEndPoint}/agent/secure/inst/tng/events/Signature",
                };

                // With the heartbeat down the request is not sent and a 400 result is returned.
                if (!_diHeartBeat.IsAlive)
                {
                    return new DeviceServerResult(isSuccess: false, statusCode: 400, message: "TNG Service DI not alive, buffering request");
                }

                var webhookUrl = $"{secureUrl}webhooks/monitor/signature";
                var registerResponse = _dIClient.SendPostRequestH<SignatureResponse>(request, webhookUrl, Headers);

                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"RegisterForSignature: {registerResponse.IsSuccess}");

                if (!registerResponse.IsSuccess)
                {
                    return new DeviceServerResult(isSuccess: false, statusCode: 400, message: "TNG Register Signature Event failed : " + registerResponse.ErrorDetail);
                }

                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"RegisterForSignature: {registerResponse.Result}");

                // Reached only after a successful call; this ID is what DeRegisterSignature later
                // deletes.
                this.SignatureId = registerResponse.Result.ID;

                // IsSuccess is true at this point, so this reports success with status 200.
                return new DeviceServerResult(isSuccess: registerResponse.IsSuccess, statusCode: 200, message: registerResponse?.ErrorDetail);

            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotify("RegisterForSignature Exception : TngSecureCommunicationManager", ex.Message, ProgressNotifyColor.Red, null);
                return new DeviceServerResult(false, 400, ex.Message);
            }

        }

        /// <summary>
        /// Removes the webhook named by SignatureId with a DELETE request; as with registration,
        /// failures and exceptions become 400 results.
        /// </summary>
        public DeviceServerResult DeRegisterSignature()
        {
            try
            {
                SetSSLAuthentication();
                if (!_diHeartBeat.IsAlive)
                {
                    return new DeviceServerResult(isSuccess: false, statusCode: 400, message: "TNG Service DI not alive while Siganture De-Register");
                }

                var request = new SignatureRequest();
                request.ID = this.SignatureId;

                // For example ddi/v1/tng/webhooks/<SignatureId>, using whatever SignatureId holds
                // at the time of the call.
                var webhookUrl = $"{secureUrl}webhooks/{this.SignatureId}";
                var registerResponse = _dIClient.SendDeleteRequestH<SignatureDeRegisterResponse>(webhookUrl, Headers);

                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $"DeRegisterSignature: {registerResponse.IsSuccess}");

                if (!registerResponse.IsSuccess)
                {
                    return new DeviceServerResult(isSuccess: false, statusCode: 400, message: "TNG De-register Signature Event failed : " + registerResponse.ErrorDetail);
                }

                return new DeviceServerResult(isSuccess: registerResponse.IsSuccess, statusCode: 200, message: registerResponse?.ErrorDetail);

            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotify("DeRegisterSignature Exception : TngSecureCommunicationManager", ex.Message, ProgressNotifyColor.Red, null);

                return new DeviceServerResult(false, 400, ex.Message);
            }
        }

        /// <summary>
        /// Raises OnSignatureEvent only for the name SignatureComplete and ignores any other name.
        /// The details object is passed on unchanged as ServerResponse; it is cast to
        /// TngSignatureResponse only for the log line.
        /// </summary>
        public void InvokeSignatureEvent(string eventName, object eventDetails)
        {
            if (eventName == "SignatureComplete")
            {
                var serverResponse = eventDetails as TngSignatureResponse;
                _progressNotifier?.RaiseNotify(tngEventLogger, $"InvokeSignatureEvent{serverResponse.Data}", default(ProgressNotifyColor), null);
                var raiseEvent = new ServerEventDetail
                {
                    EventName = "SignatureComplete",
                    ServerResponse = eventDetails,
                };
                this.OnSignatureEvent?.Invoke(this, new ServerEventArgs(raiseEvent));
            }
        }

        /// <summary>
        /// Reads the full signature from TNG. A down heartbeat or an unsuccessful response yields a
        /// TngSignatureResponse with null Data. An exception is logged and thrown again as a new
        /// Exception that carries only its message.
        /// </summary>
        public TngSignatureResponse GetSystemFullSignature()
        {
            try
            {
                var converter = new Adapt.Signature.Contracts.SerializationHelper.JsonHelper();
                if (!_diHeartBeat.IsAlive)
                {
                    // When the heartbeat is down (or the request fails, below), a response with
                    // null Data is returned rather than an exception.
                    return new TngSignatureResponse() { Data = null };
                }

                var response = _dIClient.SendGetRequestH<Object>(secureUrl + "monitor/signature", Headers);
                if (!response.IsSuccess)
                {
                    return new TngSignatureResponse() { Data = null };
                }
                var result = response.Result;
                // The untyped result is serialized back to JSON and then deserialized into a
                // SignaturePacket, which turns the loosely typed response into the typed packet.
                var jsonResult = converter.SearializeJson(result);
                var signaturePacket = converter.Deserialize<Adapt.Signature.Contracts.Signature.SignaturePacket>(jsonResult);
                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, "GetSystemFullSignature  : Full Signature Received");
                return new TngSignatureResponse() { Data = signaturePacket };
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, "GetSystemFullSignature: " + ex.Message);
                throw new Exception("TNG Service did not return any response: " + ex.Message);
            }
        }
    }
}
