using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ZALDETIX.Tests
{
    /// <summary>
    /// A raw TCP client of the ZALDETIXMessage protocol that answers nothing on its own (ZALDETIXConsumer has no lyncfrontend context)
    /// </summary>
    public sealed class RawSession : IDisposable
    {
        private const string EndTag = "</ZALDETIXMessage>";
        private readonly TcpClient _client;
        private readonly StringBuilder _received = new StringBuilder();
        private int _invokeId;

        public RawSession(TcpClient client)
        {
            _client = client;
            _client.ReceiveTimeout = 30000;
            _client.Connect("127.0.0.1", ServiceFixture.Port);
        }

        /// <summary>
        /// Answer the greeting with an AuthenticationRequest, return the AuthenticationResponse
        /// </summary>
        public XElement Login(string context, string loginName, string loginWord, int keepAlive = 45)
        {
            Receive("AuthenticationInformation");
            Send(new XElement("AuthenticationRequest",
                new XElement("KeepAlive", keepAlive), new XElement("Context", context),
                new XElement("ApplicationName", "ZALDETIX.Tests"), new XElement("ApplicationVersion", "1.0"),
                new XElement("LoginName", loginName), new XElement("LoginWord", loginWord)), "session");
            return Receive("AuthenticationResponse");
        }

        /// <summary>
        /// Send a message; with splitInside, in two writes apart, cut inside the UTF-8 bytes of that character
        /// </summary>
        public void Send(XElement body, string context = "lyncfrontend", string splitInside = null)
        {
            var message = new XElement("ZALDETIXMessage", new XAttribute("version", 1), new XAttribute("context", context),
                new XAttribute("invokeId", ++_invokeId), body).ToString(SaveOptions.DisableFormatting);
            var data = Encoding.UTF8.GetBytes(message);
            var cut = splitInside == null ? data.Length : Encoding.UTF8.GetByteCount(message.Substring(0, message.IndexOf(splitInside, StringComparison.Ordinal))) + 1;
            _client.GetStream().Write(data, 0, cut);
            Thread.Sleep(500);
            _client.GetStream().Write(data, cut, data.Length - cut);
        }

        public XElement Request(XElement body, string response)
        {
            Send(body);
            return Receive(response);
        }

        /// <summary>
        /// The next message whose element is named so, others skipped
        /// </summary>
        public XElement Receive(string name)
        {
            XElement element;
            while ((element = Next()) != null)
                if (element.Name.LocalName == name)
                    return element;
            throw new Xunit.Sdk.XunitException("connection closed before " + name);
        }

        /// <summary>
        /// The body of the next message, null when the service closed the connection
        /// </summary>
        public XElement Next()
        {
            var buffer = new byte[16384];
            int end;
            while ((end = _received.ToString().IndexOf(EndTag, StringComparison.Ordinal)) < 0)
            {
                var read = _client.GetStream().Read(buffer, 0, buffer.Length);
                if (read == 0)
                    return null;
                _received.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            var message = XElement.Parse(_received.ToString(0, end + EndTag.Length));
            _received.Remove(0, end + EndTag.Length);
            return message.Elements().First();
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
