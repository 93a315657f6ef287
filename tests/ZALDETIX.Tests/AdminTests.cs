using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using ValsaVex.Common;
using ValsaVex.Implementation;
using Xunit;
using static ValsaVex.Implementation.ZALDETIXConsumer;
using MemberState = ValsaVex.Implementation.ZALDETIXConsumer.MPGWUserStatus.UserInformation.MemberState;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// The administrator's jobs (A1-A9; P1, P4-P9, P12): the view models' requests through ZALDETIXConsumer to the running service
    /// </summary>
    [Collection("Service")]
    public class AdminTests
    {
        private const string Members = "4520000001 4520000002 4520000003 4520000004 4520000005";
        private readonly ServiceFixture _service;

        public AdminTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void Start_AsMainViewModel_ConfigurationUpdatesAndSnapshot()
        {
            using (var admin = new AdminSession())
            {
                var configuration = admin.Configuration();
                Assert.Equal("zaldetix", configuration.StatusplanSettings.UserId);
                Assert.Equal(10, configuration.AppGatewayPollDelay);
                Assert.True(configuration.Lync.IsEnabled);
                Assert.Equal(new[] { "OU=Sales,DC=zaldetix,DC=local", "OU=Support,DC=zaldetix,DC=local" }, configuration.ActiveDirectory.OrganizationalUnits);

                Assert.True(admin.Consumer.XAdminContinuousUpdate(ContinuousUpdateRequestFlags.All));
                Assert.True(admin.Consumer.XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.All));
                Assert.Equal(MPGWConnectionState.Open, admin.NextMPGWState());
                ServiceFixture.Until(() => admin.Users != null && admin.Clients != null);
                Assert.Superset(new HashSet<string>(Members.Split(' ')), new HashSet<string>(admin.Users.Users.Select(u => u.Number)));
                ServiceFixture.Until(() => admin.User("4520000001")?.UCProduct == "OneNumberMobileOptionalANumber", 30);
                Assert.Contains(admin.Clients.Clients, c => c.SessionContext == ZALDETIXSessionContext.Administrator && c.LoginName == "root" && c.ApplicationName == "ZALDETIX.Tests");
            }
        }

        [Fact]
        public void LiveTraceLog_ServiceTracesArrive()
        {
            using (var admin = new AdminSession(ContinuousUpdateRequestFlags.TraceLog))
            {
                // the App Gateway poll traces every AppGatewayPollDelay (10 s)
                ServiceFixture.Until(() => admin.Trace.Any(t => t.EndsWith(":Get Statusplan+ Member informations")), 30);
            }
        }

        [Fact]
        public void SetConfiguration_AsConfigurationViewModelApplies_RoundTrips()
        {
            using (var admin = new AdminSession(ContinuousUpdateRequestFlags.MPGWStatus))
            {
                var before = admin.Configuration();
                var ous = before.ActiveDirectory.OrganizationalUnits.Concat(new[] { "OU=Test,DC=zaldetix,DC=local" }).ToArray();
                try
                {
                    var mark = _service.Mark;
                    var applied = admin.Apply(before, helpUrl: "http://help.zaldetix.local/", ous: ous);
                    Assert.True(applied.Item1, applied.Item2);
                    // ConnectionStringBuilder ends the StatusplanSettings text with ";": applied first, it restarts the MPGW connection
                    if (admin.WaitForMPGWOpen())
                        _service.WaitFor("Monitor started for", 60, mark);
                    var after = admin.Configuration();
                    Assert.Equal("http://help.zaldetix.local/", after.HelpUrl);
                    Assert.Equal(ous, after.ActiveDirectory.OrganizationalUnits);
                    Assert.Equal(before.StatusplanSettings.Password, after.StatusplanSettings.Password);
                }
                finally
                {
                    var mark = _service.Mark;
                    Assert.True(admin.Apply(before).Item1);
                    if (admin.WaitForMPGWOpen())
                        _service.WaitFor("Monitor started for", 60, mark);
                }
                Assert.Equal(before.ActiveDirectory.OrganizationalUnits, admin.Configuration().ActiveDirectory.OrganizationalUnits);
            }
        }

        [Fact]
        public void SetConfiguration_StatusplanSettingsChanged_RestartsTheMPGWConnection()
        {
            using (var admin = new AdminSession(ContinuousUpdateRequestFlags.MPGWStatus))
            {
                var before = admin.Configuration();
                try
                {
                    var wrong = admin.Apply(before, password: "wrong");
                    Assert.True(wrong.Item1, wrong.Item2);
                    Assert.Equal(new[] { MPGWConnectionState.Closed, MPGWConnectionState.Authenticating, MPGWConnectionState.Broken },
                                 new[] { admin.NextMPGWState(), admin.NextMPGWState(), admin.NextMPGWState() });
                }
                finally
                {
                    var mark = _service.Mark;
                    Assert.True(admin.Apply(before).Item1);
                    // the user list is rebuilt and monitored again before the next test
                    _service.WaitFor("Monitor started for", 60, mark);
                }
                Assert.Equal(new[] { MPGWConnectionState.Closed, MPGWConnectionState.Authenticating, MPGWConnectionState.Open },
                             new[] { admin.NextMPGWState(), admin.NextMPGWState(), admin.NextMPGWState() });
            }
        }

        [Fact]
        public void SetMobileState_AsTestViewAndSetStateView_UserStatusCarriesTheNewState()
        {
            using (var admin = new AdminSession(ContinuousUpdateRequestFlags.UserStatus))
            {
                Assert.True(admin.Consumer.XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.UserStatus));
                ServiceFixture.Until(() => admin.User("4520000005") != null);
                var was = admin.User("4520000005").State;
                var state = was == MemberState.Busy ? MemberState.Idle : MemberState.Busy;
                try
                {
                    var result = admin.Consumer.XEndAdminTestConfigurationUserMobileState(
                        admin.Consumer.XBeginAdminTestConfigurationUserMobileState("4520000005", state, null, null));
                    Assert.True(result.Item1, result.Item2);
                    ServiceFixture.Until(() => admin.User("4520000005")?.State == state);
                }
                finally
                {
                    admin.Consumer.XAdminTestConfigurationUserMobileState("4520000005", was);
                }
            }
        }

        [Fact]
        public void TestSMS_AsTestViewSends_GetsATransactionId()
        {
            using (var admin = new AdminSession())
            {
                var transactionId = admin.Consumer.EndSendSMS(admin.Consumer.BeginSendSMS("4520000005", "4520000005", "Test SMS from ZALDETIX.Tests", null, null));
                Assert.True(transactionId > 0);
            }
        }

        [Fact]
        public void MakeCall_AsMakeCallView_AdminCallsBetweenTwoNumbers_NotFromAPhoneOutOfService()
        {
            using (var admin = new AdminSession(ContinuousUpdateRequestFlags.UserStatus))
            {
                Assert.True(admin.Consumer.EndMakeCall(admin.Consumer.BeginMakeCall("4520000002", "4520000003", null, null)));
                try
                {
                    ServiceFixture.Until(() => admin.User("4520000002")?.State == MemberState.Busy);
                }
                finally
                {
                    _service.MPGWConsole("hangup 4520000002");
                }
                ServiceFixture.Until(() => admin.User("4520000002")?.State == MemberState.Idle);
                // 4520000005 is out of service in the stand-in MPGW
                Assert.False(admin.Consumer.MakeCall("4520000005", "4520000003"));
            }
        }

        [Fact]
        public void LogsAndConfiguration_AZipInTheDropPath()
        {
            var drop = Path.Combine(Path.GetTempPath(), "zaldetix-drop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(drop);
            try
            {
                using (var admin = new AdminSession())
                {
                    var result = admin.Consumer.XEndAdminLogAndConfiguration(admin.Consumer.XBeginAdminLogAndConfiguration(drop, null, null));
                    Assert.True(result.Item1, result.Item2);
                    Assert.Equal(drop, Path.GetDirectoryName(result.Item2));
                    var logs = Directory.GetFiles(_service.LoggingPath, "*.Belverex.ZALDETIX.txt").Select(f => "Logs/" + Path.GetFileName(f)).ToArray();
                    Assert.NotEmpty(logs);
                    using (var zip = ZipFile.OpenRead(result.Item2))
                    {
                        Assert.Superset(new HashSet<string>(logs), new HashSet<string>(zip.Entries.Select(e => e.FullName)));
                        using (var config = zip.GetEntry("Config.xml").Open())
                            Assert.Equal(admin.Configuration().StatusplanConnectionString, (string)XElement.Load(config).Element("StatusplanSettings"));
                    }
                    Assert.False(admin.Consumer.XAdminLogAndConfiguration(Path.Combine(drop, "missing")).Item1);
                }
            }
            finally
            {
                Directory.Delete(drop, true);
            }
        }

        [Fact]
        public void AdminLogin_WrongWordOrNotFromLoopback_IsRefused()
        {
            ServiceFixture.Login(ZALDETIXSessionContext.Administrator, "root", "wrong", ZALDETIXSessionState.AuthenticationFailed).Stop();
            // from 127.0.0.2: on this machine, but not the loopback address the service accepts administrators from
            using (var remote = new RawSession(new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0))))
                Assert.Equal("AuthenticationFailed", (string)remote.Login("Administrator", "root", "access").Element("Result"));
        }

        [Fact]
        public void SessionTerminate_FromTheClient_LeavesTheClientList()
        {
            using (var admin = new AdminSession(ContinuousUpdateRequestFlags.ClientStatus))
            {
                var user = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000005", null);
                ServiceFixture.Until(() => admin.Clients != null && admin.Clients.Clients.Any(c => c.Number == "4520000005"));
                user.Stop();
                ServiceFixture.Until(() => admin.Clients.Clients.All(c => c.Number != "4520000005"));
            }
        }

        [Fact]
        public void SilentSession_IsTerminatedAfterTwoUnansweredKeepAlives()
        {
            using (var session = new RawSession(new TcpClient()))
            {
                Assert.Equal("AuthenticationPassed", (string)session.Login("Administrator", "root", "access", 11).Element("Result"));
                Assert.Equal("KeepAliveRequest", session.Next().Name.LocalName);
                Assert.Equal("KeepAliveRequest", session.Next().Name.LocalName);
                var terminate = session.Next();
                Assert.Equal("SessionTerminateRequest", terminate.Name.LocalName);
                Assert.Equal("KeepAlive", (string)terminate.Element("Reason"));
                Assert.Null(session.Next());
            }
        }

        /// <summary>
        /// An administrator logged in as MainViewModel logs in, with the view models' event handlers
        /// </summary>
        private sealed class AdminSession : IDisposable
        {
            public readonly ZALDETIXConsumer Consumer = ServiceFixture.Login(ZALDETIXSessionContext.Administrator, "root", "access");
            private readonly BlockingCollection<MPGWConnectionState> _mpgwStates = new BlockingCollection<MPGWConnectionState>();
            private readonly ConcurrentQueue<string> _trace = new ConcurrentQueue<string>();

            public AdminSession(ContinuousUpdateRequestFlags flags = ContinuousUpdateRequestFlags.None)
            {
                Consumer.XAdminUnsolicitedUserStatusEvent += status => Users = status;
                Consumer.XAdminUnsolicitedClientStatusEvent += status => Clients = status;
                Consumer.XAdminUnsolicitedMPGWStatusEvent += _mpgwStates.Add;
                Consumer.XAdminUnsolicitedTraceLogEvent += (level, source, message) => _trace.Enqueue(source + ":" + message);
                if (flags != ContinuousUpdateRequestFlags.None)
                    Assert.True(Consumer.XAdminContinuousUpdate(flags));
            }

            public volatile MPGWUserStatus Users;
            public volatile ZALDETIXClientStatus Clients;
            public IEnumerable<string> Trace { get { return _trace; } }

            public MPGWUserStatus.UserInformation User(string number)
            {
                var users = Users;
                return users == null ? null : users.Users.FirstOrDefault(u => u.Number == number);
            }

            public MPGWConnectionState NextMPGWState()
            {
                MPGWConnectionState state;
                Assert.True(_mpgwStates.TryTake(out state, 30000), "no MPGWStatus event");
                return state;
            }

            /// <summary>
            /// Get configuration as ConfigurationViewModel reads it
            /// </summary>
            public ConfigurationResponse Configuration()
            {
                var response = Consumer.XEndAdminGetConfiguration(Consumer.XBeginAdminGetConfiguration(null, null));
                Assert.True(response.Item1);
                var configuration = new ConfigurationResponse();
                configuration.Get(response.Item2);
                return configuration;
            }

            /// <summary>
            /// Set configuration as ConfigurationViewModel.Apply builds it from what it read, with the edits given
            /// </summary>
            public Tuple<bool, string> Apply(ConfigurationResponse read, string helpUrl = null, string password = null, IEnumerable<string> ous = null)
            {
                var statusplanSettings = new ConnectionStringBuilder(read.StatusplanConnectionString);
                statusplanSettings["user id"] = read.StatusplanSettings.UserId;
                statusplanSettings["password"] = password ?? read.StatusplanSettings.Password;

                var lync = new XElement("Lync", read.Lync.Gruu);
                lync.SetAttributeValue("enabled", read.Lync.IsEnabled ?? false);
                lync.SetAttributeValue("port", read.Lync.Port.ToString());

                var ad = new XElement("ActiveDirectory");
                foreach (var ouPath in ous ?? read.ActiveDirectory.OrganizationalUnits) ad.Add(new XElement("OU", ouPath));

                var confList = new List<XElement>
                    {
                        new XElement("HelpUrl", helpUrl ?? read.HelpUrl),
                        new XElement("Click2DialHotKey", read.Click2DialHotKey),
                        new XElement("Click2SMSHotKey", read.Click2SMSHotKey),
                        new XElement("StatusplanSettings", statusplanSettings.ToString()),
                        new XElement("AppGatewayPollDelay", read.AppGatewayPollDelay),
                        lync,
                        ad
                    };
                return Consumer.XEndAdminSetConfiguration(Consumer.XBeginAdminSetConfiguration(confList.ToArray(), null, null));
            }

            /// <summary>
            /// Wait until the MPGW connection is open; true when a set configuration restarted it
            /// </summary>
            public bool WaitForMPGWOpen()
            {
                Assert.True(Consumer.XAdminSnapshotContinuousUpdate(ContinuousUpdateRequestFlags.MPGWStatus));
                var restarted = false;
                while (NextMPGWState() != MPGWConnectionState.Open)
                    restarted = true;
                return restarted;
            }

            public void Dispose()
            {
                Consumer.Stop();
            }
        }
    }
}
