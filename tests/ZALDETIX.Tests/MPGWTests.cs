using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using ValsaVex.Implementation;
using Xunit;
using static ValsaVex.Implementation.ZALDETIXConsumer;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// The MPGW and App Gateway jobs against the stand-in MPGW, through the console and end user clients
    /// </summary>
    [Collection("Service")]
    public class MPGWTests
    {
        private readonly ServiceFixture _service;

        public MPGWTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void EndUser_LogsInByNumber_AndGetsItsUCProduct()
        {
            var user = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000001", null);
            ServiceFixture.Until(() => user.UCProduct == "OneNumberMobileOptionalANumber");
            ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4599999999", null, ZALDETIXSessionState.AuthenticationFailed);
        }

        [Fact]
        public void EndUser_CallsClearsAndCallsAgain()
        {
            var user = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000003", null);
            var states = new BlockingCollection<ZALDETIXSimpleCallState>();
            user.SimpleCSTAStateChanged += e => states.Add(e.CallState);
            for (var call = 0; call < 2; call++)
            {
                Assert.True(user.MakeCall("4520000004"));
                Assert.False(user.MakeCall("4520000004"));
                Assert.Equal(ZALDETIXSimpleCallState.Originated, Take(states));
                Assert.Equal(ZALDETIXSimpleCallState.Established, Take(states));
                Assert.True(user.ClearCall());
                Assert.Equal(ZALDETIXSimpleCallState.ConnectionCleared, Take(states));
            }
            Assert.False(user.ClearCall());
        }

        [Fact]
        public void EndUser_SendsSMS_AndGetsTheDeliveryReport()
        {
            var user = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000002", null);
            var reports = new BlockingCollection<MUCSMSDeleveryReport>();
            user.SMSDeleveryReportEvent += reports.Add;
            var transactionId = user.SendSMS("4520000003", "Hello");
            Assert.True(transactionId > 0);
            MUCSMSDeleveryReport report;
            Assert.True(reports.TryTake(out report, 20000));
            Assert.Equal(transactionId, report.TransactionId);
            Assert.True(report.Delivered);
            // not from another user's number, from the own bound number
            Assert.Equal(-1, user.SendSMS("4520000001", "4520000003", "Hello"));
            Assert.True(user.SendSMS("4570000002", "4520000003", "Hello") > 0);
        }

        [Fact]
        public void EndUser_SetsItsProfile_PushedToItsOtherSessions()
        {
            var user = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000004", null);
            var other = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000004", null);
            var profiles = user.GetProfiles();
            Assert.True(profiles.Item1);
            // all PNIs' profiles (profile 2 is PNI 1002's)
            Assert.Equal(new[] { "1", "2", "70" }, profiles.Item2.Keys.ToArray());
            Assert.True(user.SetProfileId("70"));
            ServiceFixture.Until(() => other.CurrentProfileId == "70");
            Assert.False(user.SetProfileId("80"));
        }

        [Fact]
        public void EndUser_SetsCLIOverride_StillSetAfterTheNextPoll()
        {
            var user = ServiceFixture.Login(ZALDETIXSessionContext.Normal, "4520000001", null);
            Assert.True(user.SetMobileCLIOverride("1", "4570000001"));
            Assert.True(user.SetBoundCLIOverride("1", "4520000009"));
            // A poll that read the members before the sets may still overwrite them once, the next one sets them again
            ServiceFixture.Until(() =>
            {
                var now = user.GetCLIOverride();
                return (string)now.Item2.Attribute("value") == "4570000001" && (string)now.Item3.Attribute("value") == "4520000009";
            });
            // A poll that reads the members after the sets has ended when the next poll begins
            var mark = _service.Mark;
            _service.WaitFor("Get Statusplan\\+ Member informations", 30, mark);
            mark = _service.Mark;
            _service.WaitFor("Statusplan\\+ poll interval", 30, mark);
            var cli = user.GetCLIOverride();
            Assert.Equal("4570000001", (string)cli.Item2.Attribute("value"));
            Assert.Equal("4520000009", (string)cli.Item3.Attribute("value"));
        }

        [Fact]
        public void AppGatewayPollFails_LogsInAgain()
        {
            var mark = _service.Mark;
            _service.MPGWConsole("expire");
            _service.WaitFor("Logged in to App Gateway", 30, mark);
        }

        [Fact]
        public void EventChannelBroken_ReconnectsAndMonitorsAgain()
        {
            var mark = _service.Mark;
            _service.MPGWConsole("drop");
            _service.WaitFor("Connection state is Broken", mark: mark);
            _service.WaitFor("Monitor started for", 60, mark);
        }

        [Fact]
        public void LineOutOfServiceAndBack_DetachedThenIdle()
        {
            var mark = _service.Mark;
            _service.MPGWConsole("out 4520000004");
            _service.WaitFor("Event Line_OutOfServiceEvent for 4520000004", mark: mark);
            _service.Console("list users");
            _service.WaitFor(@"^N:4520000004 - S:Detached", mark: mark);
            mark = _service.Mark;
            _service.MPGWConsole("in 4520000004");
            _service.WaitFor("Event Line_BackInServiceEvent for 4520000004", mark: mark);
            _service.Console("list users");
            _service.WaitFor(@"^N:4520000004 - S:Idle", mark: mark);
        }

        [Fact]
        public void Console_StopStartReconnectRebuildMPGW()
        {
            var mark = _service.Mark;
            _service.Console("stop mpgw");
            _service.WaitFor("Connection state is Closed", mark: mark);
            _service.Console("start mpgw");
            _service.WaitFor("Monitor started for", mark: mark);
            mark = _service.Mark;
            _service.Console("reconnect mpgw");
            _service.WaitFor("Connection state is Closed", mark: mark);
            _service.WaitFor("Monitor started for", mark: mark);
            mark = _service.Mark;
            _service.Console("rebuild mpgw");
            _service.WaitFor("Get all numbers for PNI", mark: mark);
            _service.WaitFor("Get Statusplan\\+ Member informations", mark: mark);
        }

        [Fact]
        public void Console_BusyAndIdle_ByNumberAndUnknownSipAddress()
        {
            var mark = _service.Mark;
            _service.Console("busy 4520000002");
            _service.WaitFor(">> Set Busy for user 4520000002", mark: mark);
            _service.Console("list users");
            _service.WaitFor(@"^N:4520000002 - S:Busy", mark: mark);
            _service.Console("idle 4520000002");
            _service.WaitFor(">> Set Idle for user 4520000002", mark: mark);
            _service.Console("busy nobody@zaldetix.local");
            _service.WaitFor(">> Cannot Set Busy for user nobody@zaldetix.local - SIP Uri not found", mark: mark);
        }

        private static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, 20000), "no event");
            return item;
        }
    }
}
