// Stand-in MPGW: a local stand-in for the MPGW telephony gateway and its App Gateway, serving what
// ZALDETIXService calls on http://127.0.0.1:<port>/ (SOAP and the event stream under
// /MPGateway/services/, REST under /appgateway/). Usage: mono MPGWStandIn.exe <data.xml> [port]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ZALDETIX.Stubs.MPGW
{
    internal static class Program
    {
        private const string ServicesPath = "/MPGateway/services/";
        private const string AppGatewayPath = "/appgateway/";
        private static readonly ManualResetEvent Quit = new ManualResetEvent(false);
        private static MPGWState _state;
        private static MPGWSoap _soap;
        private static AppGateway _appGateway;

        private static int Main(string[] args)
        {
            int port = 18080;
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && !int.TryParse(args[1], out port)))
            {
                Console.Error.WriteLine("usage: mono MPGWStandIn.exe <data.xml> [port]");
                return 2;
            }
            _state = MPGWState.Load(args[0]);
            _soap = new MPGWSoap(_state);
            _appGateway = new AppGateway(_state);

            var listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            new Thread(ConsoleCommands) { IsBackground = true }.Start();
            Console.WriteLine("MPGW stand-in: {0} members, listening on http://127.0.0.1:{1}/ (help for commands)", _state.Members.Count, port);

            Quit.WaitOne();
            _state.DropChannels();
            listener.Abort();
            Environment.Exit(0);
            return 0;
        }

        private static void Accept(HttpListener listener)
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    // each request on its own thread: event channels never end
                    new Thread(() => Serve(context)) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    if (!Quit.WaitOne(0))
                        Console.WriteLine("accept: {0}", e.Message);
                }
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                if (path.StartsWith(AppGatewayPath))
                {
                    Write(response, 200, "application/json; charset=utf-8",
                        _appGateway.Handle(request.HttpMethod, path.Substring(AppGatewayPath.Length), request.QueryString["token"], body));
                    return;
                }

                string operation = path.StartsWith(ServicesPath) ? path.Substring(ServicesPath.Length) : null;
                if (operation != "MPGWCSTAOperations_v1_1" && operation != "MPGWGeneralOperations_v1_1" && operation != "MPGWEvents_v1_1")
                {
                    Write(response, 404, "text/plain", "Not found");
                    return;
                }
                if (!Authorized(request))
                {
                    Console.WriteLine("{0} {1}: 401", request.HttpMethod, path);
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"MPGW\"");
                    Write(response, 401, "text/plain", "Unauthorized");
                    return;
                }
                if (operation == "MPGWEvents_v1_1" && request.HttpMethod == "GET")
                    Events(response);
                else if (request.HttpMethod == "POST" && operation != "MPGWEvents_v1_1")
                {
                    int status;
                    string envelope = _soap.Handle(operation == "MPGWCSTAOperations_v1_1", body, out status);
                    Write(response, status, "text/xml; charset=utf-8", envelope);
                }
                else
                    Write(response, 405, "text/plain", "Method not allowed");
            }
            catch (Exception e)
            {
                Console.WriteLine("request {0}: {1}", request.Url, e.Message);
                try { response.Abort(); } catch { }
            }
        }

        private static bool Authorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return pair == _state.UserId + ":" + _state.Password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The event channel: a never-ending chunked body, one MPGWEvent element per event
        /// </summary>
        private static void Events(HttpListenerResponse response)
        {
            var channel = new BlockingCollection<string>();
            lock (_state.SyncRoot)
                _state.Channels.Add(channel);
            Console.WriteLine("event channel opened");
            try
            {
                response.StatusCode = 200;
                response.ContentType = "text/xml; charset=utf-8";
                response.SendChunked = true;
                var stream = response.OutputStream;
                // Mono's HttpListener sends the headers only with the first body bytes: a newline
                // (whitespace before the first <MPGWEvent>) lets the client's GetResponse return now
                stream.Write(new[] { (byte)'\n' }, 0, 1);
                stream.Flush();
                foreach (string text in channel.GetConsumingEnumerable())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                // dropped by the console or at quit: end the body
                response.Close();
                Console.WriteLine("event channel closed");
            }
            catch (Exception e)
            {
                Console.WriteLine("event channel lost: {0}", e.Message);
                try { response.Abort(); } catch { }
            }
            finally
            {
                lock (_state.SyncRoot)
                    _state.Channels.Remove(channel);
            }
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void ConsoleCommands()
        {
            string line;
            // end of input does not stop the stand-in
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
                string argument = words.Length > 1 ? words[1] : null;
                if (command == "")
                    continue;
                else if (command == "quit")
                {
                    Quit.Set();
                    return;
                }
                else if ((command == "out" || command == "in") && argument != null)
                    Console.WriteLine(_state.SetOutOfService(argument, command == "out") ? "ok" : "unknown number " + argument);
                else if (command == "hangup" && argument != null)
                    Console.WriteLine("{0} connection(s) cleared", _state.Hangup(argument));
                else if (command == "products" && argument != null)
                    Console.WriteLine(_state.SetProducts(argument, words.Skip(2).ToArray()) ? "ok" : "unknown number " + argument);
                else if (command == "expire")
                {
                    lock (_state.SyncRoot)
                        _state.Tokens.Clear();
                    Console.WriteLine("App Gateway tokens expired");
                }
                else if (command == "drop")
                    Console.WriteLine("{0} event channel(s) dropped", _state.DropChannels());
                else
                    Console.WriteLine("commands: out <number>, in <number>, hangup <number>, products <number> [product ...], expire (App Gateway tokens),"
                        + " drop (event channels), quit");
            }
        }
    }
}
