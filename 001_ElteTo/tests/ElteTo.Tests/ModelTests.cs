/*
 * Checks the model layer: how a service type is read from a URL and how that URL splits into
 * server address, host and parameters, the resource-backed names of service and auth types,
 * language-set lookup, how UserAccountManager adds and replaces accounts, and the two notification
 * comparers. Each test builds its own data and shares no state with the others. The nested Account
 * class is a minimal IObtaviaAccount; only Name and ServiceType carry values in these tests.
 */
using System;
using System.Globalization;
using System.Linq;
using ElteTo.Model;
using ElteTo.Properties;
using ElteTo.Util;
using Xunit;

namespace ElteTo.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ServiceIsRecognisedFromItsUrlWithItsGroups()
        {
            // These expectations pin how a URL maps to a type: the private-host forms are told
            // apart by their path (cbag/ag.exe or cbgrn/grn.cgi), the obtavia.com forms by /o/ or
            // /g/, and the DB-distributed form by its .aspx page where the other Garoon cloud form
            // has .csp.
            Assert.Equal(ObtaviaServiceTypes.Office, ObtaviaServiceTypesExt.GetServiceTypeFromAddress("http://intra.example.jp/scripts/cbag/ag.exe?page=Top"));
            Assert.Equal(ObtaviaServiceTypes.OfficeCloud, ObtaviaServiceTypesExt.GetServiceTypeFromAddress("https://acme.obtavia.com/o/ag.cgi?page=Top"));
            Assert.Equal(ObtaviaServiceTypes.Garoon, ObtaviaServiceTypesExt.GetServiceTypeFromAddress("http://intra.example.jp/cgi-bin/cbgrn/grn.cgi/portal/index"));
            Assert.Equal(ObtaviaServiceTypes.GaroonCloud, ObtaviaServiceTypesExt.GetServiceTypeFromAddress("https://acme.obtavia.com/g/portal/index.csp"));
            Assert.Equal(ObtaviaServiceTypes.GaroonDBDistributed, ObtaviaServiceTypesExt.GetServiceTypeFromAddress("https://acme.obtavia.com/g/portal.aspx?x=1"));
            // A URL that fits no form gives Unknown; it does not throw.
            Assert.Equal(ObtaviaServiceTypes.Unknown, ObtaviaServiceTypesExt.GetServiceTypeFromAddress("ftp://acme.example/"));

            const string office = "http://intra.example.jp/m2009/cbag/ag.exe?page=SomethingPage";
            // For Office the server address stops at the host. The service params are everything
            // after the slash that follows it, without that slash.
            Assert.Equal("http://intra.example.jp", ObtaviaServiceTypes.Office.GetServerAddress(office));
            Assert.Equal("intra.example.jp", ObtaviaServiceTypes.Office.GetServerHost(office));
            Assert.Equal("m2009/cbag/ag.exe?page=SomethingPage", ObtaviaServiceTypes.Office.GetServiceParams(office));
            // For the DB-distributed type the server address keeps the whole path up to the page
            // and drops only the query string.
            Assert.Equal("https://acme.obtavia.com/g/portal.aspx", ObtaviaServiceTypes.GaroonDBDistributed.GetServerAddress("https://acme.obtavia.com/g/portal.aspx?x=1"));
            Assert.Equal("acme.obtavia.com", ObtaviaServiceTypesExt.GetDotComHost("https://acme.obtavia.com/o/"));
            // A host that is not an obtavia.com host gives an empty string, not null.
            Assert.Equal("", ObtaviaServiceTypesExt.GetDotComHost("http://intra.example.jp/"));
            // Unknown claims no URL, even one that GetServiceTypeFromAddress would recognise.
            Assert.False(ObtaviaServiceTypes.Unknown.IsServiceUrl("https://acme.obtavia.com/o/"));
        }

        [Fact]
        public void ServiceAndAuthTypeNamesComeFromTheResources()
        {
            Assert.Equal(Resources.SettingsDlgServersGaroonCloud, ObtaviaServiceTypes.GaroonCloud.GetServiceName());
            // Assert.Equal compares the sequences element by element, so this fixes the order as
            // well as the content: Unknown comes first and the DB-distributed name comes last.
            Assert.Equal(new[] { Resources.SettingsDlgServersUnknown, Resources.SettingsDlgServersOffice, Resources.SettingsDlgServersOfficeCloud,
                Resources.SettingsDlgServersGaroon, Resources.SettingsDlgServersGaroonCloud, Resources.SettingsDlgServersGaroonDBDistributed },
                ObtaviaServiceTypesExt.GetServiceNames());
            Assert.Equal(new[] { Resources.SettingsDlgAuthTypeForm, Resources.SettingsDlgAuthTypeWindows, Resources.SettingsDlgAuthTypeBasic },
                ObtaviaAuthTypesExt.GetAuthTypeNames());
            // Every name must be non-empty, so a resource string left blank fails here.
            Assert.All(ObtaviaAuthTypesExt.GetAuthTypeNames().Concat(ObtaviaServiceTypesExt.GetServiceNames()), n => Assert.False(string.IsNullOrEmpty(n)));
        }

        [Fact]
        public void LanguageSetIsFoundByCodeWhateverItsCaseOrFallsBackToTheFirst()
        {
            UILanguageSet.SetLanguage(CultureInfo.InvariantCulture);
            // The code is matched whatever its case: "JA-JP" finds the ja-jp set.
            Assert.Equal(Resources.LangSetNameJaJp, UILanguageSet.GetLangSet("JA-JP").Name);
            // A code with no set, such as fr-FR, falls back to the first set, whose code is en-us.
            Assert.Equal("en-us", UILanguageSet.GetLangSet("fr-FR").LangCode);
        }

        [Fact]
        public void AccountManagerAddsReplacesByNameAndAsksToSave()
        {
            var manager = new UserAccountManager();
            var saves = 0;
            // Counts the SaveRequest events, so the test can tell which calls ask for the accounts
            // to be stored.
            manager.SaveRequest += (s, e) => saves++;
            var first = new Account("Head office", ObtaviaServiceTypes.Office);
            manager.LoadAccounts(new[] { first });
            // Loading accounts raises no save request.
            Assert.Equal(0, saves);

            manager.AddAcount(new Account("Branch", ObtaviaServiceTypes.Garoon));
            var replacement = new Account("Head office", ObtaviaServiceTypes.OfficeCloud);
            manager.UpdateAcount(replacement);

            // One save request for the add and one for the update give 2.
            Assert.Equal(2, saves);
            // The expected order puts Branch before the replaced Head office account, although
            // Head office was loaded first.
            Assert.Equal(new[] { "Branch", "Head office" }, manager.ServerNames);
            // The replacement is the very instance passed to UpdateAcount; it was matched by Name
            // alone, even though its service type changed.
            Assert.Same(replacement, manager.GetAccountFromName("Head office"));
            Assert.Same(replacement, manager.GetAccountsByType(ObtaviaServiceTypes.OfficeCloud).Single());
            // The old Office account is gone rather than kept beside the replacement.
            Assert.Empty(manager.GetAccountsByType(ObtaviaServiceTypes.Office));
            // An unknown name gives null rather than an exception.
            Assert.Null(manager.GetAccountFromName("Nowhere"));
        }

        [Fact]
        public void NotificationItemsAreTheSameByModuleAndIdAndUpdatedByContent()
        {
            var old = new NotificationItem { ModuleID = "MESG", ItemID = "1", Version = "1", Subject = "Lunch" };
            var same = new NotificationItem { ModuleID = "MESG", ItemID = "1", Version = "1", Subject = "Lunch" };
            var edited = new NotificationItem { ModuleID = "MESG", ItemID = "1", Version = "2", Subject = "Lunch moved" };
            var otherModule = new NotificationItem { ModuleID = "MAIL", ItemID = "1", Version = "1", Subject = "Lunch" };

            // Identity is ModuleID plus ItemID. Version and Subject are ignored, so old and edited
            // count as the same item.
            var identity = new NotificationItemComparer();
            Assert.True(identity.Equals(old, edited));
            Assert.False(identity.Equals(old, otherModule));
            // A null argument compares unequal; it does not throw.
            Assert.False(identity.Equals(old, null));
            // Items that are equal must hash alike, or Except and Intersect would miss the match.
            Assert.Equal(identity.GetHashCode(old), identity.GetHashCode(edited));

            // The update comparer is true only when the identity matches and the content differs:
            // edited against old is true, an identical copy is false, and another module is false.
            var update = new NotificationItemUpdateComparer();
            Assert.True(update.Equals(edited, old));
            Assert.False(update.Equals(same, old));
            Assert.False(update.Equals(otherModule, old));

            var current = new[] { same, otherModule };
            // Except with identity removes `same`, because old has its module and id, and leaves
            // only the item not seen before.
            Assert.Equal(new[] { otherModule }, current.Except(new[] { old }, identity));
            // Intersect with the update comparer keeps only edited, an item already known whose
            // content changed.
            Assert.Equal(new[] { edited }, new[] { edited, otherModule }.Intersect(new[] { old }, update));
        }

        /// <summary>
        /// ID is always 0; the other members are plain settable properties that the tests fill as
        /// needed.
        /// </summary>
        class Account : IObtaviaAccount
        {
            public Account(string name, ObtaviaServiceTypes service) { Name = name; ServiceType = service; }
            public int ID => 0;
            public string Name { get; set; }
            public string ServerAddress { get; set; }
            public ObtaviaServerTypes ServerType { get; set; }
            public ObtaviaServiceTypes ServiceType { get; set; }
            public ObtaviaAPITypes APIType { get; set; }
            public ObtaviaAuthTypes AuthType { get; set; }
            public string ServerVersion { get; set; }
            public ElteTo.Service.IObtaviaConnector Connector { get; set; }
            public DateTime NotificationLastUpdatedAt { get; set; }
            public bool UseBasicAuthentication { get; set; }
            public string BasicAuthUsername { get; set; }
            public string BasicAuthPassword { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }
    }
}
