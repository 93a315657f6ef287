using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using ValsaVex.Implementation;
using Xunit;
using static ValsaVex.Implementation.ZALDETIXConsumer;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// The Lync and Active Directory jobs (S5, S12, L1-L3, P3, P10, P11, P18) against the UCMA stand-in and slapd
    /// </summary>
    [Collection("Service")]
    public class LyncTests
    {
        private const string Sales = "OU=Sales,DC=zaldetix,DC=local";
        private const string Support = "OU=Support,DC=zaldetix,DC=local";
        private readonly ServiceFixture _service;

        public LyncTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void Console_StopStartRebuildLync_FillsSipAddressesFromActiveDirectory()
        {
            _service.WaitFor(@"LyncAgg:Lync Aggregator Initialization: Port is 6310, GRUU:sip:zaldetix@zaldetix\.local;gruu;opaque=srvr:zaldetix");
            var admin = ServiceFixture.Login(ZALDETIXSessionContext.Administrator, "root", "access");
            var lookups = new BlockingCollection<string>();
            admin.XAdminUnsolicitedActiveDirectoryStatusEvent += lookups.Add;
            try
            {
                Assert.True(admin.XAdminContinuousUpdate(ContinuousUpdateRequestFlags.ActiveDirectoryStatus));
                var mark = _service.Mark;
                _service.Console("stop lync");
                _service.WaitFor("LyncAgg:Lync Aggregator has stopped", mark: mark);
                _service.Console("rebuild lync");
                _service.Console("start lync");
                _service.WaitFor("LyncAgg:Lync Aggregator has started", mark: mark);
                Assert.Empty(lookups); // no platform, no rebuild
                _service.Console("rebuild lync");
                ServiceFixture.Until(() => lookups.Contains("Found SIP [sip:carl@zaldetix.local] for mobile [4520000003] in this OU"));
                Assert.Contains("Found SIP [sip:anna@zaldetix.local] for mobile [4520000001] in this OU", lookups);
                Assert.DoesNotContain(lookups, l => l.Contains("4520000005")); // disabled account
                mark = _service.Mark;
                _service.Console("list users");
                _service.WaitFor(@"^N:4520000001 - S:.* - L:sip:anna@zaldetix\.local$", mark: mark);
            }
            finally
            {
                _service.Console("start lync");
                admin.Stop();
            }
        }

        [Fact]
        public void StateChange_PublishesBusyAndDeletesIdlePresence_NothingWithoutSipAddress()
        {
            var admin = ServiceFixture.Login(ZALDETIXSessionContext.Administrator, "root", "access");
            var lync = new BlockingCollection<string>();
            MPGWUserStatus.UserInformation anna = null;
            admin.XAdminUnsolicitedLyncStatusEvent += (sip, message) => lync.Add(sip + " " + message);
            admin.XAdminUnsolicitedUserStatusEvent += status => anna = status.Users.FirstOrDefault(u => u.Number == "4520000001") ?? anna;
            try
            {
                Assert.True(admin.XAdminContinuousUpdate(ContinuousUpdateRequestFlags.LyncStatus | ContinuousUpdateRequestFlags.UserStatus));
                var mark = _service.Mark;
                _service.Console("busy 4520000001");
                ServiceFixture.Until(() => lync.Contains("sip:anna@zaldetix.local Presence published - Mobile busy:4520000001"));
                ServiceFixture.Until(() => admin.XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.UserStatus)
                    && anna != null && anna.LyncMobilePresencePublish && anna.LyncUserSIPUri == "anna@zaldetix.local");
                // dorte has no SIP address: nothing published; her changes pass the queue before anna's idle
                _service.Console("busy 4520000004");
                _service.Console("idle 4520000004");
                _service.Console("idle 4520000001");
                ServiceFixture.Until(() => lync.Contains("sip:anna@zaldetix.local Presence deleted - Mobile idle:4520000001"));
                _service.Console("list users");
                _service.WaitFor(@"^N:4520000004 - S:Idle\(.*\) - L:$", mark: mark);
                Assert.DoesNotContain(lync, l => l.Contains("4520000004"));
            }
            finally
            {
                admin.Stop();
            }
        }

        [Fact]
        public void AdminActiveDirectoryLookup_ByNumberAndOU_WithTheConnectionStringStoredEncrypted()
        {
            ServiceFixture.Until(() => ActiveDirectoryDomainValue().StartsWith("*!*"), 30);
            Assert.DoesNotContain("secret", ActiveDirectoryDomainValue());
            var admin = ServiceFixture.Login(ZALDETIXSessionContext.Administrator, "root", "access");
            try
            {
                var found = admin.XAdminTestConfigurationActiveDirectoryLookup("+4520000001", new[] { Sales });
                Assert.True(found.Item1, found.Item2);
                Assert.Contains("SIP address is sip:anna@zaldetix.local", found.Item2);
                Assert.False(admin.XAdminTestConfigurationActiveDirectoryLookup("4520000001", new[] { Support }).Item1);
                // the admin's TestOrganisationUnitView sends all OUs: found in one is found
                found = admin.XAdminTestConfigurationActiveDirectoryLookup("4520000001", new[] { Sales, Support });
                Assert.True(found.Item1, found.Item2);
                // disabled account, ActiveDirectorySearchOnlyEnabledUsers is 1 by default
                Assert.False(admin.XAdminTestConfigurationActiveDirectoryLookup("4520000005", new[] { Support }).Item1);
                found = admin.XAdminTestConfigurationActiveDirectoryLookup("4520000003", null);
                Assert.True(found.Item1, found.Item2);
                Assert.Contains("SIP address is sip:carl@zaldetix.local", found.Item2);
                // an OU whose "æ" comes in two reads: the answer names it whole
                using (var session = new RawSession(new TcpClient()))
                {
                    session.Login("Administrator", "root", "access");
                    session.Send(new XElement("TestConfigurationRequest", new XElement("ActiveDirectoryLookup", new XAttribute("value", "4520000001"),
                        new XElement("OU", "OU=Salg og Sæt,DC=zaldetix,DC=local"))), "administration", "æ");
                    Assert.Contains("OU=Salg og Sæt,DC=zaldetix,DC=local", (string)session.Receive("TestConfigurationResponse").Element("ResultText"));
                }
            }
            finally
            {
                admin.Stop();
            }
        }

        [Fact]
        public void AdminLyncCertificateCheck_FoundAndNotFound()
        {
            var admin = ServiceFixture.Login(ZALDETIXSessionContext.Administrator, "root", "access");
            var store = "/usr/share/.mono/certs/MY";
            var certificates = Directory.GetFiles(store, "*.cer");
            try
            {
                Assert.True(admin.XAdminTestConfigurationLyncCertificateCheck().Item1);
                foreach (var file in certificates)
                    File.Move(file, file + ".hidden");
                Assert.Equal(Tuple.Create(false, "Not found"), admin.XAdminTestConfigurationLyncCertificateCheck());
            }
            finally
            {
                foreach (var file in certificates.Where(f => File.Exists(f + ".hidden")))
                    File.Move(file + ".hidden", file);
                admin.Stop();
            }
        }

        [Fact]
        public void LyncFrontEnd_LogsIn_ListsSipAddresses_AndSipRegisterSwitchesProfileWithAnSMS()
        {
            using (var wrong = new RawSession(new TcpClient()))
                Assert.Equal("AuthenticationFailed", (string)wrong.Login("LyncFrontEnd", "lyncfrontend", "wrong").Element("Result"));
            using (var frontEnd = new RawSession(new TcpClient()))
            {
                Assert.Equal("AuthenticationPassed", (string)frontEnd.Login("LyncFrontEnd", "lyncfrontend", "LYNCFRONTEND_LOGIN_WORD_PLACEHOLDER").Element("Result"));

                // OneNumber users with a SIP address: carl, not anna (OneNumberMobileOptionalANumber)
                var list = frontEnd.Request(new XElement("SipAddressListRequest"), "SipAddressListResponse");
                Assert.True((bool)list.Element("Result"));
                Assert.Equal(new[] { "sip:carl@zaldetix.local" }, SipAddresses(list));
                Assert.True((bool)frontEnd.Request(new XElement("ContinuousUpdateSipAddressListRequest"), "ContinuousUpdateSipAddressResponse").Element("Result"));
                // anna's product becomes OneNumber at the MPGW: the next App Gateway poll updates the list
                _service.MPGWConsole("products 4520000001 ONENUMBER");
                try
                {
                    Assert.Contains("sip:anna@zaldetix.local", SipAddresses(frontEnd.Receive("UnsolicitedSipAddressList")));
                }
                finally
                {
                    _service.MPGWConsole("products 4520000001 ONENUMBER_MOBILE OPTIONAL_ANUMBER");
                    Assert.DoesNotContain("sip:anna@zaldetix.local", SipAddresses(frontEnd.Receive("UnsolicitedSipAddressList")));
                }

                var carl = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000003", null);
                try
                {
                    var mark = _service.Mark;
                    frontEnd.Send(new XElement("UnsolicitedSipRegister",
                        new XElement("SipAddress", new XAttribute("uri", "sip:carl@zaldetix.local"), new XAttribute("endpointType", "Mobile"))));
                    _service.WaitFor("appgateway member 4520000003: profileId=70", mark: mark);
                    _service.WaitFor("sendSMS 4520000003 -> 4520000003: transactionID", mark: mark);
                    ServiceFixture.Until(() => carl.CurrentProfileId == "70");
                }
                finally
                {
                    carl.SetProfileId("1");
                    carl.Stop();
                }
            }
        }

        private static string[] SipAddresses(XElement list)
        {
            return list.Elements("SipAddress").Select(s => (string)s.Attribute("uri")).ToArray();
        }

        private string ActiveDirectoryDomainValue()
        {
            var values = XDocument.Parse(File.ReadAllText(_service.Values));
            return (string)values.Root.Elements("value").Single(v => (string)v.Attribute("name") == "ActiveDirectoryDomain");
        }
    }
}
