/*
 * Wraps HTTP calls to one DI service on top of ApiClientBaseClass. The base client is rooted at
 * basePath plus the gateway path, signature calls use absolute URLs under basePath plus the tng
 * path, and discovery is sent with basePath itself. Ping asks discover/device for system
 * information and gates webhook registration, deregistration and the full-signature GET.
 * RegisterForSignature posts a webhook request with a fresh secret and keeps the returned ID for
 * DeRegisterSignature. SendSignature serializes and validates a packet, sends it to the cloud when
 * the instrument token has a device ID, and stores it locally with a sent flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Brimerel.Adapt.BaseModel;
using Brimerel.Adapt.Signature.Contracts.Signature;
using Brimerel.Adapt.Signature.Contracts.SerializationHelper;
using Brimerel.ApiClientBase;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Agent.InstrumentConfigReporter.DIClients
{
    /// <seealso cref="Brimerel.ApiClientBase.ApiClientBaseClass" />
    public class DICommunicationBase : ApiClientBaseClass
    {
        readonly IProgressNotifier _progressNotifier;

        /// <summary>
        /// The configured service root with no suffix; passed along with the discover/device
        /// request.
        /// </summary>
        private string _basePath;

        #region Properties

            /// <summary>
            /// Holds the service id given to the constructor and is the log source for most
            /// messages in this class.
            /// </summary>
            string Instrument;
            /// <summary>
            /// basePath followed by secureUrl; the prefix for the webhook and monitor/signature
            /// URLs.
            /// </summary>
            string baseSecureurl;
        #endregion

        private readonly ISignatureManager _signatureManager;
        private readonly ISignatureDb _signatureDb;
        private readonly ISignatureEventSource _signatureEventSource;

		private readonly ITokenUtilityWrapper _tokenUtilityWrapper;

		/// <summary>
		/// Taken from a successful webhook registration; DeRegisterSignature builds its delete URL
		/// from it, so it is only meaningful after RegisterForSignature succeeded.
		/// </summary>
		public string SignatureId { get; set; }
        /// <summary>
        /// A new GUID on every registration attempt, sent as the webhook's secret.
        /// </summary>
        public string SignatureSecret { get; set; }
        public string AgentEndPoint { get; set; }


        /// <summary>
        /// Shared by all instances and appended to each basePath.
        /// </summary>
        static string secureUrl = "/ddi/v1/tng/";

        /// <summary>
        /// Raised by InvokeSignatureEvent only for SignatureComplete events.
        /// </summary>
        public event EventHandler<ServerEventArgs> OnSignatureEvent;


        /// <summary>
        /// The base class receives basePath + "/gw/inst/ext/". baseSecureurl gets basePath +
        /// "/ddi/v1/tng/", so a basePath of P gives P/gw/inst/ext/ and P/ddi/v1/tng/.
        /// </summary>
        public DICommunicationBase(IProgressNotifier progressNotifier,
            string basePath, string serviceId, ISignatureEventSource signatureEventSource,
            ISignatureManager signatureManager, ISignatureDb signatureDb, 
            ITokenUtilityWrapper tokenUtilityWrapper) : base(basePath + "/gw/inst/ext/", serviceId,null)
        {

            #region  Class Initializer
            _progressNotifier = progressNotifier;

			_basePath = basePath;
            _signatureManager = signatureManager;
            _signatureDb = signatureDb;
            _signatureEventSource = signatureEventSource;
            _tokenUtilityWrapper = tokenUtilityWrapper;
            #endregion

            #region Properties

            IsGatewayClient = false;
            baseSecureurl = basePath + secureUrl;
            Instrument = serviceId;
            #endregion

        }

        #region IDiClient Implementation
        #region Signature APIs

        public string deviceType { get; set; }

        /// <summary>
        /// Reports every failure (dead service, rejected post, any exception) as a 400 result
        /// instead of throwing; only success gives 200.
        /// </summary>
        public DeviceServerResult RegisterForSignature(List<HeaderValue> Headers)
        {
            try
            {
                SetSSLAuthentication();

                // The secret is replaced before the Ping check, so even an attempt that stops at
                // the ping changes it.
                SignatureSecret = Guid.NewGuid().ToString();
                SignatureRequest SignatureRequest = new SignatureRequest
                {
                    Name = "monitor/signature",
                    Secret = SignatureSecret,
                    Callback = "https://127.0.0.1:42828/agent/secure/inst/tng/events/Signature"
                };

                // Ping comes after the SSL setup, so the discovery request also runs under the
                // certificate callback and TLS 1.2.
                if (!Ping())
                {
                    return new DeviceServerResult(false, 400, "DI Service not alive, buffering request", null);
                }

                // Posts to baseSecureurl + webhooks/monitor/signature with the caller's header
                // list.
                var Result = this.SendPostRequest<SignatureResponse>(SignatureRequest, $"{baseSecureurl}webhooks/monitor/signature", Headers);
                _progressNotifier.RaiseNotifyLogOnly(Instrument, $"RegisterForSignature: {Result.IsSuccess}");

                if (!Result.IsSuccess)
                {
                    return new DeviceServerResult(false, 400, $"DI Register Signature Event failed : {Result.ErrorDetail}", null);
                }
                
                _progressNotifier.RaiseNotifyLogOnly(Instrument, $"RegisterForSignature: {Result.Result}");
                // Keeps the webhook ID that DeRegisterSignature later needs.
                SignatureId = Result.Result.ID;

                return new DeviceServerResult(Result.IsSuccess, 200, Result?.ErrorDetail);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotify("RegisterForSignature Exception : " + Instrument, ex.Message, ProgressNotifyColor.Error);

                return new DeviceServerResult(false, 400, ex.Message);
            }

        }

        /// <summary>
        /// Sends a DELETE to baseSecureurl + webhooks/{SignatureId}. Like registration, it returns
        /// 400 results rather than throwing.
        /// </summary>
        public DeviceServerResult DeRegisterSignature(List<HeaderValue> Headers)
        {
            try
            {
                SetSSLAuthentication();
                
                if (!Ping())
                {
                    return new DeviceServerResult(false, 400, "Service DI not alive while Siganture De-Register", null);
                }

                SignatureRequest SignatureRequest = new SignatureRequest
                {
                    ID = SignatureId
                };

                // Only the ID in the URL identifies the webhook; the request object built above is
                // not sent.
                var Result = this.SendDeleteRequest<SignatureDeRegisterResponse>($"{baseSecureurl}webhooks/{SignatureId}", Headers);
                _progressNotifier.RaiseNotifyLogOnly(Instrument, $"DeRegisterSignature: {Result.IsSuccess}");

                if (!Result.IsSuccess)
                {
                    return new DeviceServerResult(false, 400, $"DI De-register Signature Event failed : {Result.ErrorDetail}", null);
                }
                
                return new DeviceServerResult(Result.IsSuccess, 200, Result?.ErrorDetail);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotify("DeRegisterSignature Exception : " + Instrument, ex.Message, ProgressNotifyColor.Error);
                return new DeviceServerResult(false, 400, ex.Message);
            }

        }

        /// <summary>
        /// This will receive events from Device
        /// send data to Agent/Webhook interface (VirtualGateway)
        /// </summary>
        public void InvokeSignatureEvent(string eventName, object eventDetails)
        {
            if (eventName == "SignatureComplete")
            {
                var data = eventDetails as TngSignatureResponse;
                _progressNotifier?.RaiseNotify(Instrument, "InvokeSignatureEvent" + data.Data, ProgressNotifyColor.Normal);
                var serverEventDetail = new ServerEventDetail
                {
                    EventName = "SignatureComplete",
                    ServerResponse = eventDetails,
                };
                // Passes the original payload object through unchanged as ServerResponse; with no
                // subscribers nothing further happens.
                OnSignatureEvent?.Invoke(this, new ServerEventArgs(serverEventDetail));
            }

        }

        /// <summary>
        /// Returns a response with null Data when the service does not answer Ping or the request
        /// fails. Any other failure is rethrown as a new Exception, so callers must handle both outcomes.
        /// </summary>
        public TngSignatureResponse GetSystemFullSignature(List<HeaderValue> Headers)
        {
            try
            {
                // The helper is used twice below: once to serialize the untyped body and once to
                // read it back.
                JsonHelper jsonHelper = new JsonHelper();
                //Try to check DI System
                if (!Ping())
                {
                    return new TngSignatureResponse() { Data = null };
                }
                //Get Full Signature Packet on Startup 
                var Result = SendGetRequest<object>($"{baseSecureurl}monitor/signature", Headers);
                if (!Result.IsSuccess)
                {
                    return new TngSignatureResponse() { Data = null };
                }
                string signaturedata = jsonHelper.SearializeJson(Result.Result, Newtonsoft.Json.Formatting.None);
                var FullSignature = jsonHelper.Deserialize<SignaturePacket>(signaturedata);

                _progressNotifier.RaiseNotifyLogOnly(Instrument, "GetSystemFullSignature  : Full Signature Received");

                return new TngSignatureResponse() { Data = FullSignature };
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(Instrument, $"GetSystemFullSignature: {ex.Message}");
                // The new exception carries only the original message, not the original exception
                // as its inner exception.
                throw new Exception($"DI Service did not return any response: {ex.Message}");
            }
        }


        #endregion
        #region Security

        /// <summary>
        /// Accepts a server certificate only when the platform reported no chain, name-mismatch or
        /// missing-certificate errors.
        /// </summary>
        private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }


        /// <summary>
        /// ServicePointManager settings are process-wide, so this affects every request in the
        /// process. Removing before adding keeps one copy of this instance's handler, and the
        /// protocol is set to TLS 1.2 alone, replacing any earlier flags.
        /// </summary>
        private void SetSSLAuthentication()
        {

            ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        bool _isAlive = false;
        /// <summary>
        /// Written by Ping and by a successful GetDeviceSystemInformation; it holds only the latest
        /// outcome.
        /// </summary>
        public bool IsAlive { get { return _isAlive; } private set { _isAlive = value; } }
        string diEventLogger = "DI Event Logger";

        /// <summary>
        /// Alive means discover/device returned a non-null result. A thrown exception means not
        /// alive.
        /// </summary>
        public bool Ping()
        {
            _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI : Ping - function started");
            try
            {
                _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI : Ping - inside try");
                // An exception from discovery is caught below and reported as not alive, so Ping
                // itself does not throw.
                SystemInformationDI result = GetDeviceSystemInformation();
                IsAlive = result != null ? true : false;

                _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI : Ping - IsAlive {IsAlive}");
                return IsAlive;
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(Instrument, $"Ping: {ex.Message}");
                IsAlive = false;
                return IsAlive;
            }
        }

        /// <summary>
        /// Returns null when the base call returns null. On a failed request it logs the error and
        /// returns whatever Result holds. Any exception is rethrown with its message only, which
        /// Ping turns into not alive.
        /// </summary>
        public SystemInformationDI GetDeviceSystemInformation()
        {
            try
            {
                BaseResult<SystemInformationDI> Result = SendGetRequest<SystemInformationDI>("discover/device", null, _basePath);
                _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI " + Instrument + " : Base Path - " + _basePath);
                _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI {Instrument} : Unable to get system information from DI Client, ret IsSuccess :  {Result?.IsSuccess} ");

                if (Result != null && (!Result.IsSuccess))
                {
                    _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI " + Instrument + " : Unable to get system information from DI Client, error message :  " + Result.ErrorDetail + " ");
                    return Result.Result;
                }
                else if (Result != null && Result.IsSuccess)
                {
                    IsAlive = true;
                    _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SystemInformationDI  {Instrument} : IsAlive : {IsAlive}");
                }
                return Result?.Result;
            }
            catch (Exception ex)
            {
                _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"GetDeviceSystemInformation: {ex.Message}");
                throw new Exception($"DI Service did not return any response: { ex.Message}");
            }
        }

        #region Signature

        /// <summary>
        /// Catches and logs every exception, so callers never see one, and a null response does
        /// nothing. The packet is stored locally only when discovery returns system information;
        /// sentToCloud is stored as 1 when the signature manager reported success, else 0.
        /// </summary>
        public void SendSignature(TngSignatureResponse responseData)
        {
            _progressNotifier?.RaiseNotifyLogOnly(Instrument, "SendSignature : function started");
            try
            {
                // Stays 0 when there is no token, no device ID or a failed cloud send.
                int sentToCloud = 0;
                JsonHelper sigJsonHelper = new JsonHelper();
                if (responseData != null)
                {
                    _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SendSignature : Calling ValidateSignaturePacket function");
                    var (sigJson, IsValidJsonSignature) = ValidateSignaturePacket(responseData, out IList<string> errors);
                    _progressNotifier?.RaiseNotifyLogOnly(Instrument, $"SendSignature : Is Signature valid - {IsValidJsonSignature}");
                    if (errors != null && errors.Count > 0)
                    {
                        // Puts each error on its own line after a timestamp and closes with a
                        // dashed separator; the result is shown with RaiseNotify, not only logged.
                        string message = string.Format("{0}\n - {1} \n-------------------------------------------------------------------------------------------------", DateTime.Now, string.Join("\n - ", errors));
                        _progressNotifier.RaiseNotify(Instrument + "Signature", message, ProgressNotifyColor.Normal);
                    }
                    _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", $" is valid json : {IsValidJsonSignature} ");
                    if (IsValidJsonSignature && sigJson != null)
                    {
                        // The token supplies the device ID that the cloud send needs; without one
                        // the packet is still stored locally with 0.
                        AdaptUserNameInstrumentToken adaptUserNameInstrumentToken = _tokenUtilityWrapper.InstrumentTokenToUnt();

                        if (adaptUserNameInstrumentToken != null && adaptUserNameInstrumentToken.DeviceId != null)
                        {
                            _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", $" Registered DeviceId : " + adaptUserNameInstrumentToken.DeviceId);
                            var resp = _signatureManager.SendSignaturePacket(sigJson, adaptUserNameInstrumentToken.DeviceId);
                            _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", $" Api response : {resp}");
                            //check for response to set DB update
                            if (resp)
                            {
                                sentToCloud = 1;
                            }
                        }
                        _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", $" Sent to Cloud : {sentToCloud}");
                        // A second discovery call, made to get the model, type and serial number
                        // for the device record.
                        SystemInformationDI sysInfo = GetDeviceSystemInformation();
                        if (sysInfo != null)
                        {
                            // The returned deviceID goes with the packet to InsertSigDataIntoDB.
                            int deviceID = _signatureDb.SignatureDataManager.InsertDeviceDataIntoDB(sysInfo.ModelName, sysInfo.Type, sysInfo.SerialNumber);
                            // The validated JSON is deserialized again to get the packet object
                            // that is stored.
                            var sigPacket = sigJsonHelper.Deserialize<SignaturePacket>(sigJson);
                            _signatureDb.SignatureDataManager.InsertSigDataIntoDB(sigPacket, sentToCloud, deviceID, "none", 0, false);
                            _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", $"sigPacket : {sigPacket.Graph} , sentToCloud : {sentToCloud} ,deviceID:{deviceID}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", "Error on Signature Session event : " + ex.Message);
            }

        }

        /// <summary>
        /// Validate Signature Packet agains schema 
        /// </summary>
        /// <param name="tngSignatureResponseData">signature packet from device</param>
        /// <returns>json (string) or null, and whether it is valid</returns>
        private (string json, bool isValid) ValidateSignaturePacket(TngSignatureResponse tngSignatureResponseData, out IList<string> errors)
        {
            JsonHelper sigJsonHelper = new JsonHelper();
            _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", "ValidateSignaturePacket : function started");

            bool isValid = false;

            string sigJson = sigJsonHelper.SearializeJson(tngSignatureResponseData.Data, Newtonsoft.Json.Formatting.None);
            try
            {
                isValid = sigJsonHelper.ValidateJsonString(sigJson, out errors);
                _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", $" is valid json : {isValid} , errors :{errors.Count} ");
                return (sigJson, isValid);
            }
            catch (Exception ex)
            {
                errors = new List<string> { };
                errors.Add(ex.Message);
                _progressNotifier.RaiseNotifyLogOnly(Instrument + "Signature", "Error on Validating Signature : " + ex.Message);
                return (null, isValid);
            }
        }


        #endregion

        #endregion

        #endregion
    }
}
