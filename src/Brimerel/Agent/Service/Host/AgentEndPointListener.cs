/*
 * Runs a small loopback HTTP server. Start registers the prefixes and arms the first asynchronous
 * accept, and each accepted request re-arms the next accept before it is handled. The body is
 * parsed as JSON and dispatched by path, and the reply is a bare status code. The invokers and the
 * signature source are resolved lazily, on the first request that needs them. Errors go to the
 * progress notifier, and each handled request is logged with its method, path and status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Agent.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Newtonsoft.Json.Linq;

namespace Brimerel.Agent.Service.Host
{
    /// <summary>
    /// The agent's local endpoint that the device services call back (the AgentEndPoint of
    /// TngCommunicationBase.SetEndPoints). POST agent/inst/tng/events/{topic} goes to each TNG event
    /// invoker (the plain and the secure manager; either may have registered the topic). POST
    /// agent/secure/inst/tng/events/Signature, body {"EventName": ..., "Data": signature packet}, goes
    /// to the signature event source. The https address answers only when a certificate is bound to
    /// its port (see README.md).
    /// </summary>
    public class AgentEndPointListener : IDisposable
    {
        private const string EventSource = "AgentEndPoint";
        /// <summary>
        /// The trailing slash makes the topic everything after the route, so a path of EventsRoute
        /// plus Status yields the topic Status.
        /// </summary>
        private const string EventsRoute = InstConfigConstants.TNGServiceEventPath + "/";
        private const string SignatureRoute = InstConfigConstants.TNGSecureServiceEventPath + "/Signature";

        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Lazy, so the invokers and the signature source are built when a request first needs them
        /// and not when the listener is constructed.
        /// </summary>
        private readonly Lazy<IEnumerable<IDeviceEventInvoker>> _deviceEventInvokers;
        private readonly Lazy<ISignatureEventSource> _signatureEventSource;
        private readonly IProgressNotifier _progressNotifier;

        public AgentEndPointListener(Lazy<IEnumerable<IDeviceEventInvoker>> deviceEventInvokers,
            Lazy<ISignatureEventSource> signatureEventSource, IProgressNotifier progressNotifier)
        {
            _deviceEventInvokers = deviceEventInvokers;
            _signatureEventSource = signatureEventSource;
            _progressNotifier = progressNotifier;
        }

        public void Start()
        {
            // If Start throws for either prefix, for example when no certificate is bound to the
            // https port, the error is reported and nothing is accepted.
            _listener.Prefixes.Add("http://127.0.0.1:42830/");
            _listener.Prefixes.Add("https://127.0.0.1:42828/");
            try
            {
                _listener.Start();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is SocketException)
            {
                _progressNotifier.RaiseNotifyError(EventSource, ex, "The agent endpoint could not listen", nameof(Start));
                return;
            }
            // Arms the first accept; OnRequest arms each following one.
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult asyncResult)
        {
            HttpListenerContext context;
            try
            {
                // The next accept is armed before this request is handled, so a slow handler does
                // not hold up new requests. After Dispose, EndGetContext throws and the chain ends
                // quietly.
                context = _listener.EndGetContext(asyncResult);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException || ex is InvalidOperationException)
            {
                return; // closed
            }

            // Slashes are trimmed so that /x/ and x both compare equal to the route constants.
            var path = context.Request.Url.AbsolutePath.Trim('/');
            var status = 200;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }
                // An empty or whitespace body gives null details; malformed JSON throws and ends
                // as a 500.
                var details = string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body);

                if (path.Equals(SignatureRoute, StringComparison.OrdinalIgnoreCase))
                {
                    // EventName is read from the body and the whole body is mapped onto
                    // TngSignatureResponse; with no body the name is null and the response is a
                    // new empty one.
                    _signatureEventSource.Value.InvokeSignatureEvent((string)details?["EventName"],
                        details?.ToObject<TngSignatureResponse>() ?? new TngSignatureResponse());
                }
                else if (path.StartsWith(EventsRoute, StringComparison.OrdinalIgnoreCase) && path.Length > EventsRoute.Length)
                {
                    // The length check above guarantees a non-empty topic, which every invoker
                    // receives because either may have registered it.
                    foreach (var invoker in _deviceEventInvokers.Value)
                    {
                        invoker.Invoke(path.Substring(EventsRoute.Length), details);
                    }
                }
                else
                {
                    // Any other path, the events route with no topic included, gets 404 without
                    // reaching a handler.
                    status = 404;
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading, parsing or dispatching becomes a 500 and is reported
                // with the path.
                status = 500;
                _progressNotifier.RaiseNotifyError(EventSource, ex, "Error on " + path, nameof(OnRequest));
            }
            _progressNotifier.RaiseNotifyLogOnly(EventSource, context.Request.HttpMethod + " " + path + ": " + status);
            try
            {
                // Close sends the status with an empty body; if the caller has already
                // disconnected these calls throw, and the exception is ignored.
                context.Response.StatusCode = status;
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException)
            {
                // The caller went away.
            }
        }

        public void Dispose()
        {
            // Closing completes the pending accept with an exception, which stops the chain in
            // OnRequest.
            _listener.Close();
        }
    }
}
