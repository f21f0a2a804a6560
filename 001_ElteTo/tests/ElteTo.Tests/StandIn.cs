/*
 * Starts a StubServer on a free loopback port, serving a temporary JSON file written from Data. A
 * test can change Data and call Save between syncs. The constructor writes the file before it
 * starts the server, and Dispose reverses the setup: it unsubscribes, stops the server, then
 * deletes the file. Connectors made through Connect are remembered, and a handler on the static
 * ElteTo.ConnectionError event collects only the errors they raise into Errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ElteTo.Model;
using ElteTo.Service;
using ElteTo.Util;
using ObtaviaServer;

namespace ElteTo.Tests
{
    /// <summary>
    /// The stand-in server on a free loopback port, with its own data file that a test may change between syncs.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file at once; Save overwrites it each time.
        /// </summary>
        readonly string dataPath = Path.GetTempFileName();
        readonly StubServer server;
        public string Address { get; }
        public JsonObject Data { get; }
        /// <summary>
        /// Errors is also the lock that guards both lists, because the error handler may run on
        /// another thread than the test.
        /// </summary>
        public List<ConnectionErrorEventArgs> Errors { get; } = new List<ConnectionErrorEventArgs>();
        readonly List<IObtaviaConnector> connectors = new List<IObtaviaConnector>();
        readonly ConnectionErrorEventHandler onError;

        public StandIn(JsonObject data = null)
        {
            Data = data ?? SampleData();
            // The file is written before the server starts, so its first request already finds the
            // data.
            Save();
            var port = FreePort();
            Address = "http://127.0.0.1:" + port;
            server = new StubServer(port, dataPath);
            server.Start();
            // The event is static and shared by every connector in the process, so errors are kept
            // only when the sender is one of this instance's connectors. The delegate is kept in a
            // field so Dispose can remove the same instance.
            onError = (s, e) => { lock (Errors) if (connectors.Contains(s)) Errors.Add(e); };
            Service.ElteTo.ConnectionError += onError;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped straight after so the
            // StubServer can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Save() => File.WriteAllText(dataPath, Data.ToJsonString());

        public IObtaviaConnector Connect(ObtaviaAPITypes api, ObtaviaServiceTypes service = ObtaviaServiceTypes.Office,
            string user = "sato", string password = "sato-pass", string address = null)
        {
            // Every connector uses Form authentication with two empty trailing strings. It points
            // at this server unless an address is given.
            var connector = ServiceConnectorFactory.CreateConnector(new DummyAccount(address ?? Address, service, api, user, password, ObtaviaAuthTypes.Form, "", ""));
            // Added under the lock, because the error handler reads the list under that lock.
            lock (Errors) connectors.Add(connector);
            return connector;
        }

        public void Dispose()
        {
            // Unsubscribing first keeps the static event from holding this instance after
            // disposal.
            Service.ElteTo.ConnectionError -= onError;
            server.Dispose();
            File.Delete(dataPath);
        }

        /// <summary>
        /// Times are relative to today, so the sample events stay in the near future whenever the
        /// tests run; for example, At(1, 10) is tomorrow at 10:00, written in the sortable "s"
        /// format.
        /// </summary>
        static string At(int days, int hour = 0) => DateTime.Today.AddDays(days).AddHours(hour).ToString("s");

        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// Two users with their passwords. Event 101 involves both users, a facility and an
        /// organization. Event 102 is an all-day event. Event 103 recurs daily from yesterday to
        /// three days ahead, with yesterday and tomorrow excluded. Event 104 belongs to the second
        /// user only. Notifications are grouped by module, with space items nested under a named
        /// space.
        /// </summary>
        public static JsonObject SampleData() => new JsonObject
        {
            ["version"] = "10.8.1",
            ["users"] = new JsonArray(
                new JsonObject { ["login"] = "sato", ["password"] = "sato-pass", ["id"] = 1, ["name"] = "Sato" },
                new JsonObject { ["login"] = "suzuki", ["password"] = "suzuki-pass", ["id"] = 2, ["name"] = "Suzuki" }),
            ["facilities"] = new JsonArray(new JsonObject { ["id"] = "1", ["name"] = "Meeting room A", ["body"] = "" }),
            ["events"] = new JsonArray(
                new JsonObject { ["id"] = 101, ["version"] = "1", ["plan"] = "Meeting", ["description"] = "", ["start"] = At(1, 10), ["end"] = At(1, 11),
                    ["users"] = new JsonArray(1, 2), ["organizations"] = new JsonArray(10), ["facilities"] = new JsonArray(1) },
                new JsonObject { ["id"] = 102, ["version"] = "1", ["plan"] = "Holiday", ["description"] = "", ["allDay"] = true, ["start"] = Day(2), ["end"] = Day(2),
                    ["users"] = new JsonArray(1) },
                new JsonObject { ["id"] = 103, ["version"] = "1", ["plan"] = "Stand-up", ["description"] = "", ["users"] = new JsonArray(1),
                    ["recurrence"] = new JsonObject { ["type"] = "day", ["from"] = Day(-1), ["until"] = Day(3), ["start"] = "09:00:00", ["end"] = "09:15:00" },
                    ["exceptions"] = new JsonArray(Day(-1), Day(1)) },
                new JsonObject { ["id"] = 104, ["version"] = "1", ["plan"] = "Visit", ["description"] = "", ["start"] = At(1, 14), ["end"] = At(1, 15),
                    ["users"] = new JsonArray(2) }),
            ["notifications"] = new JsonObject
            {
                ["message"] = new JsonArray(new JsonObject { ["id"] = "1", ["version"] = "1", ["title"] = "Lunch", ["receivedAt"] = At(-1), ["url"] = "/o/message/1" }),
                ["mail"] = new JsonArray(
                    new JsonObject { ["id"] = "3", ["version"] = "1", ["title"] = "Report", ["receivedAt"] = At(-1), ["url"] = "/mail/message/3" },
                    new JsonObject { ["id"] = "4", ["version"] = "1", ["title"] = "News", ["receivedAt"] = At(-1), ["url"] = "/mail/message/4?thunderSys=webmail" }),
                ["space"] = new JsonArray(new JsonObject
                {
                    ["name"] = "Office move",
                    ["items"] = new JsonArray(new JsonObject { ["id"] = "5", ["version"] = "1", ["title"] = "New comment", ["receivedAt"] = At(-1), ["url"] = "/o/space/thread.csp?sid=1&cmtId=5" }),
                }),
                ["external"] = new JsonArray(new JsonObject { ["id"] = "7", ["version"] = "1", ["title"] = "Build finished", ["receivedAt"] = At(-1), ["url"] = "/o/external/7" }),
            },
            ["mails"] = new JsonArray(new JsonObject { ["id"] = "31", ["subject"] = "Welcome", ["from"] = "admin@example.jp", ["body"] = "" }),
        };
    }
}
