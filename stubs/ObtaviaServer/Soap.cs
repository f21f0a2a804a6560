// Stand-in for an Obtavia groupware server: the SOAP API, as ObtaviaSoapConnector, SoapScheduleService and
// SoapNotificationsService ask for it (login user, schedule, notifications).
using System.Text.Json.Nodes;
using System.Web;
using System.Xml.Linq;

namespace ObtaviaServer
{
    public sealed partial class StubServer
    {
        static readonly XNamespace Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace ScheduleNs = "urn:obtavia:schedule";
        // operation last reported per user and notification, given back as the proxy item's state
        readonly Dictionary<string, string> notificationStates = new Dictionary<string, string>();

        (int, string, string) Soap(JsonNode data, string method, string body)
        {
            // ObtaviaSoapConnector posts the envelope as the form field "data"
            var request = XElement.Parse(HttpUtility.ParseQueryString(body)["data"] ?? body);
            var login = request.Descendants().First(e => e.Name.LocalName == "LoginUser");
            var user = User(data, Local(login, "Name")?.Value, Local(login, "Password")?.Value);
            if (user == null)
                return Answer(500, new XElement(Envelope + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", "Authentication failed"),
                    new XElement("detail",
                        new XElement("code", "AUTH"),
                        new XElement(Envelope + "Auth",
                            new XElement("ResponseCode", "AUTH_FAILED"),
                            new XElement("ResponseMessage", "The user name or password is wrong.")))));

            var userId = Text(user["id"]);
            var parameters = request.Descendants().First(e => e.Name.LocalName == "Body").Elements().First().Elements().FirstOrDefault() ?? new XElement("none");
            XElement returns;
            switch (method.ToLowerInvariant())
            {
                case "officegetloginuser":
                    returns = new XElement("LoginUser", new XAttribute("id", userId), new XAttribute("name", Text(user["name"])));
                    break;
                case "schedulegetevents":
                    var owner = parameters.Element("user")?.Attribute("id")?.Value ?? userId;
                    returns = new XElement("returns", EventsOf(data, owner, Date(parameters.Attribute("start")), Date(parameters.Attribute("end"))).Select(ToXml));
                    break;
                case "schedulegeteventversions":
                    var known = parameters.Elements(ScheduleNs + "event").GroupBy(e => (string)e.Attribute("id")).ToDictionary(g => g.Key, g => (string)g.First().Attribute("version"));
                    var current = EventsOf(data, userId, Date(parameters.Attribute("start")), Date(parameters.Attribute("end"))).ToDictionary(e => Text(e["id"]), e => Text(e["version"]));
                    returns = new XElement("returns", Compare(known, current).Select(c =>
                        new XElement(ScheduleNs + "event", new XAttribute("id", c.Id), new XAttribute("version", c.Version), new XAttribute("operation", c.Operation))));
                    break;
                case "schedulegeteventsbyid":
                    var ids = parameters.Elements("event_id").Select(e => e.Value).ToList();
                    returns = new XElement("returns", Events(data).Where(e => ids.Contains(Text(e["id"]))).Select(ToXml));
                    break;
                case "requestversion":
                    returns = NotificationVersions(data, userId, parameters);
                    break;
                case "requestproxy":
                    var asked = parameters.Elements("item").Select(i => (string)i.Attribute("mid") + "/" + (string)i.Attribute("iid")).ToList();
                    returns = new XElement("returns", Notifications(data).Where(n => asked.Contains(n.Key)).Select(n => new XElement("proxy_item",
                        new XAttribute("mid", n.Module), new XAttribute("iid", Text(n.Item["id"])),
                        new XAttribute("state", notificationStates.GetValueOrDefault(userId + "/" + n.Key) == "modify" ? "update" : "create"),
                        new XAttribute("version", Text(n.Item["version"] ?? "1")),
                        new XAttribute("title", Text(n.Item["title"])), new XAttribute("title_url", Text(n.Item["url"])),
                        new XAttribute("body", Text(n.Item["body"])), new XAttribute("sender_name", Text(n.Item["senderName"])),
                        new XAttribute("sender_id", Text(n.Item["senderId"])), new XAttribute("created_date", Text(n.Item["receivedAt"])))));
                    break;
                case "confirmproxy":
                    foreach (var item in parameters.Elements("item"))
                        readKeys.Add((string)item.Attribute("mid") + "/" + (string)item.Attribute("iid"));
                    returns = new XElement("returns");
                    break;
                default:
                    return NotFound();
            }
            return Answer(200, new XElement(method + "Response", returns));
        }

        static XElement Local(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);

        static DateTime Date(XAttribute attribute) => Date(attribute.Value);

