using Xunit;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// The service program's console (S1, S2, S6)
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void StartedWithDashD_TheEndpointAnswersOnItsPort()
        {
            _service.WaitFor("Running as an application");
            Assert.Contains("<AuthenticationInformation>", HostTests.Greeting(ServiceFixture.Port));
        }

        [Fact]
        public void Help_PrintsTheCommands()
        {
            var mark = _service.Mark;
            _service.Console("help");
            _service.WaitFor(@"rebuild lync\tRebuild Mobile to Lync SIP Uri", mark: mark);
            _service.WaitFor(@"busy <user>\tChange user to busy state", mark: mark);
        }

        [Fact]
        public void ListUsers_ShowsTheMPGWMembers()
        {
            var mark = _service.Mark;
            _service.Console("list users");
            _service.WaitFor(@"^N:4520000001 - S:", mark: mark);
            _service.WaitFor(@"^Done. Total \d+ users.", mark: mark);
        }
    }
}
