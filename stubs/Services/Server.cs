// Stand-in for the game's web services (statistics service, its stats page, crash-report form): one local HTTP server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Services {
    public class Player {
        public int PlayerId;
        public string PlayerSecret;
    }

    public class Session {
        public int PlayerId, SessionId;
        public bool Ended;
    }

    public class Event {
        public string Type;
        public int Time;
        public object Data;
    }

    public class EventBatch {
        public int PlayerId, SessionId;
        public List<Event> Events;
    }

    // Keeps what it is sent and answers from it. Statistics service: GET player/create_new, POST session/begin,
    // session/end and event/notify_batch (JSON); stats page: GET player/register?playerId=..&playerSecret=..;
    // crash reports: GET crash/form (the form page), POST crash/submit (form fields), GET crash/reports (JSON list).
    public class Server : IDisposable {
        public readonly List<Player> Players = new List<Player>();
        public readonly List<Session> Sessions = new List<Session>();
        public readonly List<EventBatch> Batches = new List<EventBatch>();
        public readonly List<Dictionary<string, string>> CrashReports = new List<Dictionary<string, string>>();

        readonly HttpListener _Listener = new HttpListener();
        readonly JavaScriptSerializer _Json = new JavaScriptSerializer();

        public Server (int port) {
            _Listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        // Start and Stop may alternate: what was stored stays.
        public void Start () {
            _Listener.Start();
            _Listener.BeginGetContext(OnContext, null);
        }

        public void Stop () {
            _Listener.Stop();
        }

        public void Dispose () {
            _Listener.Close();
        }

        void OnContext (IAsyncResult ar) {
            HttpListenerContext context;
            try {
                context = _Listener.EndGetContext(ar);
            } catch (Exception) {
                return;
            }
            _Listener.BeginGetContext(OnContext, null);

            var request = context.Request;
            var response = context.Response;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            response.ContentType = "application/json";
            string answer;
            try {
                lock (this)
                    answer = Answer(request, body, response);
            } catch (Exception ex) {
                response.StatusCode = 400;
                answer = _Json.Serialize(new { Success = false, Error = ex.Message });
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        Session OpenSession (int playerId, int sessionId) {
            return Sessions.Find((s) => (s.PlayerId == playerId) && (s.SessionId == sessionId) && !s.Ended);
        }

        string Answer (HttpListenerRequest request, string body, HttpListenerResponse response) {
            switch (request.HttpMethod + " " + request.Url.AbsolutePath) {
                case "GET /player/create_new": {
                    var player = new Player { PlayerId = Players.Count + 1, PlayerSecret = Guid.NewGuid().ToString("N") };
                    Players.Add(player);
                    return _Json.Serialize(new { Success = true, player.PlayerId, player.PlayerSecret });
                }
                case "POST /session/begin": {
                    var playerId = _Json.Deserialize<Session>(body).PlayerId;
                    if (!Players.Exists((p) => p.PlayerId == playerId))
                        throw new Exception("No such player");
                    var session = new Session { PlayerId = playerId, SessionId = Sessions.Count + 1 };
                    Sessions.Add(session);
                    return _Json.Serialize(new { Success = true, session.SessionId });
                }
                case "POST /session/end": {
                    var ending = _Json.Deserialize<Session>(body);
                    var session = OpenSession(ending.PlayerId, ending.SessionId);
                    if (session == null)
                        throw new Exception("No such open session");
                    session.Ended = true;
                    return _Json.Serialize(new { Success = true });
                }
                case "POST /event/notify_batch": {
                    var batch = _Json.Deserialize<EventBatch>(body);
                    if ((OpenSession(batch.PlayerId, batch.SessionId) == null) || (batch.Events == null))
                        throw new Exception("No such open session");
                    Batches.Add(batch);
                    return _Json.Serialize(new { Success = true, EventsStored = batch.Events.Count });
                }
                case "GET /player/register": {
                    var q = request.QueryString;
                    var player = Players.Find((p) => (p.PlayerId.ToString() == q["playerId"]) && (p.PlayerSecret == q["playerSecret"]));
                    if (player == null)
                        throw new Exception("No such player");
                    response.ContentType = "text/html";
                    var html = new StringBuilder(string.Format("<html><head><title>Player {0}</title></head><body><h1>Player {0}</h1>", player.PlayerId));
                    foreach (var session in Sessions.Where((s) => s.PlayerId == player.PlayerId)) {
                        var events = Batches.Where((b) => b.SessionId == session.SessionId).SelectMany((b) => b.Events).ToList();
                        html.AppendFormat("<h2>Session {0} ({1}, {2} events)</h2><ul>", session.SessionId, session.Ended ? "ended" : "open", events.Count);
                        foreach (var e in events)
                            html.AppendFormat("<li>{0} ms: {1} {2}</li>", e.Time, HttpUtility.HtmlEncode(e.Type), HttpUtility.HtmlEncode(e.Data));
                        html.Append("</ul>");
                    }
                    return html.Append("</body></html>").ToString();
                }
                case "GET /crash/form":
                    response.ContentType = "text/html";
                    return string.Format(
                        "<html><head><title>Inferus Crash Reports</title></head><body><h1>Inferus Crash Reports</h1>" +
                        "<form action=\"http://{0}/crash/submit\" method=\"POST\">" +
                        "<p>Version <input name=\"entry.3.single\"></p><p>Exception type <input name=\"entry.1.single\"></p>" +
                        "<p>Message <input name=\"entry.0.single\"></p><p>Details <textarea name=\"entry.2.single\"></textarea></p>" +
                        "<input type=\"submit\" value=\"Submit\"></form></body></html>", request.Url.Authority);
                case "POST /crash/submit": {
                    var fields = HttpUtility.ParseQueryString(body);
                    CrashReports.Add(fields.AllKeys.ToDictionary((k) => k, (k) => fields[k]));
                    response.ContentType = "text/html";
                    return "<html><body><p>Thanks! Your report was received.</p></body></html>";
                }
                case "GET /crash/reports":
                    return _Json.Serialize(CrashReports);
            }
            response.StatusCode = 404;
            return _Json.Serialize(new { Success = false, Error = "Not found" });
        }

        // Services.exe PORT: serves on 127.0.0.1:PORT until killed.
        static void Main (string[] args) {
            var server = new Server(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Services listening on http://127.0.0.1:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
