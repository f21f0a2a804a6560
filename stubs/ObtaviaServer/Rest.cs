// Stand-in for an Obtavia groupware server: the REST API, as ObtaviaRestConnector and the REST services ask for it.
using System.Text;
using System.Text.Json.Nodes;

namespace ObtaviaServer
{
    public sealed partial class StubServer
    {
        (int, string, string) Rest(JsonNode data, string name, string body, string credentials)
        {
            var pair = credentials == null ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(credentials));
            var colon = pair.IndexOf(':');
            var user = colon < 0 ? null : User(data, pair.Substring(0, colon), pair.Substring(colon + 1));
            if (user == null)
                return Json(401, new JsonObject { ["success"] = false, ["code"] = "AUTH", ["message"] = "The user name or password is wrong." });

            var args = JsonNode.Parse(body);
            var result = new JsonObject { ["success"] = true };
            switch (name)
            {
                case "loginJson":
                    result["row"] = new JsonObject { ["id"] = Text(user["id"]) };
                    break;
                case "versionJson":
                    result["row"] = new JsonObject { ["version"] = Text(data["version"]) };
                    break;
                case "facilityJson":
                    result["rows"] = data["facilities"].DeepClone();
                    break;
                case "scheduleJson":
                    result["rows"] = new JsonArray(EventsOf(data, Text(args["user"]), Date(args["from"]), Date(args["to"])).Select(ToRow).ToArray());
                    break;
                case "bulletinJson":
                    // grouped by the data's module names; sub-entries under their parent's name
                    var from = Date(args[0]);
                    var to = Date(args[1]);
                    result["start"] = from.ToString("s");
                    foreach (var module in Notifications(data).Where(n => Date(n.Item["receivedAt"]) >= from && Date(n.Item["receivedAt"]) <= to).GroupBy(n => n.Module))
                        result[module.Key] = new JsonArray(module.GroupBy(n => n.Prefix).SelectMany(g => g.Key == ""
                            ? g.Select(n => (JsonNode)n.Item.DeepClone())
                            : new JsonNode[] { new JsonObject { ["name"] = g.Key, ["items"] = new JsonArray(g.Select(n => n.Item.DeepClone()).ToArray()) } }).ToArray());
                    break;
                case "mailReadJson":
                    result["success"] = ReadMail(data, Text(args["id"]));
                    break;
                case "mailReceiveJson":
                    foreach (var mail in data["mails"].AsArray())
                        deliveredMails.TryAdd((string)mail["id"], DateTime.Now);
                    break;
                default:
                    return NotFound();
            }
            return Json(200, result);
        }

        static (int, string, string) Json(int status, JsonNode content) => (status, "application/json", content.ToJsonString());

        static JsonNode ToRow(JsonObject e)
        {
            var repeat = e["recurrence"];
            return new JsonObject
            {
                ["id"] = int.Parse(Text(e["id"])),
                ["_private"] = (string)e["public"] == "private",
                ["allDay"] = e["allDay"]?.GetValue<bool>() == true,
                ["banner"] = (string)e["type"] == "banner",
                ["start"] = repeat == null ? Text(e["start"]) : (Date(repeat["from"]) + TimeSpan.Parse(Text(repeat["start"]))).ToString("s"),
                ["end"] = repeat == null ? Text(e["end"]) : (Date(repeat["from"]) + TimeSpan.Parse(Text(repeat["end"]))).ToString("s"),
                ["recurrence"] = repeat?.DeepClone(),
                ["title"] = Text(e["plan"]),
                ["plan"] = Text(e["plan"]),
                ["detail"] = Text(e["detail"]),
                ["body"] = Text(e["description"]),
                ["users"] = new JsonArray(Ids(e, "users").Select(id => (JsonNode)int.Parse(id)).ToArray()),
                ["facilities"] = new JsonArray(Ids(e, "facilities").Select(id => (JsonNode)int.Parse(id)).ToArray()),
            };
        }
    }
}
