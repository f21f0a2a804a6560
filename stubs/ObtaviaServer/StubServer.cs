// Stand-in for an Obtavia groupware server: HTTP on 127.0.0.1, data re-read from a JSON file on each request.
// Written from the client's code (001_ElteTo); it answers from the data and the request, never with canned replies.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ObtaviaServer
{
    public sealed partial class StubServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string dataPath;
        readonly object gate = new object();
        // what the clients changed: read notifications ("module/id"), delivered mails (id -> arrival)
        readonly HashSet<string> readKeys = new HashSet<string>();
        readonly Dictionary<string, DateTime> deliveredMails = new Dictionary<string, DateTime>();

        public StubServer(int port, string dataPath)
        {
            this.dataPath = dataPath;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() => listener.Close();

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath;
                var data = JsonNode.Parse(File.ReadAllText(dataPath));
                (int status, string type, string text) answer;
                lock (gate)
                {
                    var soap = Regex.Match(path, "^/api/(office91|garoon39|garooncloud)/([A-Za-z]+)$");
                    var rest = Regex.Match(path, "^/[og]/rest/([A-Za-z]+)$");
                    var mail = Regex.Match(path, "/mail/api/mail/message(\\d+)$");
                    if (soap.Success && context.Request.HttpMethod == "POST")
                        answer = Soap(data, soap.Groups[2].Value, body);
                    else if (rest.Success && context.Request.HttpMethod == "POST")
                        answer = Rest(data, rest.Groups[1].Value, body, context.Request.Headers["X-Obtavia-Authorization"]);
                    else if (mail.Success && context.Request.HttpMethod == "GET")
                        answer = ReadMail(data, mail.Groups[1].Value) ? (200, "text/html", "<html><body></body></html>") : NotFound();
                    else if (path.EndsWith("/cgi-bin/") && context.Request.HttpMethod == "POST")
                        answer = ReadSpace(data, body);
                    else
                        answer = OpenNotification(data, context.Request.Url.PathAndQuery);
                }
                var bytes = Encoding.UTF8.GetBytes(answer.text);
                response.StatusCode = answer.status;
                response.ContentType = answer.type + "; charset=utf-8";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(e.Message);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                response.Close();
            }
        }

        static (int, string, string) NotFound() => (404, "text/plain", "Not Found");

        // a notification's own URL (as a browser opens it) marks it read
        (int, string, string) OpenNotification(JsonNode data, string pathAndQuery)
        {
            var leaf = Notifications(data).FirstOrDefault(n => (string)n.Item["url"] == pathAndQuery);
            if (leaf.Item == null)
                return NotFound();
            readKeys.Add(leaf.Key);
            return (200, "text/html", "<html><body>" + WebUtility.HtmlEncode((string)leaf.Item["title"]) + "</body></html>");
        }

        // unread mails with that id are read; false where there is none
        bool ReadMail(JsonNode data, string id)
        {
            var mails = Notifications(data).Where(n => n.Module == "mail" && Regex.IsMatch(Text(n.Item["url"]), "message/" + Regex.Escape(id) + "(\\D|$)")).ToList();
            mails.ForEach(n => readKeys.Add(n.Key));
            return mails.Count > 0;
        }

        // a space page as the browser posts it ("index.csp?sid=1#cmt5") reads that space's notifications, or that one comment; not found where none is unread
        (int, string, string) ReadSpace(JsonNode data, string body)
        {
            var page = Regex.Match(body, "sid=(\\d+)(#cmt(\\d+))?");
            var comment = page.Groups[3].Success ? "&cmtId=" + page.Groups[3].Value : "";
            var read = Notifications(data).Where(n => n.Module.StartsWith("space") && Regex.IsMatch(Text(n.Item["url"]), "[?&]sid=" + page.Groups[1].Value + "(\\D.*)?" + Regex.Escape(comment) + "(\\D|$)")).ToList();
            read.ForEach(n => readKeys.Add(n.Key));
            return read.Count > 0 ? (200, "text/html", "<html><body></body></html>") : NotFound();
        }

        #region data

        static JsonObject User(JsonNode data, string login, string password) =>
            data["users"].AsArray().Select(u => u.AsObject())
                .FirstOrDefault(u => (string)u["login"] == login && (string)u["password"] == password);

        static DateTime Date(JsonNode node) => Date((string)node);

        static DateTime Date(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);

        static string Text(JsonNode node) => node == null ? "" : node.ToString();

        static IEnumerable<JsonObject> Events(JsonNode data) => data["events"].AsArray().Select(e => e.AsObject());

        static IEnumerable<string> Ids(JsonObject item, string list) =>
            item[list] == null ? Enumerable.Empty<string>() : item[list].AsArray().Select(Text);

        // the user's events that fall in [from, to]; a repeating event counts while its term overlaps
        static IEnumerable<JsonObject> EventsOf(JsonNode data, string userId, DateTime from, DateTime to) =>
            Events(data).Where(e => Ids(e, "users").Contains(userId)).Where(e =>
            {
                var repeat = e["recurrence"];
                if (repeat != null)
                    return Date(repeat["from"]) <= to && (repeat["until"] == null || Date(repeat["until"]).AddDays(1) > from);
                return Date(e["start"]) <= to && (e["allDay"]?.GetValue<bool>() == true || (string)e["type"] == "banner" ? Date(e["end"]).AddDays(1) : Date(e["end"])) > from;
            });

        // unread notifications, sub-entries flattened, with the mails delivered so far under "mail"
        IEnumerable<(string Module, string Key, string Prefix, JsonObject Item)> Notifications(JsonNode data)
        {
            var modules = data["notifications"].AsObject().SelectMany(m => m.Value.AsArray().SelectMany(entry =>
                entry["items"] == null
                    ? new[] { (m.Key, "", entry.AsObject()) }
                    : entry["items"].AsArray().Select(i => (m.Key, (string)entry["name"], i.AsObject()))));
            var mails = data["mails"].AsArray().Where(m => deliveredMails.ContainsKey((string)m["id"])).Select(m => ("mail", "", new JsonObject
            {
                ["id"] = (string)m["id"],
                ["title"] = (string)m["subject"],
                ["body"] = (string)m["body"],
                ["senderName"] = (string)m["from"],
                ["receivedAt"] = deliveredMails[(string)m["id"]].ToString("s"),
                ["url"] = "/mail/message/" + (string)m["id"],
            }));
            return modules.Concat(mails)
                .Select(n => (n.Item1, n.Item1 + "/" + (string)n.Item3["id"], n.Item2, n.Item3))
                .Where(n => !readKeys.Contains(n.Item2));
        }

        #endregion
    }
}