        static (int, string, string) Answer(int status, XElement content) =>
            (status, "text/xml", new XDeclaration("1.0", "utf-8", null) +
                new XElement(Envelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Envelope), new XElement(Envelope + "Body", content)).ToString(SaveOptions.DisableFormatting));

        // what the client holds (id -> version) against what is there now: add, modify, remove
        static IEnumerable<(string Id, string Version, string Operation)> Compare(Dictionary<string, string> known, Dictionary<string, string> current) =>
            current.Where(c => !known.ContainsKey(c.Key) || known[c.Key] != c.Value)
                .Select(c => (c.Key, c.Value, known.ContainsKey(c.Key) ? "modify" : "add"))
                .Concat(known.Where(k => !current.ContainsKey(k.Key)).Select(k => (k.Key, k.Value, "remove")));

        XElement NotificationVersions(JsonNode data, string userId, XElement search)
        {
            var known = search.Elements("notification").Select(n => (Key: (string)n.Element("item").Attribute("mid") + "/" + (string)n.Element("item").Attribute("iid"), Version: (string)n.Attribute("version")))
                .GroupBy(n => n.Key).ToDictionary(g => g.Key, g => g.First().Version);
            var current = Notifications(data)
                .Where(n => Date(n.Item["receivedAt"]) >= Date(search.Attribute("from")) && Date(n.Item["receivedAt"]) <= Date(search.Attribute("to")))
                .ToDictionary(n => n.Key, n => Text(n.Item["version"] ?? "1"));
            var changes = Compare(known, current).ToList();
            foreach (var change in changes)
                notificationStates[userId + "/" + change.Id] = change.Operation;
            return new XElement("returns", changes.Select(c =>
            {
                var slash = c.Id.IndexOf('/');
                return new XElement("notification", new XAttribute("operation", c.Operation), new XAttribute("version", c.Version),
                    new XElement("item", new XAttribute("mid", c.Id.Substring(0, slash)), new XAttribute("iid", c.Id.Substring(slash + 1))));
            }));
        }

        static XElement ToXml(JsonObject e)
        {
            var repeat = e["recurrence"];
            var allDay = e["allDay"]?.GetValue<bool>() == true;
            var type = repeat != null ? "repeat" : (string)e["type"] ?? "normal";
            XElement when = null, repeatInfo = null;
            if (repeat == null)
                when = new XElement(ScheduleNs + "when", allDay || type == "banner"
                    ? new XElement(ScheduleNs + "date", new XAttribute("start", Date(e["start"]).ToString("yyyy-M-d")), new XAttribute("end", Date(e["end"]).ToString("yyyy-M-d")))
                    : new XElement(ScheduleNs + "datetime", new XAttribute("start", Text(e["start"])), new XAttribute("end", Text(e["end"]))));
            else
                repeatInfo = new XElement(ScheduleNs + "repeat_info",
                    new XElement(ScheduleNs + "condition", new XAttribute("type", Text(repeat["type"])),
                        new XAttribute("day", Text(repeat["mday"])), new XAttribute("week", Text(repeat["wday"])),
                        new XAttribute("start_date", Text(repeat["from"])), repeat["until"] == null ? null : new XAttribute("end_date", Text(repeat["until"])),
                        new XAttribute("start_time", Text(repeat["start"])), new XAttribute("end_time", Text(repeat["end"]))),
                    new XElement(ScheduleNs + "exclusive_dates", Ids(e, "exceptions").Select(d => new XElement(ScheduleNs + "exclusive_date", new XAttribute("start", d)))));
            return new XElement(ScheduleNs + "schedule_event",
                new XAttribute("id", Text(e["id"])), new XAttribute("version", Text(e["version"])),
                new XAttribute("event_type", type), new XAttribute("public_type", (string)e["public"] ?? "public"),
                new XAttribute("plan", Text(e["plan"])), new XAttribute("detail", Text(e["detail"])), new XAttribute("description", Text(e["description"])),
                new XElement(ScheduleNs + "all_day", allDay ? "true" : "false"),
                new XElement(ScheduleNs + "start_only", "false"),
                new XElement(ScheduleNs + "members",
                    Ids(e, "users").Select(id => new XElement(ScheduleNs + "member", new XElement(ScheduleNs + "user", new XAttribute("id", id)))),
                    Ids(e, "organizations").Select(id => new XElement(ScheduleNs + "member", new XElement(ScheduleNs + "organization", new XAttribute("id", id)))),
                    Ids(e, "facilities").Select(id => new XElement(ScheduleNs + "member", new XElement(ScheduleNs + "facility", new XAttribute("id", id))))),
                when, repeatInfo);
        }
    }
}
