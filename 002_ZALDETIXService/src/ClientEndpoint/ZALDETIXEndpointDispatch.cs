/*
 * Runs a single TCP listener that accepts client connections and starts a ZALDETIXEndpoint for
 * each one. Start binds the port and begins an asynchronous accept. Each accept callback builds
 * and starts an endpoint, then queues the next accept on the same listener, so accepting goes on
 * until the listener is stopped. Stop closes the listener and then stops every endpoint in a
 * snapshot of the shared static collection. Trace output is filtered by TraceLevel and sent to the
 * console and the TraceLog event, and startup and error messages also go to the Windows event log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ZALDETIX.ClientEndpoint
{
    /// <summary>
    /// <para>MUC端点调度</para>
    /// <para>监听客户端请求</para>
    /// <para>为每个客户端请求分配MUC终端进行服务</para>
    /// </summary>
    public class ZALDETIXEndpointDispatch
    {
        /// <summary>
        /// <para>MUC端点集合</para>
        /// <para>键为客户端IPEndPoint</para>
        /// <para>值为MUCEndpoint</para>
        /// </summary>
        public static ConcurrentDictionary<IPEndPoint, ZALDETIXEndpoint> ZALDETIXEndpointCollections = new ConcurrentDictionary<IPEndPoint, ZALDETIXEndpoint>();

        /// <summary>
        /// 单一实例
        /// </summary>
        public static readonly ZALDETIXEndpointDispatch Factory = new ZALDETIXEndpointDispatch();

        /// <summary>
        /// Private so that Factory stays the only instance of this class.
        /// </summary>
        private ZALDETIXEndpointDispatch()
        {
        }

        /// <summary>
        /// 跟踪级别
        /// </summary>
        public TraceLevel TraceLevel
        {
            get;
            set;
        }

        /// <summary>
        /// 输出跟踪信息
        /// </summary>
        /// <param name="infoLevel"></param>
        /// <param name="message"></param>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            // Off is checked first because Off is the lowest level, so a message sent at Off would
            // otherwise pass the comparison below. For example, with TraceLevel set to Warning,
            // Error and Warning messages are written and Info and Verbose messages are dropped.
            if (TraceLevel == TraceLevel.Off)
            {
                return;
            }
            if (TraceLevel >= infoLevel)
            {
                // Each message is prefixed with "ZALDETIXEndpointDispatch:" from ToString.
                Console.WriteLine(ToString() + ":" + message);
                OnTraceLog(infoLevel, message);
            }
        }

        /// <summary>
        /// 对象字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "ZALDETIXEndpointDispatch";
        }

        private void ToEventLog(EventLogEntryType type, string text)
        {
            // A failed event log write is ignored, so logging can never break Start or the accept
            // loop.
            try
            {
                ZALDETIXWindowsService.Log.WriteEntry(ToString() + ":" + text, type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 跟踪日志事件
        /// </summary>
        public event Action<TraceLevel, string, string> TraceLog;

        /// <summary>
        /// 调用事件TraceLog
        /// </summary>
        /// <param name="infoLevel"></param>
        /// <param name="message"></param>
        private void OnTraceLog(TraceLevel infoLevel, string message)
        {
            // The event is null when nothing has subscribed, so the check avoids a
            // NullReferenceException.
            if (null != TraceLog)
            {
                TraceLog(infoLevel, ToString(), message);
            }
        }

        /// <summary>
        /// MUC端点改变事件
        /// </summary>
        public static event Action<ZALDETIXEndpoint> ZALDETIXEndpointChanged;

        /// <summary>
        /// 调用MUCEndpointChanged事件
        /// </summary>
        /// <param name="endpoint"></param>
        public static void OnZALDETIXEndpointChanged(ZALDETIXEndpoint endpoint)
        {
            // Static event, so subscribers hear endpoint changes no matter which instance raises
            // them.
            if (null != ZALDETIXEndpointChanged)
            {
                ZALDETIXEndpointChanged(endpoint);
            }
        }

        /// <summary>
        /// 监听服务
        /// </summary>
        private TcpListener _zaldetixServiceListen = null;

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool Start(int port = 5310)
        {
            bool successful = false;
            // A second call while a listener exists does not bind again and still reports success.
            if (_zaldetixServiceListen == null)
            {
                try
                {
                    // IPAddress.Any accepts connections on every local interface, and the port
                    // defaults to 5310.
                    IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
                    ToEventLog(EventLogEntryType.Information, "Startup at " + localEndPoint);
                    ToTrace(TraceLevel.Warning, "Startup at " + localEndPoint);
                    _zaldetixServiceListen = new TcpListener(localEndPoint);
                    _zaldetixServiceListen.Start();
                    // The listener is passed as the async state, so the callback keeps using this
                    // exact instance even after Stop clears the field.
                    _zaldetixServiceListen.BeginAcceptTcpClient(AcceptTcpClientCallBack, _zaldetixServiceListen);
                    successful = true;
                }
                catch (Exception ex)
                {
                    ToEventLog(EventLogEntryType.Error, "Start - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                    ToTrace(TraceLevel.Error, "Start - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                }
            }
            else
            {
                ToTrace(TraceLevel.Error, "Start has already been called");
                successful = true;
            }
            return successful;
        }

        /// <summary>
        /// 暂停服务
        /// </summary>
        public void Stop()
        {
            // Calling Stop when nothing has been started does nothing.
            if (_zaldetixServiceListen != null)
            {
                try
                {
                    ToTrace(TraceLevel.Warning, "Stopped");
                    _zaldetixServiceListen.Stop();
                    // Clearing the field lets a later Start create and bind a new listener.
                    _zaldetixServiceListen = null;
                }
                catch (Exception ex)
                {
                    ToTrace(TraceLevel.Error, "Stopped - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                }
                try
                {
                    // ToArray takes a snapshot, so endpoints added or removed during shutdown do
                    // not disturb the loop.
                    KeyValuePair<IPEndPoint, ZALDETIXEndpoint>[] kvps = ZALDETIXEndpointCollections.ToArray();
                    ToTrace(TraceLevel.Warning, "Stopping " + kvps.Length + " connections");
                    foreach (KeyValuePair<IPEndPoint, ZALDETIXEndpoint> kvp in kvps)
                    {
                        // A failure in one endpoint is ignored so that the rest are still stopped.
                        try
                        {
                            kvp.Value.Stop();
                        }
                        catch
                        {
                        }
                    }
                    ToTrace(TraceLevel.Warning, "Stopped");
                }
                catch (Exception ex)
                {
                    ToTrace(TraceLevel.Error, "Stopping - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 接受请求
        /// </summary>
        /// <param name="ar"></param>
        private void AcceptTcpClientCallBack(IAsyncResult ar)
        {
            // This is the listener that was passed to BeginAcceptTcpClient in Start or in the
            // previous callback.
            TcpListener listener = (TcpListener)ar.AsyncState;
            try
            {
                // Once the listener has been stopped, this throws ObjectDisposedException, and the
                // return below ends the accept loop without queuing another accept.
                TcpClient client = listener.EndAcceptTcpClient(ar);

                // Every endpoint traces at Verbose, whatever level this dispatcher uses.
                ZALDETIXEndpoint endpoint = new ZALDETIXEndpoint(client)
                {
                    TraceLevel = System.Diagnostics.TraceLevel.Verbose
                };
                endpoint.Start();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                ToTrace(TraceLevel.Error, "AcceptTcpClientCallBack - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
            // The next accept is queued even after other errors, so one failed connection does not
            // stop the service from accepting.
            try
            {
                listener.BeginAcceptTcpClient(AcceptTcpClientCallBack, listener);
            }
            catch (Exception ex)
            {
                // If the next accept cannot be queued, no new clients are accepted, so the error
                // goes to the event log as well as the trace.
                ToEventLog(EventLogEntryType.Error, "AcceptTcpClientCallBack start new begin - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                ToTrace(TraceLevel.Error, "AcceptTcpClientCallBack start new begin - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
        }
    }
}
