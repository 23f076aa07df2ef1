// Stand-in for the TNG and the Chromeleon/GC device-integration services (devices outside this program); see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceServices
{
    /// <summary>
    /// One device service on its base URLs. It answers from its section of the data file, read again
    /// on every request: system/information from SoftwareVersion, discover/device from Device and
    /// ddi/v1/tng/monitor/signature from Signature (no entry: 404). It keeps the event registrations
    /// and signature webhooks made with it, and calls them back when asked: POST
    /// standin/events/{topic} and standin/webhooks/{EventName}.
    /// </summary>
    public class DeviceService
    {
        private const string WebhooksRoute = "ddi/v1/tng/webhooks/";
        private const string EventsControl = "standin/events/";
        private const string WebhooksControl = "standin/webhooks/";
        // The agent's https callback endpoint on 127.0.0.1 presents a self-signed certificate.
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true
        }) { Timeout = TimeSpan.FromSeconds(60) };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _name;
        private readonly string _dataFile;
        private readonly Recorder _recorder;
        private readonly List<JObject> _registrations = new List<JObject>();
        private readonly Dictionary<string, JObject> _webhooks = new Dictionary<string, JObject>();
        private int _webhookCount;

        public DeviceService(string name, string dataFile, Recorder recorder)
        {
            _name = name;
            _dataFile = dataFile;
            _recorder = recorder;
        }

        public void Start(IEnumerable<string> urls)
        {
            foreach (var url in urls)
            {
                _listener.Prefixes.Add(url.TrimEnd('/') + "/");
            }
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                var context = _listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            string text;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                text = reader.ReadToEnd();
            }

            JToken body = null;
            int status;
            JToken answer;
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
                (status, answer) = Answer(request.HttpMethod, path, body);
            }
            catch (Exception ex)
            {
                (status, answer) = (500, ex.Message);
            }
            _recorder.Record(new
            {
                Time = DateTime.UtcNow, Service = _name, Method = request.HttpMethod, Path = path,
                Authorization = request.Headers["Authorization"], Request = body, Status = status, Response = answer
            });

            var bytes = Encoding.UTF8.GetBytes(answer == null ? "" : answer.ToString(Formatting.None));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException)
            {
                // The caller went away.
            }
        }

        private (int Status, JToken Answer) Answer(string method, string path, JToken body)
        {
            var section = JObject.Parse(File.ReadAllText(_dataFile))[_name] as JObject ?? new JObject();
            var route = method + " " + path;
            switch (route)
            {
                case "GET system/information":
                    return Entry(section["SoftwareVersion"] == null ? null : new JObject { ["SoftwareVersion"] = section["SoftwareVersion"] });
                case "GET discover/device":
                    return Entry(section["Device"]);
                case "GET ddi/v1/tng/monitor/signature":
                    return Entry(section["Signature"]);
                case "POST system/client/registration/register":
                    lock (_registrations)
                    {
                        _registrations.Add((JObject)body);
                    }
                    return (200, Message("Registered " + body["EndPoint"]));
                case "POST system/client/registration/deregister":
                    int removed;
                    lock (_registrations)
                    {
                        // Without a topic the endpoint is the agent's base: all of its registrations go.
                        var endPoint = (string)body["EndPoint"];
                        removed = _registrations.RemoveAll(r => JToken.DeepEquals(r["EventType"], body["EventType"])
                            && ((string)r["EndPoint"] == endPoint || ((string)r["EndPoint"]).StartsWith(endPoint + "/")));
                    }
                    return (200, Message("Deregistered " + removed));
                case "POST system/maintenance/service_bundle":
                    return (200, Message("Service bundle requested for " + body["targetDate"]));
                case "POST " + WebhooksRoute + "monitor/signature":
                    string id;
                    lock (_webhooks)
                    {
                        id = _name + "-" + ++_webhookCount;
                        _webhooks[id] = (JObject)body;
                    }
                    return (200, new JObject { ["ID"] = id });
            }

            if (method == "DELETE" && path.StartsWith(WebhooksRoute))
            {
                lock (_webhooks)
                {
                    return _webhooks.Remove(path.Substring(WebhooksRoute.Length)) ? (200, new JObject()) : (404, null);
                }
            }
            if (method == "POST" && path.StartsWith(EventsControl))
            {
                var topic = path.Substring(EventsControl.Length);
                List<string> endPoints;
                lock (_registrations)
                {
                    endPoints = _registrations.Select(r => (string)r["EndPoint"]).Where(e => e.EndsWith("/" + topic)).ToList();
                }
                return (200, new JArray(endPoints.Select(e => CallBack(e, topic, body ?? new JObject()))));
            }
            if (method == "POST" && path.StartsWith(WebhooksControl))
            {
                var eventName = path.Substring(WebhooksControl.Length);
                List<string> callbacks;
                lock (_webhooks)
                {
                    callbacks = _webhooks.Values.Select(w => (string)w["Callback"]).ToList();
                }
                var details = new JObject { ["EventName"] = eventName, ["Data"] = body ?? section["Signature"] };
                return (200, new JArray(callbacks.Select(c => CallBack(c, eventName, details))));
            }
            return (404, null);
        }

        /// <summary>Posts the event to a callback of the agent (loopback only) and records the outcome.</summary>
        private JObject CallBack(string url, string eventName, JToken details)
        {
            string outcome;
            try
            {
                if (!new Uri(url).IsLoopback)
                {
                    throw new InvalidOperationException("not a loopback address");
                }
                using (var content = new StringContent(details.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var response = Http.PostAsync(url, content).GetAwaiter().GetResult())
                {
                    outcome = ((int)response.StatusCode).ToString();
                }
            }
            catch (Exception ex)
            {
                outcome = ex.GetBaseException().Message;
            }
            var result = new JObject { ["Callback"] = url, ["Event"] = eventName, ["Status"] = outcome };
            _recorder.Record(new { Time = DateTime.UtcNow, Service = _name, Callback = url, Event = eventName, Status = outcome });
            return result;
        }

        private static (int, JToken) Entry(JToken entry)
        {
            return entry == null || entry.Type == JTokenType.Null ? (404, null) : (200, entry);
        }

        private static JObject Message(string message)
        {
            return new JObject { ["Message"] = message };
        }
    }
}
