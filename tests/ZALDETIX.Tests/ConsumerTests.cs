using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValsaVex.Implementation;
using Xunit;
using static ValsaVex.Implementation.ZALDETIXConsumer;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// ZALDETIXConsumer's own reading and waiting (A1, P4), against a peer that writes the service's messages as the test needs them
    /// </summary>
    public class ConsumerTests
    {
        [Fact]
        public void Consumer_DecodesACharacterInTwoReads_AndARequestCutOffByTheCloseReturnsFalse()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var consumer = new ZALDETIXConsumer();
            var passed = new ManualResetEventSlim();
            consumer.SessionStateChanged += state =>
            {
                if (state.SessionState == ZALDETIXSessionState.AuthenticationInformation)
                    consumer.BeginAuthentication(ZALDETIXSessionContext.Administrator, "ZALDETIX.Tests", "root", "access", 45);
                else if (state.SessionState == ZALDETIXSessionState.AuthenticationPassed)
                    passed.Set();
            };
            try
            {
                consumer.Start("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false);
                IAsyncResult request;
                using (var service = listener.AcceptTcpClient())
                {
                    var stream = service.GetStream();
                    var greeting = Encoding.UTF8.GetBytes("<ZALDETIXMessage version=\"1\" context=\"session\" invokeId=\"1\"><AuthenticationInformation><Reconnect>10</Reconnect>"
                        + "<ApplicationName>Belverex.ZALDETIXService</ApplicationName><ApplicationVersion>3.0.0.0</ApplicationVersion></AuthenticationInformation></ZALDETIXMessage>");
                    stream.Write(greeting, 0, greeting.Length);
                    ReadUntil(stream, "</ZALDETIXMessage>");

                    // the "æ" of the HelpUrl in two writes apart
                    var response = Encoding.UTF8.GetBytes("<ZALDETIXMessage version=\"1\" context=\"session\" invokeId=\"1\"><AuthenticationResponse><Context>Administrator</Context>"
                        + "<Result>AuthenticationPassed</Result><HelpUrl>http://hjælp.zaldetix.local/</HelpUrl></AuthenticationResponse></ZALDETIXMessage>");
                    var cut = Array.IndexOf(response, (byte)0xC3) + 1;
                    stream.Write(response, 0, cut);
                    Thread.Sleep(500);
                    stream.Write(response, cut, response.Length - cut);
                    Assert.True(passed.Wait(20000), "no AuthenticationPassed");
                    Assert.Equal("http://hjælp.zaldetix.local/", consumer.HelpUrl);

                    // the service closes the connection while the request waits for its answer
                    request = consumer.XBeginAdminContinuousUpdate(ContinuousUpdateRequestFlags.All, null, null);
                    ReadUntil(stream, "</ContinuousUpdateRequest>");
                }
                Assert.False(consumer.XEndAdminContinuousUpdate(request));
            }
            finally
            {
                consumer.Stop();
                listener.Stop();
            }
        }

        private static void ReadUntil(NetworkStream stream, string text)
        {
            var received = new StringBuilder();
            var buffer = new byte[16384];
            stream.ReadTimeout = 20000;
            while (received.ToString().IndexOf(text, StringComparison.Ordinal) < 0)
            {
                var read = stream.Read(buffer, 0, buffer.Length);
                Assert.True(read > 0, "closed before " + text);
                received.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
        }
    }
}
