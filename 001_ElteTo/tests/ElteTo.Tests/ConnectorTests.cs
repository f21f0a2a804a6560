/*
 * Runs each connector job end to end, for SOAP and REST, against a StandIn server through its
 * Connect helper. Most tests sync once, then edit server.Data, call Save, and sync again with the
 * first result as existItems. Each then checks that the returned lookup sorts the items into Add,
 * Modify and Remove. Reports raised through the error event are checked via server.Errors.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ElteTo.Model;
using ElteTo.Properties;
using ElteTo.Service.RESTConnector;
using ElteTo.Service.SOAPConnector;
using Xunit;

namespace ElteTo.Tests
{
    /// <summary>
    /// Every connector job, through ServiceConnectorFactory, against the stand-in server.
    /// </summary>
    public class ConnectorTests
    {
        /// <summary>
        /// Computed once when the class loads: yesterday through a week ahead, the window every
        /// schedule test asks for.
        /// </summary>
        static readonly DateTime From = DateTime.Today.AddDays(-1);
        static readonly DateTime To = DateTime.Today.AddDays(7);

        /// <summary>
        /// Returns the JsonArray held inside Data, so edits made through it change server.Data
        /// itself.
        /// </summary>
        static JsonArray Events(StandIn server) => server.Data["events"].AsArray();

        [Fact]
        public async Task SoapLoginAcceptsTheUserAndRefusesAWrongPasswordQuietly()
        {
            using var server = new StandIn();
            var connector = server.Connect(ObtaviaAPITypes.SOAP);
            Assert.True(await connector.Login());
            Assert.True(connector.IsLogin);
            Assert.Equal("1", ((ObtaviaSoapConnector)connector).LoginUserID);

            // A refused password gives false with no error report, unlike the unreachable server
            // in the last test.
            var refused = server.Connect(ObtaviaAPITypes.SOAP, ObtaviaServiceTypes.Garoon, password: "wrong");
            Assert.False(await refused.Login());
            Assert.False(refused.IsLogin);
            Assert.Empty(server.Errors);

            // the envelope is sent form-encoded: a password with + and & reaches the server whole
            server.Data["users"][1]["password"] = "suzuki+pass&1";
            server.Save();
            Assert.True(await server.Connect(ObtaviaAPITypes.SOAP, user: "suzuki", password: "suzuki+pass&1").Login());

            var changed = new System.Collections.Generic.List<string>();
            // Subscribed only after login, so the only IsLogin notice caught here comes from
            // Logout.
            connector.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            connector.Logout();
            Assert.False(connector.IsLogin);
            Assert.Contains("IsLogin", changed);
        }

        [Fact]
        public async Task SoapScheduleSyncAddsThenModifiesAndRemoves()
        {
            using var server = new StandIn();
            var connector = server.Connect(ObtaviaAPITypes.SOAP, ObtaviaServiceTypes.GaroonCloud);
            await connector.Login();

            var first = await connector.RequestSchedule(From, To);
            var added = first[VersionOperation.Add].ToList();
            // On a first sync with no existItems, Add is the only key in the lookup.
            Assert.Equal(new[] { VersionOperation.Add }, first.Select(g => g.Key));
            var meeting = added.Single(e => e.ItemID == "101");
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(10), meeting.Start);
            // Checks UserIDs, then organization IDs, then facility IDs, concatenated in that
            // order.
            Assert.Equal(new[] { "1", "2", "10", "1" }, meeting.UserIDs.Concat(meeting.OrganizaitonIDs).Concat(meeting.FacilityIDs));
            var holiday = added.Single(e => e.ItemID == "102");
            Assert.True(holiday.AllDay);
            // An all-day event ends one millisecond before the midnight after its last day; here
            // that is the last moment of the day after tomorrow.
            Assert.Equal(DateTime.Today.AddDays(3).AddMilliseconds(-1), holiday.End);
            var standUps = added.Where(e => e.ItemID == "103" && e.IsRepeatChild).ToArray();
            // Only the expanded children are checked: today, and two and three days ahead, each at
            // 9:00, with no child tomorrow.
            Assert.Equal(new[] { 0, 2, 3 }.Select(d => DateTime.Today.AddDays(d).AddHours(9)), standUps.Select(e => e.Start));
            // Adding to one child's members leaves the next child's list as it was, so the
            // children don't share member lists.
            standUps[0].UserIDs.Add("2");
            Assert.Equal(new[] { "1" }, standUps[1].UserIDs);
            Assert.DoesNotContain(added, e => e.ItemID == "104");

            // Version and plan change on the first event, and the second event is removed before
            // the next sync.
            Events(server)[0]["version"] = "2";
            Events(server)[0]["plan"] = "Meeting moved";
            Events(server).RemoveAt(1);
            server.Save();
            var second = await connector.RequestSchedule(From, To, added);

            Assert.Equal("Meeting moved", second[VersionOperation.Modify].Single().Plan);
            Assert.Equal("102", second[VersionOperation.Remove].Single().ItemID);
            // An ILookup returns an empty sequence for a key it lacks, so this checks for no
            // additions without any KeyNotFoundException.
            Assert.Empty(second[VersionOperation.Add]);
        }

        [Fact]
        public async Task SoapNotificationSyncSeesRemovalsAndConfirmedItems()
        {
            using var server = new StandIn();
            var connector = (ObtaviaSoapConnector)server.Connect(ObtaviaAPITypes.SOAP);
            await connector.Login();

            var first = await connector.RequestNotification();
            var added = first[VersionOperation.Add].ToList();
            // Keys are module/item pairs sorted as text, so the check doesn't depend on the
            // server's order.
            Assert.Equal(new[] { "external/7", "mail/3", "mail/4", "message/1", "space/5" }, added.Select(n => n.ModuleID + "/" + n.ItemID).OrderBy(k => k));
            Assert.Equal("Lunch", added.Single(n => n.ItemID == "1").Subject);

            server.Data["notifications"]["external"].AsArray().Clear();
            server.Data["notifications"]["message"][0]["version"] = "2";
            server.Save();
            // Confirming mail 3 on the server is enough for the next sync to report it removed,
            // like the cleared external item 7.
            await connector.NotificationService.ConfirmNotification(added.Single(n => n.ItemID == "3"));
            var second = await connector.RequestNotification(added);

            Assert.Equal(new[] { "7", "3" }.OrderBy(k => k), second[VersionOperation.Remove].Select(n => n.ItemID).OrderBy(k => k));
            Assert.Equal("1", second[VersionOperation.Modify].Single().ItemID);
            // The SOAP connector reports the first added item as not confirmable.
            Assert.False(connector.NotificationCanConfirm(added[0]));
        }

        [Fact]
        public async Task RestLoginGivesTheUserAndFacilitiesOrFailsTheAuthentication()
        {
            using var server = new StandIn();
            // The address carries a page path, which RestRoot rewrites through the
            // GaroonDBDistributed resources before the REST path is appended.
            var connector = (ObtaviaRestConnector)server.Connect(ObtaviaAPITypes.REST, ObtaviaServiceTypes.GaroonDBDistributed, address: server.Address + "/g/portal.aspx");
            Assert.True(await connector.Login());
            Assert.Equal(("1", false), (connector.LoginUserID, connector.IsAuthFailed));
            Assert.Equal("Meeting room A", connector.Facilities.Single().name);

            var refused = server.Connect(ObtaviaAPITypes.REST, password: "wrong");
            Assert.False(await refused.Login());
            // IsAuthFailed is true only when Login got a reply it could parse, so a wrong password
            // still gets an answer from the server.
            Assert.True(refused.IsAuthFailed);
            var changed = new System.Collections.Generic.List<string>();
            connector.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            connector.Logout();
            Assert.False(connector.IsLogin);
            Assert.Contains("IsLogin", changed);
        }

        [Fact]
        public async Task RestScheduleSyncJoinsFacilityNamesAndSeesChanges()
        {
            using var server = new StandIn();
            var connector = server.Connect(ObtaviaAPITypes.REST, ObtaviaServiceTypes.OfficeCloud);
            await connector.Login();

            var first = await connector.RequestSchedule(From, To);
            var meeting = first[VersionOperation.Add].Single(e => e.ItemID == "101");
            Assert.Equal("Meeting room A", meeting.Facilities.Single().name);
            Assert.Equal(RepeatEventType.day, first[VersionOperation.Add].Single(e => e.ItemID == "103").RepeatType);
            // The repeating event comes back as a single item with a RepeatType, which makes three
            // items in all.
            Assert.Equal(3, first[VersionOperation.Add].Count());

            // Only the plan changes, with no version bump, and the test still expects a Modify.
            Events(server)[0]["plan"] = "Meeting moved";
            Events(server).RemoveAt(1);
            server.Save();
            var second = await connector.RequestSchedule(From, To, first[VersionOperation.Add].ToList());

            Assert.Equal("Meeting moved", second[VersionOperation.Modify].Single().Plan);
            Assert.Equal("102", second[VersionOperation.Remove].Single().ItemID);
        }

        [Fact]
        public async Task RestNotificationSyncFilesWebmailAndPrefixesSubEntries()
        {
            using var server = new StandIn();
            // a module whose entry fails to convert (no url) is left out, the others come through
            server.Data["notifications"]["workflow"] = new JsonArray(new JsonObject { ["id"] = "2", ["version"] = "1", ["title"] = "Expense", ["receivedAt"] = DateTime.Today.AddDays(-1).ToString("s") });
            server.Save();
            var connector = server.Connect(ObtaviaAPITypes.REST);
            await connector.Login();

            var added = (await connector.RequestNotification())[VersionOperation.Add].ToList();

            // REST module IDs are short upper-case codes, with webmail filed under GMAIL, unlike
            // the SOAP names in the earlier test.
            Assert.Equal(new[] { "EXT/7", "GMAIL/4", "MAIL/3", "MESG/1", "SPAC/5" }, added.Select(n => n.ModuleID + "/" + n.ItemID).OrderBy(k => k));
            // A space sub-entry's subject is its parent's title, a colon and then its own title.
            Assert.Equal("Office move: New comment", added.Single(n => n.ModuleID == "SPAC").Subject);
            // SubjectUrl comes back as an absolute URL built on the server address.
            Assert.Equal(server.Address + "/o/message/1", added.Single(n => n.ModuleID == "MESG").SubjectUrl);

            server.Data["notifications"]["message"][0]["title"] = "Lunch moved";
            server.Save();
            var second = await connector.RequestNotification(added);
            // Only the title changed, so the item is reported as a Modify and not as a new Add.
            Assert.Equal("Lunch moved", second[VersionOperation.Modify].Single().Subject);
            Assert.Empty(second[VersionOperation.Add]);
        }

        [Fact]
        public async Task RestMarksMailReadByIdAndOtherItemsByTheirUrl()
        {
            using var server = new StandIn();
            var connector = server.Connect(ObtaviaAPITypes.REST);
            await connector.Login();
            var added = (await connector.RequestNotification())[VersionOperation.Add].ToList();

            Assert.True(await connector.RequestNotificationAsRead(added.Single(n => n.ModuleID == "MAIL")));
            Assert.True(await connector.RequestNotificationAsRead(added.Single(n => n.ModuleID == "MESG")));
            // Marking an unknown mail id returns false, because RequestSucceeded needs success in
            // the reply.
            Assert.False(await connector.RequestMailAsRead("999"));
            var second = await connector.RequestNotification(added);

            Assert.Equal(new[] { "MAIL/3", "MESG/1" }, second[VersionOperation.Remove].Select(n => n.ModuleID + "/" + n.ItemID).OrderBy(k => k));
            var external = added.Single(n => n.ModuleID == "EXT");
            // Whether an item can be confirmed depends on the service type: the same item is
            // confirmable on the default type but not on Garoon.
            Assert.True(connector.NotificationCanConfirm(external));
            Assert.False(server.Connect(ObtaviaAPITypes.REST, ObtaviaServiceTypes.Garoon).NotificationCanConfirm(external));

            // Garoon reads mail through its mail page and a space comment by posting the space's page
            using var garoonServer = new StandIn();
            garoonServer.Data["notifications"]["space"][0]["items"].AsArray()
                .Add(new JsonObject { ["id"] = "6", ["version"] = "1", ["title"] = "New comment", ["receivedAt"] = DateTime.Today.AddDays(-1).ToString("s"), ["url"] = "/o/space/thread.csp?sid=1&cmtId=6" });
            garoonServer.Save();
            var garoon = garoonServer.Connect(ObtaviaAPITypes.REST, ObtaviaServiceTypes.Garoon);
            garoon.UserAgent = "ObtaviaDesktop2";
            await garoon.Login();
            var garoonAdded = (await garoon.RequestNotification())[VersionOperation.Add].ToList();

            Assert.True(await garoon.RequestNotificationAsRead(garoonAdded.Single(n => n.ModuleID == "MAIL")));
            Assert.True(await garoon.RequestNotificationAsRead(garoonAdded.Single(n => n.ItemID == "5")));
            // the server refuses a comment that is read already; the headers stay on their own requests
            Assert.False(await garoon.RequestNotificationAsRead(garoonAdded.Single(n => n.ItemID == "5")));
            Assert.Empty(((ObtaviaRestConnector)garoon).HttpClientInstance.DefaultRequestHeaders);
            var garoonSecond = await garoon.RequestNotification(garoonAdded);

            // Both read items drop out on the next sync, even though the second read of item 5
            // returned false.
            Assert.Equal(new[] { "MAIL/3", "SPAC/5" }, garoonSecond[VersionOperation.Remove].Select(n => n.ModuleID + "/" + n.ItemID).OrderBy(k => k));
        }

        [Fact]
        public async Task RestServerVersionIsAskedAndKeptOnTheAccount()
        {
            using var server = new StandIn();
            var connector = server.Connect(ObtaviaAPITypes.REST);
            await connector.Login();

            Assert.Equal("10.8.1", await connector.RequestBaseVersion());
            // RequestBaseVersion also stores the value on the account.
            Assert.Equal("10.8.1", connector.Account.ServerVersion);
        }

        [Fact]
        public async Task RestReceiveMailBringsThePendingMailsAsNewMailNotifications()
        {
            using var server = new StandIn();
            var connector = server.Connect(ObtaviaAPITypes.REST);
            await connector.Login();
            var before = (await connector.RequestNotification())[VersionOperation.Add].ToList();

            // RequestReceiveMail only reports success; the new mail shows up on the following sync
            // as a single Add.
            Assert.True(await connector.RequestReceiveMail());
            var after = await connector.RequestNotification(before);

            var mail = after[VersionOperation.Add].Single();
            Assert.Equal(("MAIL", "31", "Welcome"), (mail.ModuleID, mail.ItemID, mail.Subject));
        }

        [Fact]
        public async Task AnUnreachableServerIsReportedThroughTheErrorEvent()
        {
            using var server = new StandIn();
            // A port from StandIn.FreePort on the loopback address, so connecting there fails.
            var nowhere = "http://127.0.0.1:" + StandIn.FreePort();
            var soap = server.Connect(ObtaviaAPITypes.SOAP, address: nowhere);
            var rest = server.Connect(ObtaviaAPITypes.REST, address: nowhere);

            Assert.False(await soap.Login());
            // The REST version call gives empty text instead of throwing.
            Assert.Equal("", await rest.RequestBaseVersion());

            Assert.Contains(server.Errors, e => e.ErrorCaption == Resources.MessageNetworkNotFound);
            // The REST error code is the hash of the ServerVersion enum name, computed in the same
            // process, not the hash of a URL path.
            Assert.Contains(server.Errors, e => e.ErrorCaption == Resources.MessageGeneralNetworkError
                && e.ErrorCode == Service.ServiceType.ServerVersion.ToString().GetHashCode().ToString());
            // Set by RequestJson's catch when the send throws.
            Assert.True(rest.IsNetworkConnectionFailed);
        }
    }
}
