using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using ActiveDirectoryExtractorLibrary;
using Ionic.Zip;
using ZALDETIX.MPGW;
using ZALDETIX.MPGW.AppGateway;
using ZALDETIX.UCMA;
using MelleRio;

namespace ZALDETIX.ClientEndpoint
{
   public class ZALDETIXEndpoint
   {
      #region Sub-classes: ZALDETIXSessionContext, DataContext

      public enum ZALDETIXSessionContext
      {
         None,
         /// <summary>
         /// Normal session
         /// </summary>
         Normal,
         /// <summary>
         /// Administrator session
         /// </summary>
         Administrator,
         /// <summary>
         /// LyncAggregator handling for automatic change from 1 to 70 on certain actions
         /// </summary>
         LyncFrontEnd,
      }

      public enum ZALDETIXSessionState
      {
         AuthenticationInformation,
         AuthenticationSent,
         AuthenticationFailed,
         AuthenticationPassed
      }

      enum DataContext
      {
         session,
         administration,
         simplecsta,
         sms,
         appgateway,
         lyncfrontend,
      }

      #endregion

      #region Tracing

      public TraceLevel TraceLevel { get; set; }

      internal void ToTrace(TraceLevel infoLevel, string message)
      {
         if (TraceLevel == TraceLevel.Off)
            return;
         if (TraceLevel >= infoLevel)
            OnTraceLog(infoLevel, message);
      }

      #endregion

      /// <summary>
      /// ToString
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         return String.Format("ZALDETIXEndpoint[{0}]", _remoteEndPoint);
      }

      private const int BufferSize = 16384;
      private const int MaxKeepAliveRequestIntervalRounds = 2;
      private const string ZALDETIXMessageEndTag = "</ZALDETIXMessage>";

      private readonly TcpClient _tcpClient;
      private NetworkStream _tcpStream;

      private byte[] _netStreamBuffer;
      private StringBuilder _netStreamBufferReceiver;
      private Decoder _netStreamDecoder;

      private IPEndPoint _remoteEndPoint;
      private IPEndPoint _localEndPoint;
      private Timer _keepAliveRequestTimer;
      private volatile int _keepAliveRequestIntervalRounds = 0;
      private DateTime _lastReceived = DateTime.MinValue;
      private readonly object _writeStreamSyncRoot = new object();

      private int _keepAliveRequestIntervalSec = 45;

      public ZALDETIXAuthenticationInformation Information = new ZALDETIXAuthenticationInformation();
      private readonly HashSet<string> _monitoredNumbers = new HashSet<string>();
      private readonly ConcurrentDictionary<int, string> _smsTransactionId = new ConcurrentDictionary<int, string>();

      public ZALDETIXEndpoint(TcpClient tcpClient)
      {
         _tcpClient = tcpClient;
      }

      public void Start()
      {
         _remoteEndPoint = (IPEndPoint)_tcpClient.Client.RemoteEndPoint;
         _localEndPoint = (IPEndPoint)_tcpClient.Client.LocalEndPoint;
         _tcpStream = _tcpClient.GetStream();
         _netStreamBuffer = new byte[BufferSize];
         _netStreamBufferReceiver = new StringBuilder(BufferSize);
         _netStreamDecoder = Encoding.UTF8.GetDecoder();

         if (ZALDETIXEndpointDispatch.ZALDETIXEndpointCollections.TryAdd(_remoteEndPoint, this))
            ZALDETIXEndpointDispatch.OnZALDETIXEndpointChanged(this);

         ToTrace(TraceLevel.Warning, "Start service");

         AuthenticationInformationXml();

         StartKeepAliveRequestTimer();
         _tcpStream.BeginRead(_netStreamBuffer, 0, BufferSize, ReadStreamCallBack, this);
      }

      public void Stop()
      {
         var r = new Random(Environment.TickCount);

         if (Information.Authenticated && Information.CurrentSessionContext == ZALDETIXSessionContext.Administrator)
            SessionTerminateRequestXml(r.Next(10, 20), "Shutdown", "Service is shutting down - Administrator has to reconnect fast please");
         else
            SessionTerminateRequestXml(r.Next(45, 75), "Shutdown", "Service is shutting down");

         Stop(this);
      }

      private void Stop(ZALDETIXEndpoint state)
      {
         try
         {
            ToTrace(TraceLevel.Warning, "Stop service");

            RemoveAllSubscriberEvents();

            StopKeepAliveRequestTimer();

            User.UserInformationProfileIdChanged -= UserInformationProfileIdChanged_SetProfileRequest;
            User.UserInformationUcProductChanged -= UserInformationUCProductChanged_SetUCProductRequest;
            User.UserInformationCliOverrideNumberChanged -= UserInformationCLIOverrideNumberChanged_SetCLIOverrideRequest;
            User.ProfileNamesChanged -= ProfileNamesChanged_ProfileRequest;
            User.UserInformationUcProductChanged -= ContinuousUpdateSipAddressList_UserInformationUcProductChanged;

            // Administrator
            ZALDETIXEndpointDispatch.Factory.TraceLog -= ContinuousUpdate_TraceLog;
            TraceLog -= ContinuousUpdate_TraceLog;
            LyncAggregator.Factory.TraceLog -= ContinuousUpdate_TraceLog;
            LyncUserEndpoint.TraceLog -= ContinuousUpdate_TraceLog;
            MPGWAggregator.Factory.TraceLog -= ContinuousUpdate_TraceLog;
            MPGWConnection.Factory.TraceLog -= ContinuousUpdate_TraceLog;
            MPGWConnection.Factory.ConnectionStateChanged -= ContinuousUpdate_MPGWConnectionStateChanged;
            User.UserInformationUcProductChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
            User.UserInformationProfileIdChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
            User.UserInformationCliOverrideNumberChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
            User.UserInformationNumberStateChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
            ZALDETIXEndpointDispatch.ZALDETIXEndpointChanged -= ContinuousUpdate_ZALDETIXEndpointChanged;
            LyncUserEndpoint.LyncStatus -= ContinuousUpdate_LyncUserEndpointStatus;
            LyncAggregator.Factory.ActiveDirectoryLookup -= ContinuousUpdate_ActiveDirectoryLookup;

            // State
            ZALDETIXEndpoint endpoint;
            if (ZALDETIXEndpointDispatch.ZALDETIXEndpointCollections.TryRemove(_remoteEndPoint, out endpoint))
               ZALDETIXEndpointDispatch.OnZALDETIXEndpointChanged(this);

            _smsTransactionId.Clear();

            if (state._tcpStream != null)
               state._tcpStream.Close();
            if (state._tcpClient != null)
               state._tcpClient.Close();
         }
         catch (ObjectDisposedException)
         {
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("Stop - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void WriteStream(ZALDETIXEndpoint state, string message, bool toTrace = true)
      {
         lock (_writeStreamSyncRoot)
         {
            if (toTrace)
               ToTrace(TraceLevel.Verbose, "Sending message [" + message + "]");

            try
            {
               var data = Encoding.UTF8.GetBytes(message);
               state._tcpStream.BeginWrite(data, 0, data.Length, WriteStreamCallBack, state);
            }
            catch (Exception ex)
            {
               if (toTrace)
                  ToTrace(TraceLevel.Error, string.Concat("WriteStream - Type:", ex.GetType(), ", Exception:", ex.Message));
            }
         }
      }

      private void WriteStreamSync(ZALDETIXEndpoint state, string message)
      {
         lock (_writeStreamSyncRoot)
         {
            ToTrace(TraceLevel.Verbose, "Sending message [" + message + "]");

            try
            {
               var data = Encoding.UTF8.GetBytes(message);
               state._tcpStream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
               ToTrace(TraceLevel.Error, string.Concat("WriteStream/2 - Type:", ex.GetType(), ", Exception:", ex.Message));
            }
         }
      }

      private void WriteStreamCallBack(IAsyncResult ar)
      {
         var state = (ZALDETIXEndpoint)ar.AsyncState;
         try
         {
            state._tcpStream.EndWrite(ar);
         }
         catch (ObjectDisposedException) { }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("WriteStreamCallBack - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void ReadStreamCallBack(IAsyncResult ar)
      {
         var state = (ZALDETIXEndpoint)ar.AsyncState;
         try
         {
            var read = state._tcpStream.EndRead(ar);
            if (read > 0)
            {
               var chars = new char[state._netStreamDecoder.GetCharCount(state._netStreamBuffer, 0, read)];
               state._netStreamDecoder.GetChars(state._netStreamBuffer, 0, read, chars, 0);
               state._netStreamBufferReceiver.Append(chars);
               FindAllMessages(state, state._netStreamBufferReceiver);
               state._tcpStream.BeginRead(state._netStreamBuffer, 0, BufferSize, ReadStreamCallBack, state);
            }
            else
            {
               ToTrace(TraceLevel.Warning, "ReadStreamCallBack - Remote has shutdown");
               Stop(state);
            }
         }
         catch (ObjectDisposedException)
         {
         }
         catch (IOException)
         {
            ToTrace(TraceLevel.Warning, "ReadStreamCallBack - Remote has shutdown");
            Stop(state);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ReadStreamCallBack - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void FindAllMessages(ZALDETIXEndpoint state, StringBuilder netStreamBufferReceiver)
      {
         var res = -1;
         do
         {
            res = HasMessage(netStreamBufferReceiver);
            if (res > -1)
            {
               var data = new char[res + 1];
               netStreamBufferReceiver.CopyTo(0, data, 0, res + 1);
               netStreamBufferReceiver.Remove(0, res + 1);
               try
               {
                  if (TranslateXml(state, XElement.Parse(new string(data, 0, data.Length))) == false)
                     break;
               }
               catch (Exception ex)
               {
                  ToTrace(TraceLevel.Error, string.Concat("FindAllMessages - Type:", ex.GetType(), ", Exception:", ex.Message));
               }
            }
         } while (res > -1);
      }

      private static int HasMessage(StringBuilder sb)
      {
         var str = sb.ToString();
         var pos = str.IndexOf(ZALDETIXMessageEndTag);
         if (pos > -1)
            return pos + ZALDETIXMessageEndTag.Length - 1;
         return -1;
      }

      private bool TranslateXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         _keepAliveRequestIntervalRounds = 0;
         _lastReceived = DateTime.Now;
         var traceXml = new XElement(xmlRoot);
         foreach (var loginWord in traceXml.Descendants("LoginWord"))
            loginWord.Value = "***";
         ToTrace(TraceLevel.Verbose, "TranslateXml - [" + traceXml + "]");

         if (xmlRoot.HasElements == false || xmlRoot.Attribute("version") == null || xmlRoot.Attribute("context") == null)
         {
            ToTrace(TraceLevel.Error, "TranslateXml - Xml is not a valid ZALDETIX Message");
            return true;
         }
         ToTrace(TraceLevel.Verbose, "TranslateXml - Context:" + xmlRoot.Attribute("context").Value + ", Element:" + xmlRoot.Elements().First().Name.LocalName);

         switch ((DataContext)Enum.Parse(typeof(DataContext), xmlRoot.Attribute("context").Value))
         {
            case DataContext.session:
               SessionContextXml(this, xmlRoot);
               break;
            case DataContext.administration:
               AdministratorContextXml(this, xmlRoot);
               break;
            case DataContext.simplecsta:
               SimpleCSTAContextXml(this, xmlRoot);
               break;
            case DataContext.sms:
               SMSContextXml(this, xmlRoot);
               break;
            case DataContext.appgateway:
               AppGatewayContextXml(this, xmlRoot);
               break;
            case DataContext.lyncfrontend:
               LyncFrontEndContextXml(this, xmlRoot);
               break;
            default:
               ToTrace(TraceLevel.Error, "TranslateXml - Not handled command: [" + xmlRoot.Name.LocalName + "]");
               break;
         }
         return true;
      }

      int _makeInvokeId;

      public int MakeInvokeId()
      {
         return Interlocked.Increment(ref _makeInvokeId) & Int32.MaxValue;
      }

      private XElement MakeBaseZALDETIXXml(DataContext context, int invokeId)
      {
         return new XElement("ZALDETIXMessage",
                             new XAttribute("version", 1),
                             new XAttribute("context", context),
                             new XAttribute("stamp", DateTime.Now),
                             new XAttribute("invokeId", invokeId)
                             );
      }

      private void StartKeepAliveRequestTimer()
      {
         if (_keepAliveRequestTimer == null)
         {
            ToTrace(TraceLevel.Info, "Start KeepAliveRequest Timer in " + _keepAliveRequestIntervalSec + " sec");
            _keepAliveRequestTimer = new Timer(KeepAliveRequestTimer, this, new TimeSpan(0, 0, _keepAliveRequestIntervalSec), new TimeSpan(0, 0, _keepAliveRequestIntervalSec));
         }
      }

      private void StopKeepAliveRequestTimer()
      {
         if (_keepAliveRequestTimer != null)
         {
            ToTrace(TraceLevel.Info, "Stop KeepAliveRequest Timer");
            _keepAliveRequestTimer.Dispose();
            _keepAliveRequestTimer = null;
         }
      }

      private void KeepAliveRequestTimer(object stateInfo)
      {
         var state = (ZALDETIXEndpoint)stateInfo;
         if ((DateTime.Now - state._lastReceived).TotalSeconds >= _keepAliveRequestIntervalSec)
         {
            if (_keepAliveRequestIntervalRounds >= MaxKeepAliveRequestIntervalRounds)
            {
               ToTrace(TraceLevel.Error, "No KeepAliveResponse");
               SessionTerminateRequestXml(_keepAliveRequestIntervalSec * 2, "KeepAlive", "No KeepAlive");
               Stop(this);
               return;
            }

            ToTrace(TraceLevel.Info, "Sending KeepAliveRequest");
            KeepAliveRequestXml();
            _keepAliveRequestIntervalRounds++;
         }
      }

      private void SessionContextXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         try
         {
            var xmlSession = xmlRoot.Elements().First();
            switch (xmlSession.Name.LocalName)
            {
               case "AuthenticationRequest":
                  AuthenticationRequestXml(state, xmlSession, xmlRoot);
                  break;
               case "SessionTerminateRequest":
                  SessionTerminateRequestXml(state, xmlSession, xmlRoot);
                  break;
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SessionContextXml - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void AuthenticationRequestXml(ZALDETIXEndpoint state, XElement xmlSession, XElement xmlRoot)
      {
         RemoveAllSubscriberEvents();
         User.UserInformationProfileIdChanged -= UserInformationProfileIdChanged_SetProfileRequest;
         User.UserInformationUcProductChanged -= UserInformationUCProductChanged_SetUCProductRequest;
         User.UserInformationCliOverrideNumberChanged -= UserInformationCLIOverrideNumberChanged_SetCLIOverrideRequest;
         User.ProfileNamesChanged -= ProfileNamesChanged_ProfileRequest;
         User.UserInformationUcProductChanged -= ContinuousUpdateSipAddressList_UserInformationUcProductChanged;

         if ((int)xmlSession.Element("KeepAlive") > 10 && (int)xmlSession.Element("KeepAlive") != state._keepAliveRequestIntervalSec)
         {
            state._keepAliveRequestIntervalSec = (int)xmlSession.Element("KeepAlive");
            StopKeepAliveRequestTimer();
            StartKeepAliveRequestTimer();
         }

         state.Information.RemoteEndpoint = _remoteEndPoint;
         state.Information.InvokeId = (int)xmlRoot.Attribute("invokeId");
         state.Information.ApplicationName = (string)xmlSession.Element("ApplicationName");
         state.Information.ApplicationVersion = (string)xmlSession.Element("ApplicationVersion");
         state.Information.Number = (string)xmlSession.Element("LoginName");
         state.Information.LoginName = (string)xmlSession.Element("LoginName");
         state.Information.LoginWord = (string)xmlSession.Element("LoginWord");
         state.Information.EndpointInfo = xmlSession.Element("EndpointInfo") ?? new XElement("EndpointInfo");

         ZALDETIXSessionContext context;
         if (Enum.TryParse((string)xmlSession.Element("Context"), out context) == false)
         {
            state.Information.Authenticated = false;
            AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, ZALDETIXSessionContext.None, ZALDETIXSessionState.AuthenticationFailed, "Session Context invalid");
            return;
         }

         Information.CurrentSessionContext = context;

         if (state.Information.CurrentSessionContext == ZALDETIXSessionContext.Administrator)
         {
            if (state._remoteEndPoint.Address.Equals(IPAddress.Loopback) || state._remoteEndPoint.Address.Equals(IPAddress.IPv6Loopback))
            {
               if (state.Information.LoginName == "root" && state.Information.LoginWord == "access")
               {
                  state.Information.Authenticated = true;
                  AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationPassed, "Administrator access");
                  ZALDETIXEndpointDispatch.OnZALDETIXEndpointChanged(this);
               }
               else
               {
                  state.Information.Authenticated = false;
                  AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationFailed, "No Administrator access");
               }
            }
            else
            {
               state.Information.Authenticated = false;
               AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationFailed, "No Administrator access");
            }
         }
         else if (state.Information.CurrentSessionContext == ZALDETIXSessionContext.LyncFrontEnd)
         {
            if (state.Information.LoginName == "lyncfrontend" && state.Information.LoginWord == "LYNCFRONTEND_LOGIN_WORD_PLACEHOLDER")
            {
               state.Information.Authenticated = true;
               AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationPassed, "Lync Front End access");
               ZALDETIXEndpointDispatch.OnZALDETIXEndpointChanged(this);
            }
            else
            {
               state.Information.Authenticated = false;
               AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationFailed, "No Lync Front End access");
            }
         }
         else if (state.Information.CurrentSessionContext == ZALDETIXSessionContext.Normal)
         {
            if (User.Informations.TryGetValue(state.Information.Number, out state.Information.UserInformation))
            {
               state.Information.Authenticated = true;
               AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationPassed, "User found");

               AddToSubscriberEvents(state.Information.UserInformation.Number);
               ZALDETIXEndpointDispatch.OnZALDETIXEndpointChanged(this);

               User.UserInformationProfileIdChanged += UserInformationProfileIdChanged_SetProfileRequest;
               User.UserInformationUcProductChanged += UserInformationUCProductChanged_SetUCProductRequest;
               User.UserInformationCliOverrideNumberChanged += UserInformationCLIOverrideNumberChanged_SetCLIOverrideRequest;
               User.ProfileNamesChanged += ProfileNamesChanged_ProfileRequest;
               UserInformationUCProductChanged_SetUCProductRequest(state.Information.UserInformation);
            }
            else
            {
               if (User.Informations.Count == 0)
               {
                  var r = new Random(Environment.TickCount);
                  SessionTerminateRequestXml(r.Next(25, 45), "Normal", "User list is empty, please reconnect");
               }
               else
               {
                  state.Information.Authenticated = false;
                  AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationFailed, "User not found");
               }
            }
         }
         else
         {
            state.Information.Authenticated = false;
            AuthenticationResponseXml(state, state.Information.InvokeId, state._keepAliveRequestIntervalSec, state.Information.CurrentSessionContext, ZALDETIXSessionState.AuthenticationFailed, "Session Context not valid");
         }
      }

      private void SessionTerminateRequestXml(ZALDETIXEndpoint state, XElement xmlSession, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.session, invokeId);
         xmlRespond.Add(new XElement("SessionTerminateResponse",
                                     new XElement("Reconnect", (string)xmlSession.Element("Reconnect")),
                                     new XElement("Reason", (string)xmlSession.Element("Reason"))
                                     ));
         WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
         ToTrace(TraceLevel.Warning, "SessionTerminateRequest");
         Stop(state);
      }

      #region ZALDETIXSessionContext.Session

      private void AuthenticationInformationXml()
      {
         var r = new Random(Environment.TickCount);
         var authenticationInformation = new XElement("AuthenticationInformation",
                                                      new XElement("Reconnect", r.Next(10, 25)),
                                                      new XElement("ApplicationName", "Belverex.ZALDETIXService"),
                                                      new XElement("ApplicationVersion", Assembly.GetExecutingAssembly().GetName().Version),
                                                      new XElement("HelpUrl", RegistrySettings.Values.HelpUrl)
                                                      );
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.session, MakeInvokeId());
         xmlRespond.Add(authenticationInformation);
         WriteStreamSync(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void AuthenticationResponseXml(ZALDETIXEndpoint state, int invokeId, int keepAlive, ZALDETIXSessionContext context, ZALDETIXSessionState resultState, string resultText)
      {
         var authenticationResponse = new XElement("AuthenticationResponse",
                                                   new XElement("KeepAlive", keepAlive),
                                                   new XElement("Context", context.ToString()),
                                                   new XElement("Result", resultState.ToString()),
                                                   new XElement("HelpUrl", RegistrySettings.Values.HelpUrl),
                                                   new XElement("Click2DialHotKey", RegistrySettings.Values.Click2DialHotKey),
                                                   new XElement("Click2SMSHotKey", RegistrySettings.Values.Click2SMSHotKey)
                                                   );
         if (string.IsNullOrEmpty(resultText) == false)
            authenticationResponse.Add(new XElement("ResultText", resultText));

         if (context == ZALDETIXSessionContext.Normal && resultState == ZALDETIXSessionState.AuthenticationPassed)
         {
            authenticationResponse.Add(new XElement("MobileNumber", state.Information.UserInformation.Number ?? string.Empty));
            authenticationResponse.Add(new XElement("BoundNumber", state.Information.UserInformation.BoundNumber ?? string.Empty));
         }


         var xmlRespond = MakeBaseZALDETIXXml(DataContext.session, invokeId);
         xmlRespond.Add(authenticationResponse);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void KeepAliveRequestXml()
      {
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.session, MakeInvokeId());
         xmlRespond.Add(new XElement("KeepAliveRequest"));
         WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void SessionTerminateRequestXml(int reconnectIntervalSec, string reason, string reasonText)
      {
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.session, MakeInvokeId());
         xmlRespond.Add(new XElement("SessionTerminateRequest",
                                     new XElement("Reconnect", reconnectIntervalSec),
                                     new XElement("Reason", reason),
                                     new XElement("ReasonText", reasonText)
                                     ));
         WriteStreamSync(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }
      #endregion

      #region ZALDETIXSessionContext.Administrator

      private void AdministratorContextXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         if (state.Information.Authenticated && state.Information.CurrentSessionContext == ZALDETIXSessionContext.Administrator)
         {
            try
            {
               var xmlAdmin = xmlRoot.Elements().First();
               switch (xmlAdmin.Name.LocalName)
               {
                  case "ContinuousUpdateRequest":
                     ContinuousUpdateRequestXml(state, xmlAdmin, xmlRoot);
                     break;
                  case "SnapshotContinuousUpdateRequest":
                     SnapshotContinuousUpdateRequestXml(state, xmlAdmin, xmlRoot);
                     break;
                  case "TestConfigurationRequest":
                     TestConfigurationRequestXml(state, xmlAdmin, xmlRoot);
                     break;
                  case "ConfigurationRequest":
                     ConfigurationRequestXml(state, xmlAdmin, xmlRoot);
                     break;
                  case "LogAndConfigurationRequest":
                     LogAndConfigurationRequestXml(state, xmlAdmin, xmlRoot);
                     break;
               }
            }
            catch (Exception ex)
            {
               ToTrace(TraceLevel.Error, string.Concat("AdministratorContextXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            }
         }
         else ToTrace(TraceLevel.Error, "AdministratorContextXml - Not authenticated");
      }

      private void ContinuousUpdateRequestXml(ZALDETIXEndpoint state, XElement xmlAdmin, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         var activatedEvents = new XElement("ActivatedEvents");

         ZALDETIXEndpointDispatch.Factory.TraceLog -= ContinuousUpdate_TraceLog;
         LyncAggregator.Factory.TraceLog -= ContinuousUpdate_TraceLog;
         LyncUserEndpoint.TraceLog -= ContinuousUpdate_TraceLog;
         MPGWAggregator.Factory.TraceLog -= ContinuousUpdate_TraceLog;
         MPGWConnection.Factory.TraceLog -= ContinuousUpdate_TraceLog;
         if (xmlAdmin.Element("TraceLog") != null)
         {
            ZALDETIXEndpointDispatch.Factory.TraceLog += ContinuousUpdate_TraceLog;
            LyncAggregator.Factory.TraceLog += ContinuousUpdate_TraceLog;
            LyncUserEndpoint.TraceLog += ContinuousUpdate_TraceLog;
            MPGWAggregator.Factory.TraceLog += ContinuousUpdate_TraceLog;
            MPGWConnection.Factory.TraceLog += ContinuousUpdate_TraceLog;
            activatedEvents.Add(xmlAdmin.Element("TraceLog"));
         }

         MPGWConnection.Factory.ConnectionStateChanged -= ContinuousUpdate_MPGWConnectionStateChanged;
         User.UserInformationUcProductChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
         User.UserInformationProfileIdChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
         User.UserInformationCliOverrideNumberChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
         User.UserInformationNumberStateChanged -= ContinuousUpdate_UserInformationNumberStateChanged;
         ZALDETIXEndpointDispatch.ZALDETIXEndpointChanged -= ContinuousUpdate_ZALDETIXEndpointChanged;
         LyncUserEndpoint.LyncStatus -= ContinuousUpdate_LyncUserEndpointStatus;
         LyncAggregator.Factory.ActiveDirectoryLookup -= ContinuousUpdate_ActiveDirectoryLookup;
         foreach (var v in xmlAdmin.Elements())
         {
            switch (v.Name.LocalName)
            {
               case "UserStatus":
                  User.UserInformationUcProductChanged += ContinuousUpdate_UserInformationNumberStateChanged;
                  User.UserInformationProfileIdChanged += ContinuousUpdate_UserInformationNumberStateChanged;
                  User.UserInformationCliOverrideNumberChanged += ContinuousUpdate_UserInformationNumberStateChanged;
                  User.UserInformationNumberStateChanged += ContinuousUpdate_UserInformationNumberStateChanged;
                  activatedEvents.Add(v);
                  break;
               case "ClientStatus":
                  ZALDETIXEndpointDispatch.ZALDETIXEndpointChanged += ContinuousUpdate_ZALDETIXEndpointChanged;
                  activatedEvents.Add(v);
                  break;
               case "MPGWStatus":
                  MPGWConnection.Factory.ConnectionStateChanged += ContinuousUpdate_MPGWConnectionStateChanged;
                  activatedEvents.Add(v);
                  break;
               case "LyncStatus":
                  LyncUserEndpoint.LyncStatus += ContinuousUpdate_LyncUserEndpointStatus;
                  activatedEvents.Add(v);
                  break;
               case "ActiveDirectoryStatus":
                  LyncAggregator.Factory.ActiveDirectoryLookup += ContinuousUpdate_ActiveDirectoryLookup;
                  activatedEvents.Add(v);
                  break;
            }
         }

         ContinuousUpdateResponseXml(state, invokeId, activatedEvents);
      }

      private void ContinuousUpdateResponseXml(ZALDETIXEndpoint state, int invokeId, XElement activatedEvents)
      {
         var xmlRespond = new XElement("ContinuousUpdateResponse",
                                       new XElement("Result", true),
                                       activatedEvents.Elements()
                                       );
         var x = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
         x.Add(xmlRespond);
         WriteStream(state, x.ToString(SaveOptions.DisableFormatting));
      }

      private void SnapshotContinuousUpdateRequestXml(ZALDETIXEndpoint state, XElement xmlAdmin, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         var snapshotEvents = new XElement("SnapshotEvents");
         foreach (var v in xmlAdmin.Elements())
         {
            switch (v.Name.LocalName)
            {
               case "UserStatus":
                  ContinuousUpdate_UserInformationNumberStateChanged(null);
                  snapshotEvents.Add(v);
                  break;
               case "ClientStatus":
                  ContinuousUpdate_ZALDETIXEndpointChanged(null);
                  snapshotEvents.Add(v);
                  break;
               case "MPGWStatus":
                  ContinuousUpdate_MPGWConnectionStateChanged(MPGWConnection.Factory.ConnectionState);
                  snapshotEvents.Add(v);
                  break;
            }
         }
         SnapshotContinuousUpdateResponseXml(state, invokeId, snapshotEvents);
      }

      private void SnapshotContinuousUpdateResponseXml(ZALDETIXEndpoint state, int invokeId, XElement snapshotEvents)
      {
         var xmlRespond = new XElement("SnapshotContinuousUpdateResponse",
                                       new XElement("Result", true),
                                       snapshotEvents.Elements()
                                       );
         var x = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
         x.Add(xmlRespond);
         WriteStream(state, x.ToString(SaveOptions.DisableFormatting));
      }

      private void ContinuousUpdate_TraceLog(TraceLevel infoLevel, string source, string message)
      {
         var status = new XElement("UnsolicitedEventStatus",
                                   new XElement("TraceLog",
                                                new XAttribute("level", infoLevel.ToString()),
                                                new XAttribute("source", source),
                                                message
                                                )
                                   );
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.administration, MakeInvokeId());
         xmlRespond.Add(status);
         WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting), false);
      }

      private void ContinuousUpdate_ActiveDirectoryLookup(string message)
      {
         var status = new XElement("UnsolicitedEventStatus",
                                   new XElement("ActiveDirectoryStatus", message)
                                   );
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.administration, MakeInvokeId());
         xmlRespond.Add(status);
         WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting), false);
      }

      private void ContinuousUpdate_LyncUserEndpointStatus(string sipUri, string message)
      {
         var status = new XElement("UnsolicitedEventStatus",
                                   new XElement("LyncStatus", new XAttribute("sip", sipUri), message)
                                   );
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.administration, MakeInvokeId());
         xmlRespond.Add(status);
         WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting), false);
      }

      private void ContinuousUpdate_MPGWConnectionStateChanged(MPGWConnection.MPGWConnectionState state)
      {
         var xmlRespond = new XElement("UnsolicitedEventStatus",
                                       new XElement("MPGWStatus", new XAttribute("state", state.ToString()))
                                       );
         var x = MakeBaseZALDETIXXml(DataContext.administration, MakeInvokeId());
         x.Add(xmlRespond);
         WriteStream(this, x.ToString(SaveOptions.DisableFormatting), false);
      }

      private void ContinuousUpdate_ZALDETIXEndpointChanged(ZALDETIXEndpoint endpoint)
      {
         try
         {
            var status = new XElement("UnsolicitedEventStatus");

            var xClients = from endpoints in ZALDETIXEndpointDispatch.ZALDETIXEndpointCollections
                           where endpoints.Value.Information.Authenticated
                           let u = endpoints.Value.Information
                           select new XElement("Client",
                                               new XAttribute("uid", u.Number),
                                               new XAttribute("remoteEndpoint", endpoints.Key.ToString()),
                                               new XAttribute("created", u.AuthenticatedStamp.ToString("s")),
                                               new XElement("Context", u.CurrentSessionContext),
                                               new XElement("ApplicationName", u.ApplicationName),
                                               new XElement("ApplicationVersion", u.ApplicationVersion),
                                               new XElement("LoginName", u.LoginName),
                                               u.EndpointInfo
               );

            status.Add(new XElement("ClientStatus", xClients));

            var x = MakeBaseZALDETIXXml(DataContext.administration, MakeInvokeId());
            x.Add(status);
            WriteStream(this, x.ToString(SaveOptions.DisableFormatting), false);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ZALDETIXEndpointChanged - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void ContinuousUpdate_UserInformationNumberStateChanged(User.UserInformation userInformation)
      {
         try
         {
            var status = new XElement("UnsolicitedEventStatus");

            var user = new XElement("UserStatus");
            foreach (var kvp in User.Informations)
            {
               var u = kvp.Value;

               var x1 = new XElement("User",
                                     new XAttribute("uid", u.Number),
                                     new XAttribute("created", u.Created.ToString("s")),
                                     new XAttribute("ucProduct", u.UcProduct),
                                     new XElement("Mobile",
                                                  new XAttribute("state", u.NumberState),
                                                  new XAttribute("stamp", u.NumberStateChanged.ToString("s"))
                                                  )
                  );
               if (string.IsNullOrEmpty(u.ProfileId) == false)
               {
                  ProfileBean profile;
                  if (User.ProfileNames.TryGetValue(u.ProfileId, out profile) == false)
                     profile = new ProfileBean { Name = string.Empty, EnglishName = string.Empty };
                  x1.Add(new XElement("Profile", new XAttribute("id", u.ProfileId), new XAttribute("name", profile.Name), new XAttribute("englishName", profile.EnglishName), new XAttribute("stamp", u.ProfileIdChanged.ToString("s"))));
               }

               if ((!string.IsNullOrEmpty(u.CliOverrideNumberInOut) && u.CliOverrideNumberInOut != "0") || (!string.IsNullOrEmpty(u.BoundCliOverrideNumberInOut) && u.BoundCliOverrideNumberInOut != "0"))
               {
                  var cli = new XElement("CLIOverride");
                  if (!string.IsNullOrEmpty(u.CliOverrideNumberInOut) && u.CliOverrideNumberInOut != "0")
                     cli.Add(new XElement("Mobile", new XAttribute("option", u.CliOverrideNumberInOut), new XAttribute("value", u.CliOverrideNumber), new XAttribute("number", u.Number)));
                  if (!string.IsNullOrEmpty(u.BoundNumber))
                     cli.Add(new XElement("Bound", new XAttribute("option", u.BoundCliOverrideNumberInOut), new XAttribute("value", u.BoundCliOverrideNumber), new XAttribute("number", u.BoundNumber)));
                  x1.Add(cli);
               }

               if (string.IsNullOrEmpty(u.LyncUserSipUri) == false)
                  x1.Add(new XElement("Lync", new XAttribute("sip", u.LyncUserSipUri.Replace("sip:", string.Empty)), new XAttribute("mobilePresence", u.LyncMobilePresencePublish), new XAttribute("stamp", u.LyncMobilePresencePublishChanged.ToString("s"))));

               user.Add(x1);
            }
            status.Add(user);

            var x = MakeBaseZALDETIXXml(DataContext.administration, MakeInvokeId());
            x.Add(status);
            WriteStream(this, x.ToString(SaveOptions.DisableFormatting), false);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UserInformationNumberStateChanged - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void TestConfigurationRequestXml(ZALDETIXEndpoint state, XElement xmlAdmin, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");

         if (xmlAdmin.Element("User") != null && xmlAdmin.Element("User").Attribute("uid") != null)
         {
            var mobileState = xmlAdmin.Element("User").Element("Mobile");
            var uid = xmlAdmin.Element("User").Attribute("uid").Value;
            ChangeUserMobileState(state, invokeId, uid, mobileState);
         }
         else if (xmlAdmin.Element("ActiveDirectoryLookup") != null)
         {
            var ou = xmlAdmin.Element("ActiveDirectoryLookup").Elements("OU").Select(o => o.Value).ToArray();
            ActiveDirectoryLookup(state, invokeId, (string)xmlAdmin.Element("ActiveDirectoryLookup").Attribute("value"), ou);
         }
         else if (xmlAdmin.Elements("Lync").Elements("Certificate").Count() > 0)
            LyncCertificateCheck(state, invokeId, xmlAdmin.Elements("Lync").Elements("Certificate").FirstOrDefault());
      }

      private void LyncCertificateCheck(ZALDETIXEndpoint state, int invokeId, XElement xElement)
      {
         try
         {
            var x509Certificate2 = CertificateHelper.GetLocalCertificate();
            TestConfigurationResponseXml(state, invokeId, x509Certificate2 != null, x509Certificate2 == null ? "Not found" : null);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("LyncCertificateCheck - Type:", ex.GetType(), ", Exception:", ex.Message));
            TestConfigurationResponseXml(state, invokeId, false, "LyncCertificateCheck - Type:" + ex.GetType() + ", Exception:" + ex.Message);
         }
      }

      private void ActiveDirectoryLookup(ZALDETIXEndpoint state, int invokeId, string number, string[] ou)
      {
         number = number.Replace("+", string.Empty);

         if (ou.Length > 0)
         {
            ActiveDirectoryUser sipAddress = null;
            var message = new StringBuilder();
            foreach (var s in ou)
            {
               try
               {
                  var connection = new ConnectionStringBuilder(RegistrySettings.Values.ActiveDirectoryDomain);
                  var activeDirectory = new Extractor(connection["server"], connection["user id"], connection["password"])
                                        {
                                           SearchOnlyForAuthentication = RegistrySettings.Values.ActiveDirectorySearchOnlyEnabledUsers
                                        };
                  var number1 = String.Format("+{0}", number);
                  var number1Humanreadning = String.Format("+{0}", StringExtensions.HumanReadning(number));
                  var number1Humanreadning2 = String.Format("+{0}", StringExtensions.HumanReadning2(number));
                  var found = activeDirectory.GetSipAddressByPhoneNumber(PhoneType.Mobile, number1, s) ?? activeDirectory.GetSipAddressByPhoneNumber(PhoneType.Mobile, number1Humanreadning, s);
                  found = found ?? activeDirectory.GetSipAddressByPhoneNumber(PhoneType.Mobile, number1Humanreadning2, s);
                  if (found == null)
                     message.AppendFormat("- Not found in Active Directory OU:{1}{0}", Environment.NewLine, s);
                  else
                     message.AppendFormat("+ Found in Active Directory OU:{1}{0}", Environment.NewLine, s);
                  sipAddress = sipAddress ?? found;
               }
               catch (System.DirectoryServices.AccountManagement.PrincipalOperationException pox)
               {
                  ToTrace(TraceLevel.Error, "ActiveDirectoryLookup - Type:" + pox.GetType() + ", Exception:" + pox.Message + ", Search OU:" + s);
                  message.AppendFormat("- Exception in Active Directory OU:{1}{0} " +
                                       "Type:" + pox.GetType() + ", Exception:" + pox.Message + "{0}"
                     , Environment.NewLine, s);
               }
               catch (Exception ex)
               {
                  ToTrace(TraceLevel.Error, "ActiveDirectoryLookup - Type:" + ex.GetType() + ", Exception:" + ex.Message + ", Search OU:" + s);
                  message.AppendFormat("- Exception in Active Directory OU:{1}{0} " +
                                       "Type:" + ex.GetType() + ", Exception:" + ex.Message + "{0}"
                     , Environment.NewLine, s);
               }
            }

            if (sipAddress == null)
            {
               ToTrace(TraceLevel.Warning, "ActiveDirectoryLookup - " + number + " not found in Active Directory OUs:" + message);
               TestConfigurationResponseXml(state, invokeId, false, String.Format("{0} not found in Active Directory OUs:{1}", number, message));
            }
            else
            {
               ToTrace(TraceLevel.Warning, "ActiveDirectoryLookup - " + number + " in Active Directory OUs:" + message);
               TestConfigurationResponseXml(state, invokeId, true, String.Format("{0} found in Active Directory, SIP address is {1} - OUs:{2}", number, sipAddress.SipAddress, message));
            }
         }
         else
         {
            ActiveDirectoryUser sipAddress = null;
            try
            {
               var connection = new ConnectionStringBuilder(RegistrySettings.Values.ActiveDirectoryDomain);
               var activeDirectory = new Extractor(connection["server"], connection["user id"], connection["password"])
                                     {
                                        SearchOnlyForAuthentication = RegistrySettings.Values.ActiveDirectorySearchOnlyEnabledUsers
                                     };
               var number1 = String.Format("+{0}", number);
               var number1Humanreadning = String.Format("+{0}", StringExtensions.HumanReadning(number));
               var number1Humanreadning2 = String.Format("+{0}", StringExtensions.HumanReadning2(number));
               sipAddress = activeDirectory.GetSipAddressByPhoneNumber(PhoneType.Mobile, number1, null) ?? activeDirectory.GetSipAddressByPhoneNumber(PhoneType.Mobile, number1Humanreadning, null);
               sipAddress = sipAddress ?? activeDirectory.GetSipAddressByPhoneNumber(PhoneType.Mobile, number1Humanreadning2, null);
               if (sipAddress == null)
               {
                  ToTrace(TraceLevel.Info, "ActiveDirectoryLookup - " + number + " not found in Active Directory");
                  TestConfigurationResponseXml(state, invokeId, false, String.Format("{0} not found in Active Directory", number));
               }
               else
               {
                  ToTrace(TraceLevel.Info, "ActiveDirectoryLookup - " + number + " in Active Directory");
                  TestConfigurationResponseXml(state, invokeId, true, String.Format("{0} found in Active Directory, SIP address is {1}", number, sipAddress.SipAddress));
               }
            }
            catch (System.DirectoryServices.AccountManagement.PrincipalOperationException pox)
            {
               ToTrace(TraceLevel.Error, "ActiveDirectoryLookup - Type:" + pox.GetType() + ", Exception:" + pox.Message);
               TestConfigurationResponseXml(state, invokeId, false, "ActiveDirectoryLookup - Type:" + pox.GetType() + ", Exception:" + pox.Message);
            }
            catch (Exception ex)
            {
               ToTrace(TraceLevel.Error, "ActiveDirectoryLookup - Type:" + ex.GetType() + ", Exception:" + ex.Message);
               TestConfigurationResponseXml(state, invokeId, false, "ActiveDirectoryLookup - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            }
         }
      }

      private void ChangeUserMobileState(ZALDETIXEndpoint state, int invokeId, string uid, XElement mobileState)
      {

         try
         {
            var mobileStateValue = (User.UserInformation.MemberState)Enum.Parse(typeof(User.UserInformation.MemberState), mobileState.Attribute("state").Value);
            var userInformation = User.Informations.GetOrAdd(uid, new User.UserInformation(uid));
            userInformation.NumberState = mobileStateValue;
            ToTrace(TraceLevel.Info, "ChangeUserMobileState for number:" + uid + " to state " + mobileStateValue);
            TestConfigurationResponseXml(state, invokeId, true, null);
            User.OnUserInformationNumberStateChanged(userInformation);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, "ChangeUserMobileState - Type:" + ex.GetType() + ", Exception:" + ex.Message);
            TestConfigurationResponseXml(state, invokeId, false, "ChangeUserMobileState - Type:" + ex.GetType() + ", Exception:" + ex.Message);
         }

      }

      private void TestConfigurationResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var xmlRespond = new XElement("TestConfigurationResponse",
                                       new XElement("Result", result)
                                       );
         if (!string.IsNullOrEmpty(message))
            xmlRespond.Add(new XElement("ResultText", message));

         var x = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
         x.Add(xmlRespond);
         WriteStream(state, x.ToString(SaveOptions.DisableFormatting));
      }

      private void ConfigurationRequestXml(ZALDETIXEndpoint state, XElement xmlAdmin, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         if (xmlAdmin.Attribute("direction").Value == "get")
         {
            GetConfigurationResponseXml(state, invokeId);
         }
         else if (xmlAdmin.Attribute("direction").Value == "set")
         {
            try
            {
               // HelpUrl
               if ((xmlAdmin.Element("HelpUrl") != null) && (RegistrySettings.Values.HelpUrl != xmlAdmin.Element("HelpUrl").Value))
               {
                  RegistrySettings.Values.HelpUrl = xmlAdmin.Element("HelpUrl").Value;
               }

               // Click2DialHotKey
               if ((xmlAdmin.Element("Click2DialHotKey") != null) && (RegistrySettings.Values.Click2DialHotKey != xmlAdmin.Element("Click2DialHotKey").Value))
               {
                  RegistrySettings.Values.Click2DialHotKey = xmlAdmin.Element("Click2DialHotKey").Value;
               }

               // Click2SMSHotKey
               if ((xmlAdmin.Element("Click2SMSHotKey") != null) && (RegistrySettings.Values.Click2SMSHotKey != xmlAdmin.Element("Click2SMSHotKey").Value))
               {
                  RegistrySettings.Values.Click2SMSHotKey = xmlAdmin.Element("Click2SMSHotKey").Value;
               }

               // ActiveDirectory
               if (xmlAdmin.Element("ActiveDirectory") != null)
               {
                  if (xmlAdmin.Element("ActiveDirectory").Elements("OU").Count() > 0)
                  {
                     var ous = from ou in xmlAdmin.Element("ActiveDirectory").Elements("OU")
                               where !string.IsNullOrWhiteSpace(ou.Value)
                               select ou.Value;
                     RegistrySettings.Values.ActiveDirectoryOUs = ous.ToArray();
                  }
                  else RegistrySettings.Values.ActiveDirectoryOUs = new string[] { };
               }

               // Lync
               if (xmlAdmin.Element("Lync") != null)
               {
                  if (RegistrySettings.Values.LyncPort != (int)xmlAdmin.Element("Lync").Attribute("port") || RegistrySettings.Values.LyncGruu != xmlAdmin.Element("Lync").Value)
                  {
                     RegistrySettings.Values.LyncPort = (int)xmlAdmin.Element("Lync").Attribute("port");
                     RegistrySettings.Values.LyncGruu = xmlAdmin.Element("Lync").Value;

                     LyncAggregator.Factory.Stop();
                     LyncAggregator.Factory.Initialization(RegistrySettings.Values.LyncPort, RegistrySettings.Values.LyncGruu);
                  }

                  RegistrySettings.Values.LyncEnabled = (bool)xmlAdmin.Element("Lync").Attribute("enabled");
                  if (RegistrySettings.Values.LyncEnabled)
                  {
                     LyncAggregator.Factory.Start();
                  }
                  else
                  {
                     LyncAggregator.Factory.Stop();
                  }
               }

               // PollDelay
               if (xmlAdmin.Element("AppGatewayPollDelay") != null)
               {
                  if (RegistrySettings.Values.MPGWAppGatewayPollDelay != (int)xmlAdmin.Element("AppGatewayPollDelay"))
                  {
                     RegistrySettings.Values.MPGWAppGatewayPollDelay = (int)xmlAdmin.Element("AppGatewayPollDelay");
                  }
               }

               // StatusplanSettings
               if (xmlAdmin.Element("StatusplanSettings") != null)
               {
                  if (RegistrySettings.Values.MPGWSettings != xmlAdmin.Element("StatusplanSettings").Value)
                  {
                     RegistrySettings.Values.MPGWSettings = xmlAdmin.Element("StatusplanSettings").Value;

                     MPGWAggregator.Factory.Stop();
                     MPGWConnection.Factory.Stop();
                     MPGWConnection.Factory.Initialization(new ConnectionStringBuilder(RegistrySettings.Values.MPGWSettings));
                     MPGWAggregator.Factory.Start();
                     MPGWConnection.Factory.Start();
                  }
               }

               SetConfigurationResponseXml(state, invokeId, true, null);
            }
            catch (Exception ex)
            {
               ToTrace(TraceLevel.Error, string.Concat("ConfigurationRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
               SetConfigurationResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
            }
         }
      }

      private void SetConfigurationResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var xmlRespond = new XElement("ConfigurationResponse", new XAttribute("direction", "set"),
                                       new XElement("Result", result)
                                       );
         if (!string.IsNullOrEmpty(message))
            xmlRespond.Add(new XElement("ResultText", message));

         var x = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
         x.Add(xmlRespond);
         WriteStream(state, x.ToString(SaveOptions.DisableFormatting));
      }

      private void GetConfigurationResponseXml(ZALDETIXEndpoint state, int invokeId)
      {
         try
         {
            var x = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            x.Add(GetConfigurationXml());
            WriteStream(state, x.ToString(SaveOptions.DisableFormatting));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("GetConfigurationResponseXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            var replyXml = new XElement("ConfigurationResponse", new XAttribute("direction", "get"),
                                        new XElement("Result", false),
                                        new XElement("ResultText", string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message))
               );
            var xOuter = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
            xOuter.Add(replyXml);
            WriteStream(state, xOuter.ToString(SaveOptions.DisableFormatting));
         }
      }

      private XElement GetConfigurationXml()
      {
         return new XElement("ConfigurationResponse", new XAttribute("direction", "get"),
                             new XElement("Result", true),
                             new XElement("HelpUrl", RegistrySettings.Values.HelpUrl),
                             new XElement("Click2DialHotKey", RegistrySettings.Values.Click2DialHotKey),
                             new XElement("Click2SMSHotKey", RegistrySettings.Values.Click2SMSHotKey),
                             new XElement("StatusplanSettings", RegistrySettings.Values.MPGWSettings),
                             new XElement("AppGatewayPollDelay", RegistrySettings.Values.MPGWAppGatewayPollDelay),
                             new XElement("Lync", new XAttribute("enabled", RegistrySettings.Values.LyncEnabled), new XAttribute("port", RegistrySettings.Values.LyncPort), RegistrySettings.Values.LyncGruu),
                             new XElement("ActiveDirectory",
                                          from ou in RegistrySettings.Values.ActiveDirectoryOUs
                                          where !string.IsNullOrWhiteSpace(ou)
                                          select new XElement("OU", ou)
                             )
            );
      }

      #region Logs

      private void LogAndConfigurationRequestXml(ZALDETIXEndpoint state, XElement xmlAdmin, XElement xmlRoot)
      {
         Task.Factory.StartNew(() => LogAndConfigurationRequestTast(state, xmlAdmin, xmlRoot));
      }

      private void LogAndConfigurationRequestTast(ZALDETIXEndpoint state, XElement xmlAdmin, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var dropPath = (string)xmlAdmin.Element("DropPath");
            var packageTo = Path.Combine(dropPath, string.Format("Belverex.ZALDETIX.LogAndSettings.{0}.zip", DateTime.Now.ToString("yyyy-MM-dd.HHmm")));

            var availableLogs = from file in Directory.EnumerateFiles(RegistrySettings.Values.LoggingPath, string.Format("*{0}", FileLogging.FileLogName))
                                let fileName = Path.GetFileName(file)
                                select new { file, fileDatePart = fileName.Substring(0, 10) };

            var chosenLogs = from b in availableLogs
                             where Regex.IsMatch(b.fileDatePart, @"^\d{4}-\d{2}-\d{2}", RegexOptions.Singleline)
                             select b.file;

            using (var zipFile = new ZipFile())
            {
               zipFile.AddEntry("Config.xml", GetConfigurationXml().ToString());
               foreach (string path in chosenLogs)
               {
                  zipFile.AddFile(path, "Logs");
               }
               zipFile.Save(packageTo);
            }
            LogAndConfigurationResponseXml(state, invokeId, true, packageTo);
         }
         catch (Exception ex)
         {
            LogAndConfigurationResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
         }
      }

      private void LogAndConfigurationResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var xmlRespond = new XElement("LogAndConfigurationResponse",
                                       new XElement("Result", result)
                                       );
         if (!string.IsNullOrEmpty(message))
            xmlRespond.Add(new XElement("ResultText", message));

         var x = MakeBaseZALDETIXXml(DataContext.administration, invokeId);
         x.Add(xmlRespond);
         WriteStream(state, x.ToString(SaveOptions.DisableFormatting));
      }
      #endregion

      #endregion

      #region ZALDETIX.ClientEndpoint - Simple CSTA, SMSContextXml

      private void UnsolicitedEventSimpleCSTAXml(ZALDETIXEndpoint state, XElement cstaEvent, bool recast = false)
      {
         var xmlBody = new XElement("UnsolicitedEventCSTA", cstaEvent);
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.simplecsta, MakeInvokeId());
         xmlRespond.Add(xmlBody);

         if (recast)
            MPGWConnection.Factory.OnUnsolicitedEvent(state.Information.UserInformation.Number, xmlRespond);
         else WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void SimpleCSTAContextXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         if (state.Information.Authenticated == false)
         {
            ToTrace(TraceLevel.Error, "SimpleCSTAContextXml - Not authenticated");
            return;
         }

         try
         {
            var xmlSimpleCSTA = xmlRoot.Elements().First();
            switch (xmlSimpleCSTA.Name.LocalName)
            {
               case "MakeCallRequest":
                  MakeCallSimpleRequestXml(state, xmlSimpleCSTA, xmlRoot);
                  break;
               case "ClearCallRequest":
                  ClearCallSimpleRequestXml(state, xmlSimpleCSTA, xmlRoot);
                  break;
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SimpleCSTAContextXml - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void MakeCallSimpleRequestXml(ZALDETIXEndpoint state, XElement xmlSimpleCSTA, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            if (state.Information.CurrentSessionContext == ZALDETIXSessionContext.Administrator)
            {
               var callingDevice = (string)xmlSimpleCSTA.Element("From") ?? string.Empty;
               var calledDirectoryNumber = (string)xmlSimpleCSTA.Element("To") ?? string.Empty;
               // 112
               if (string.Equals("45112", calledDirectoryNumber))
               {
                  ToTrace(TraceLevel.Info, "MakeCallSimpleRequestXml - CallingDevice:" + callingDevice + ", change CalledDirectoryNumber from [" + calledDirectoryNumber + "] to [112]");
                  calledDirectoryNumber = "112";
               }

               var makeCall = new MakeCall();
               makeCall.callingDevice = new ExtendedDeviceID { deviceIdentifier = callingDevice };
               makeCall.calledDirectoryNumber = new DeviceID { deviceIdentifier = calledDirectoryNumber };
               ToTrace(TraceLevel.Info, "MakeCallSimpleRequestXml - (ADMIN) CallingDevice:" + makeCall.callingDevice.deviceIdentifier + ", CalledDirectoryNumber:" + makeCall.calledDirectoryNumber.deviceIdentifier);
               MPGWConnection.Factory.CstaOperations.BeginMakeCall(makeCall, ar =>
                                                                             {
                                                                                try
                                                                                {
                                                                                   MPGWConnection.Factory.CstaOperations.EndMakeCall(ar);
                                                                                   MakeCallSimpleResponseXml(state, invokeId, true, null);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                   ToTrace(TraceLevel.Error, string.Concat("MakeCallSimpleRequestXml - (ADMIN) Type:", ex.GetType(), ", Exception:", ex.Message));
                                                                                   MakeCallSimpleResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
                                                                                }
                                                                             }, null);
            }
            else
            {
               var connectionId = state.Information.UserInformation.MakeCallRequestConnectionId;
               if (connectionId == null)
               {
                  var callingDevice = state.Information.UserInformation.Number ?? string.Empty;
                  var calledDirectory = (string)xmlSimpleCSTA.Element("To") ?? string.Empty;
                  // 112
                  if (string.Equals("45112", calledDirectory))
                  {
                     ToTrace(TraceLevel.Info, "MakeCallSimpleRequestXml - CallingDevice:" + callingDevice + ", change CalledDirectoryNumber from [" + calledDirectory + "] to [112]");
                     calledDirectory = "112";
                  }

                  var makeCall = new MakeCall();
                  makeCall.callingDevice = new ExtendedDeviceID { deviceIdentifier = callingDevice };
                  makeCall.calledDirectoryNumber = new DeviceID { deviceIdentifier = calledDirectory };
                  ToTrace(TraceLevel.Info, "MakeCallSimpleRequestXml - CallingDevice:" + makeCall.callingDevice.deviceIdentifier + ", CalledDirectoryNumber:" + makeCall.calledDirectoryNumber.deviceIdentifier);
                  MPGWConnection.Factory.CstaOperations.BeginMakeCall(makeCall, MakeCallSimpleCallBack, Tuple.Create(state, invokeId, makeCall));
               }
               else
               {
                  ToTrace(TraceLevel.Warning, "MakeCallSimpleRequestXml - There is already a call in progress, connectionId:" + connectionId.callID + ":" + connectionId.deviceID);
                  MakeCallSimpleResponseXml(state, invokeId, false, string.Format("There is already a call in progress, connectionId:{0}:{1}", connectionId.callID, connectionId.deviceID));
               }
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("MakeCallSimpleRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            MakeCallSimpleResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
         }
      }

      private void MakeCallSimpleCallBack(IAsyncResult ar)
      {
         var state = (Tuple<ZALDETIXEndpoint, int, MakeCall>)ar.AsyncState;
         var result = false;
         string message = null;
         try
         {
            var makeCallResponse = MPGWConnection.Factory.CstaOperations.EndMakeCall(ar);
            state.Item1.Information.UserInformation.MakeCallRequestConnectionId = makeCallResponse.callingDevice;
            ToTrace(TraceLevel.Info, "MakeCallSimpleCallBack - CallingDevice:" + state.Item3.callingDevice.deviceIdentifier + ", CalledDirectoryNumber:" + state.Item3.calledDirectoryNumber.deviceIdentifier + ", connectionId:" + makeCallResponse.callingDevice.callID + ":" + makeCallResponse.callingDevice.deviceID);
            result = true;
         }
         catch (SoapException ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("MakeCallSimpleCallBack - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
            message = string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("MakeCallSimpleCallBack - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
            message = string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message);
         }

         MakeCallSimpleResponseXml(state.Item1, state.Item2, result, message);
         if (result)
            UnsolicitedEventSimpleCSTAXml(state.Item1, new XElement("Originated"), true);
      }

      private void MakeCallSimpleResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var replyXml = new XElement("MakeCallResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.simplecsta, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void ClearCallSimpleRequestXml(ZALDETIXEndpoint state, XElement xmlSimpleCSTA, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            if (state.Information.CurrentSessionContext == ZALDETIXSessionContext.Administrator)
            {
               ClearCallSimpleResponseXml(state, invokeId, false, "ClearCallRequest is not available for Administrator");
            }
            else
            {
               var connectionId = state.Information.UserInformation.MakeCallRequestConnectionId;
               if (connectionId == null)
               {
                  ToTrace(TraceLevel.Warning, "ClearCallSimpleRequestXml - There is no call in progress");
                  ClearCallSimpleResponseXml(state, invokeId, false, "There is no call in progress");
               }
               else
               {
                  ToTrace(TraceLevel.Info, "ClearCallSimpleRequestXml - connectionId:" + connectionId.callID + ":" + connectionId.deviceID);
                  var clearConnection = new ClearConnection();
                  clearConnection.connectionToBeCleared = connectionId;
                  MPGWConnection.Factory.CstaOperations.BeginClearConnection(clearConnection, ClearConnectionCallBack, Tuple.Create(this, invokeId, clearConnection));
               }
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ClearCallSimpleRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            ClearCallSimpleResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
         }
      }

      private void ClearConnectionCallBack(IAsyncResult ar)
      {
         var state = (Tuple<ZALDETIXEndpoint, int, ClearConnection>)ar.AsyncState;
         var result = false;
         string message = null;
         try
         {
            MPGWConnection.Factory.CstaOperations.EndClearConnection(ar);
            ToTrace(TraceLevel.Info, "ClearConnectionCallBack - connectionId:" + state.Item3.connectionToBeCleared.callID + ":" + state.Item3.connectionToBeCleared.deviceID);
            result = true;
         }
         catch (SoapException ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ClearConnectionCallBack - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
            message = string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ClearConnectionCallBack - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
            message = string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message);
         }
         ClearCallSimpleResponseXml(state.Item1, state.Item2, result, message);
      }

      private void ClearCallSimpleResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var replyXml = new XElement("ClearCallResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.simplecsta, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      #region ZALDETIX.ClientEndpoint - SMSContextXml (Part of Simple CSTA)

      private void SMSContextXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         if (state.Information.Authenticated == false)
         {
            ToTrace(TraceLevel.Error, "SMSContextXml - Not authenticated");
            return;
         }

         try
         {
            var xmlSMS = xmlRoot.Elements().First();
            switch (xmlSMS.Name.LocalName)
            {
               case "SendSMSRequest":
                  SendSMSRequestXml(state, xmlSMS, xmlRoot);
                  break;
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SMSContextXml - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void SendSMSRequestXml(ZALDETIXEndpoint state, XElement xmlSMS, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var sendFrom = (string)xmlSMS.Element("From") ?? state.Information.UserInformation.Number;
            if (state.Information.CurrentSessionContext == ZALDETIXSessionContext.Normal && sendFrom != state.Information.UserInformation.Number && sendFrom != state.Information.UserInformation.BoundNumber)
            {
               SendSMSResponseXml(state, invokeId, false, "Sender is not the user's number", null);
               return;
            }
            var sendTo = (string)xmlSMS.Element("To");
            var message = (string)xmlSMS.Element("Message");
            var sendSMS = new SendSMSRequest();
            sendSMS.type = message.Length > 160 ? "CONCTEXT" : "TEXT";
            sendSMS.billingNr = sendFrom;
            sendSMS.source = sendFrom;
            sendSMS.destination = sendTo;
            sendSMS.message = message;
            sendSMS.notify = (state.Information.CurrentSessionContext == ZALDETIXSessionContext.Normal) ? "TRUE" : null;
            MPGWConnection.Factory.GeneralService.BeginsendSMS(sendSMS, SendSMSCallback, Tuple.Create(state, xmlRoot));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SendSMSRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            SendSMSResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message), null);
         }
      }

      private void SendSMSCallback(IAsyncResult ar)
      {
         var state = (Tuple<ZALDETIXEndpoint, XElement>)ar.AsyncState;
         var xmlRoot = state.Item2;
         var invokeId = (int)xmlRoot.Attribute("invokeId");

         try
         {
            var sendSMSResponse = MPGWConnection.Factory.GeneralService.EndsendSMS(ar);
            if (sendSMSResponse.response.responseCode == 200)
            {
               if (sendSMSResponse.transactionID != null && sendSMSResponse.transactionID > 0)
               {
                  ToTrace(TraceLevel.Verbose, "SendSMSCallback - Completed and transaction id is " + sendSMSResponse.transactionID);
                  SendSMSResponseXml(state.Item1, invokeId, true, null, sendSMSResponse.transactionID.ToString());

                  if (state.Item1.Information.CurrentSessionContext == ZALDETIXSessionContext.Normal)
                  {
                     MPGWConnection.Factory.SMSTransactionId.TryAdd(sendSMSResponse.transactionID.Value, state.Item1.Information.UserInformation.Number);
                     _smsTransactionId.AddOrUpdate(sendSMSResponse.transactionID.Value, state.Item1.Information.UserInformation.Number, (k, v) => v = state.Item1.Information.UserInformation.Number);
                  }
               }
               else
               {
                  ToTrace(TraceLevel.Warning, "SendSMSCallback - No transactionId");
                  SendSMSResponseXml(state.Item1, invokeId, false, "No transactionId", null);
               }
            }
            else
            {
               ToTrace(TraceLevel.Warning, "SendSMSCallback - ResponseCode is " + sendSMSResponse.response.responseCode);
               SendSMSResponseXml(state.Item1, invokeId, false, string.Format("ResponseCode is {0}", sendSMSResponse.response.responseCode), null);
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SendSMSCallback - Type:", ex.GetType(), ", Exception:", ex.Message));
            SendSMSResponseXml(state.Item1, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message), null);
         }
      }

      private void SendSMSResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message, string transactionId)
      {
         var replyXml = new XElement("SendSMSResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         if (!string.IsNullOrEmpty(transactionId))
            replyXml.Add(new XElement("TransactionId", transactionId));
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.sms, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }
      #endregion

      #endregion

      #region ZALDETIXEndpoint - AppGatewayContextXml

      private void AppGatewayContextXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         if (state.Information.Authenticated == false || state.Information.CurrentSessionContext != ZALDETIXSessionContext.Normal)
         {
            ToTrace(TraceLevel.Error, "AppGatewayContextXml - Not authenticated or wrong Session context");
            return;
         }

         try
         {
            var xmlAppGw = xmlRoot.Elements().First();
            switch (xmlAppGw.Name.LocalName)
            {
               case "ProfileRequest":
                  ProfileRequestXml(state, xmlAppGw, xmlRoot);
                  break;
               case "SetProfileRequest":
                  SetProfileRequestXml(state, xmlAppGw, xmlRoot);
                  break;
               case "CLIOverrideRequest":
                  CliOverrideRequestXml(state, xmlAppGw, xmlRoot);
                  break;
               case "SetCLIOverrideRequest":
                  SetCliOverrideRequestXml(state, xmlAppGw, xmlRoot);
                  break;
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("AppGatewayContextXml - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void ProfileRequestXml(ZALDETIXEndpoint state, XElement xmlAppGw, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var xProfiles = from p in User.ProfileNames
                            select new XElement("Profile",
                                                new XAttribute("id", p.Key),
                                                new XAttribute("name", p.Value.Name),
                                                new XAttribute("englishName", p.Value.EnglishName),
                                                state.Information.UserInformation.ProfileId == p.Key ? new XAttribute("active", true) : null
               );
            ProfileResponseXml(state, invokeId, true, null, xProfiles.ToArray());
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ProfileRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            ProfileResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message), null);
         }
      }

      private void ProfileResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message, XElement[] profiles)
      {
         var replyXml = new XElement("ProfileResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         if (profiles != null)
            replyXml.Add(profiles);
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void SetProfileRequestXml(ZALDETIXEndpoint state, XElement xmlAppGw, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var profileId = (string)xmlAppGw.Attribute("id");

            if (User.ProfileNames.ContainsKey(profileId))
            {
               MPGWConnection.Factory.AppProfiles.BeginSetProfileForMember(state.Information.UserInformation.PNIId, state.Information.UserInformation.Number, profileId, SetProfileForMemberCallback, Tuple.Create(state, invokeId, profileId));
            }
            else
            {
               ToTrace(TraceLevel.Warning, "SetProfileRequestXml - ProfileId not found in local cache");
               SetProfileResponseXml(state, invokeId, false, "ProfileId not found in local cache");
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SetProfileRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            SetProfileResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
         }
      }

      private void SetProfileForMemberCallback(IAsyncResult ar)
      {
         var state = (Tuple<ZALDETIXEndpoint, int, string>)ar.AsyncState;
         bool result;
         string message = null;
         try
         {
            MPGWConnection.Factory.AppProfiles.EndSetProfileForMember(ar);
            result = true;
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SetProfileForMemberCallback - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
            message = string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message);
         }
         SetProfileResponseXml(state.Item1, state.Item2, result, message);
         if (result)
         {
            state.Item1.Information.UserInformation.ProfileId = state.Item3;
            User.OnUserInformationProfileIdChanged(state.Item1.Information.UserInformation);
         }
      }

      private void SetProfileResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var replyXml = new XElement("SetProfileResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void CliOverrideRequestXml(ZALDETIXEndpoint state, XElement xmlAppGw, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var clioverrides = new List<XElement>();
            if (!string.IsNullOrEmpty(Information.UserInformation.Number))
               clioverrides.Add(new XElement("Mobile", new XAttribute("option", state.Information.UserInformation.CliOverrideNumberInOut), new XAttribute("value", state.Information.UserInformation.CliOverrideNumber), new XAttribute("number", state.Information.UserInformation.Number)));
            if (!string.IsNullOrEmpty(state.Information.UserInformation.BoundNumber))
               clioverrides.Add(new XElement("Bound", new XAttribute("option", state.Information.UserInformation.BoundCliOverrideNumberInOut), new XAttribute("value", state.Information.UserInformation.BoundCliOverrideNumber), new XAttribute("number", state.Information.UserInformation.BoundNumber)));
            CliOverrideResponseXml(state, invokeId, true, null, clioverrides.ToArray());
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("CLIOverrideRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            CliOverrideResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message), null);
         }
      }

      private void CliOverrideResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message, XElement[] cliOverride)
      {
         var replyXml = new XElement("CLIOverrideResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         if (cliOverride != null)
            replyXml.Add(cliOverride);
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void SetCliOverrideRequestXml(ZALDETIXEndpoint state, XElement xmlAppGw, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var x = xmlAppGw.Elements().Single(x1 => x1.Name.LocalName == "Mobile" || x1.Name.LocalName == "Bound");
            var clioverrideOption = (string)x.Attribute("option");
            var clioverrideValue = (string)x.Attribute("value");
            var number = x.Name.LocalName == "Mobile" ? state.Information.UserInformation.Number : state.Information.UserInformation.BoundNumber;

            MPGWConnection.Factory.AppMembers.BeginSetCliOverrideMember(state.Information.UserInformation.PNIId, number, clioverrideOption, clioverrideValue, SetCliOverrideMemberCallback, Tuple.Create(state, invokeId, x));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SetProfileRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            SetCliOverrideResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message));
         }
      }

      private void SetCliOverrideMemberCallback(IAsyncResult ar)
      {
         var state = (Tuple<ZALDETIXEndpoint, int, XElement>)ar.AsyncState;
         bool result;
         string message = null;
         try
         {
            MPGWConnection.Factory.AppMembers.EndSetCliOverrideMember(ar);
            result = true;
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SetCLIOverrideMemberCallback - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
            message = string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message);
         }
         SetCliOverrideResponseXml(state.Item1, state.Item2, result, message);
         try
         {
            if (result)
            {
               var option = (string)state.Item3.Attribute("option");
               var value = (string)state.Item3.Attribute("value");
               if (state.Item3.Name.LocalName == "Mobile")
               {
                  state.Item1.Information.UserInformation.CliOverrideNumberInOut = option;
                  state.Item1.Information.UserInformation.CliOverrideNumber = value;
               }
               else
               {
                  state.Item1.Information.UserInformation.BoundCliOverrideNumberInOut = option;
                  state.Item1.Information.UserInformation.BoundCliOverrideNumber = value;
               }
               User.OnUserInformationCliOverrideNumberChanged(state.Item1.Information.UserInformation);
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SetCLIOverrideMemberCallback - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void SetCliOverrideResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var replyXml = new XElement("SetCLIOverrideResponse",
                                     new XElement("Result", result)
                                     );
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      #region SetCLIOverrideRequest

      private void UserInformationCLIOverrideNumberChanged_SetCLIOverrideRequest(User.UserInformation user)
      {
         if (user.Number != Information.Number)
            return;

         try
         {
            var clioverrides = new List<XElement>();
            if (!string.IsNullOrEmpty(Information.UserInformation.Number))
               clioverrides.Add(new XElement("Mobile", new XAttribute("option", Information.UserInformation.CliOverrideNumberInOut), new XAttribute("value", Information.UserInformation.CliOverrideNumber), new XAttribute("number", Information.UserInformation.Number)));
            if (!string.IsNullOrEmpty(Information.UserInformation.BoundNumber))
               clioverrides.Add(new XElement("Bound", new XAttribute("option", Information.UserInformation.BoundCliOverrideNumberInOut), new XAttribute("value", Information.UserInformation.BoundCliOverrideNumber), new XAttribute("number", Information.UserInformation.BoundNumber)));
            var xmlBody = new XElement("SetCLIOverrideRequest", clioverrides);
            var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, MakeInvokeId());
            xmlRespond.Add(xmlBody);
            WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UserInformationCLIOverrideNumberChanged_SetCLIOverrideRequest - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }
      #endregion

      #region UCProduct

      private void UserInformationUCProductChanged_SetUCProductRequest(User.UserInformation user)
      {
         if (user.Number != Information.Number)
            return;

         try
         {
            var xmlBody = new XElement("SetUCProductRequest", new XAttribute("ucProduct", Information.UserInformation.UcProduct));
            var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, MakeInvokeId());
            xmlRespond.Add(xmlBody);
            WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UserInformationUCProductChanged_SetUCProductRequest - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }
      #endregion

      #region SetProfileRequest

      private void UserInformationProfileIdChanged_SetProfileRequest(User.UserInformation user)
      {
         if (user.Number != Information.Number)
            return;

         if (string.IsNullOrEmpty(Information.UserInformation.ProfileId))
            return;

         try
         {
            var xmlBody = new XElement("SetProfileRequest", new XAttribute("id", Information.UserInformation.ProfileId));
            var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, MakeInvokeId());
            xmlRespond.Add(xmlBody);
            WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UserInformationProfileIdChanged_SetProfileRequest - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void ProfileNamesChanged_ProfileRequest()
      {
         try
         {
            var xProfiles = User.ProfileNames.Select(p => new XElement("Profile",
                                                                        new XAttribute("id", p.Key),
                                                                        new XAttribute("name", p.Value.Name),
                                                                        new XAttribute("englishName", p.Value.EnglishName),
                                                                        Information.UserInformation.ProfileId == p.Key ? new XAttribute("active", true) : null
                                                      )
                                              );
            var xmlBody = new XElement("ProfileRequest", xProfiles);
            var xmlRespond = MakeBaseZALDETIXXml(DataContext.appgateway, MakeInvokeId());
            xmlRespond.Add(xmlBody);
            WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ProfileNamesChanged_ProfileRequest - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      #endregion

      #endregion

      #region ZALDETIXEndpoint - EncodeFactory_UnsolicitedEvent

      private void AddToSubscriberEvents(string number)
      {
         if (_monitoredNumbers.Contains(number) == false)
         {
            _monitoredNumbers.Add(number);
            MPGWConnection.Factory.NumberUnsolicitedAdd(number, EncodeFactory_UnsolicitedEvent);
         }
      }

      private void RemoveFromSubscriberEvents(string number)
      {
         if (_monitoredNumbers.Contains(number))
         {
            _monitoredNumbers.Remove(number);
            MPGWConnection.Factory.NumberUnsolicitedRemove(number, EncodeFactory_UnsolicitedEvent);
         }
      }

      private void AddToSubscriberEvents()
      {
         var temp = new string[_monitoredNumbers.Count];
         _monitoredNumbers.CopyTo(temp);
         foreach (var v in temp)
         {
            MPGWConnection.Factory.NumberUnsolicitedRemove(v, EncodeFactory_UnsolicitedEvent);
         }
         _monitoredNumbers.Clear();
         MPGWConnection.Factory.UnsolicitedEvent += EncodeFactory_UnsolicitedEvent;
      }

      private void RemoveAllSubscriberEvents()
      {
         var temp = new string[_monitoredNumbers.Count];
         _monitoredNumbers.CopyTo(temp);
         foreach (var v in temp)
         {
            MPGWConnection.Factory.NumberUnsolicitedRemove(v, EncodeFactory_UnsolicitedEvent);
         }
         _monitoredNumbers.Clear();

         MPGWConnection.Factory.UnsolicitedEvent -= EncodeFactory_UnsolicitedEvent;
      }

      private void EncodeFactory_UnsolicitedEvent(string number, XElement xmlEvent)
      {
         ToTrace(TraceLevel.Verbose, "EncodeFactory_UnsolicitedEvent - Number:" + number + "/" + xmlEvent.Name.LocalName);
         switch (xmlEvent.Name.LocalName)
         {
            case "ZALDETIXMessage":
               WriteStream(this, xmlEvent.ToString(SaveOptions.DisableFormatting));
               break;
            case "SimpleCSTAConnectionCleared":
               SimpleCSTAConnectionCleared();
               break;
            case "VN_EstablishedEvent":
               ProcessVN_EstablishedEvent(number, xmlEvent);
               break;
            case "Line_BackInServiceEvent":
               ProcessLine_BackInServiceEvent(number, xmlEvent);
               break;
            case "Line_OutOfServiceEvent":
               ProcessLine_OutOfServiceEvent(number, xmlEvent);
               break;
            case "SMSDeliveryReceiptEvent":
               ProcessSMS_DeliveryReceiptEvent(xmlEvent);
               break;
         }
      }

      private void ProcessVN_EstablishedEvent(string number, XElement xmlEvent)
      {
         try
         {
            var conn = new connectionID() { callID = xmlEvent.Element("establishedConnection").Element("callID").Value, deviceID = xmlEvent.Element("establishedConnection").Element("deviceID").Value };
            var expected = Information.UserInformation.MakeCallRequestConnectionId;
            if (expected != null && expected.callID == conn.callID && expected.deviceID == conn.deviceID)
               UnsolicitedEventSimpleCSTAXml(this, new XElement("Established"), false);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ProcessVN_EstablishedEvent - Number:", number, ", Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void SimpleCSTAConnectionCleared()
      {
         ToTrace(TraceLevel.Info, "SimpleCSTAConnectionCleared");
         UnsolicitedEventSimpleCSTAXml(this, new XElement("ConnectionCleared"), false);
      }

      private void ProcessLine_ConnectionClearedEvent(string number, XElement xmlEvent)
      {
      }

      private void ProcessLine_OutOfServiceEvent(string number, XElement xmlEvent)
      {
      }

      private void ProcessLine_BackInServiceEvent(string number, XElement xmlEvent)
      {
      }

      private void ProcessSMS_DeliveryReceiptEvent(XElement xmlEvent)
      {
         try
         {
            var transactionId = (int)xmlEvent.Element("privateData").Element("msg_id");
            var isDelivered = xmlEvent.Element("privateData").Element("status").Value == "0";
            string number;
            if (_smsTransactionId.TryRemove(transactionId, out number))
            {
               var xmlSMS = new XElement("UnsolicitedEventSMS",
                                         new XElement("DeleveryReport",
                                                      new XAttribute("transactionId", transactionId),
                                                      new XAttribute("delivered", isDelivered)
                                                      )
                  );
               var xmlRespond = MakeBaseZALDETIXXml(DataContext.sms, MakeInvokeId());
               xmlRespond.Add(xmlSMS);
               WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting));
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ProcessSMS_DeliveryReceiptEvent - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }
      #endregion

      #region ZALDETIXEndpoint - LyncFrontEndContextXml

      private void LyncFrontEndContextXml(ZALDETIXEndpoint state, XElement xmlRoot)
      {
         if (state.Information.Authenticated == false || state.Information.CurrentSessionContext != ZALDETIXSessionContext.LyncFrontEnd)
         {
            ToTrace(TraceLevel.Error, "LyncFrontEndContextXml - Not authenticated or wrong Session context");
            return;
         }

         try
         {
            var xmlAppGw = xmlRoot.Elements().First();
            switch (xmlAppGw.Name.LocalName)
            {
               case "SipAddressListRequest":
                  SipAddressListRequestXml(state, xmlAppGw, xmlRoot);
                  break;
               case "ContinuousUpdateSipAddressListRequest":
                  ContinuousUpdateSipAddressListRequestXml(state, xmlAppGw, xmlRoot);
                  break;
               case "UnsolicitedSipRegister":
                  UnsolicitedSipRegistertXml(state, xmlAppGw, xmlRoot);
                  break;
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("LyncFrontEndContextXml - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void SipAddressListRequestXml(ZALDETIXEndpoint state, XElement xmlLync, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");
         try
         {
            var xSipAddresses = User.Informations.Values.Where(u => u.UcProduct == "OneNumber" && !string.IsNullOrWhiteSpace(u.LyncUserSipUri)).Select(u => new XElement("SipAddress", new XAttribute("uri", u.LyncUserSipUri)));
            SipAddressListResponseXml(state, invokeId, true, null, xSipAddresses.ToArray());
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("SipAddressListRequestXml - Type:", ex.GetType(), ", Exception:", ex.Message));
            SipAddressListResponseXml(state, invokeId, false, string.Format("Type:{0} [{1}]", ex.GetType(), ex.Message), null);
         }
      }

      private void SipAddressListResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message, XElement[] sipAddresses)
      {
         var replyXml = new XElement("SipAddressListResponse", new XElement("Result", result));
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         if (sipAddresses != null)
            replyXml.Add(sipAddresses);
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.lyncfrontend, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void ContinuousUpdateSipAddressListRequestXml(ZALDETIXEndpoint state, XElement xmlLync, XElement xmlRoot)
      {
         var invokeId = (int)xmlRoot.Attribute("invokeId");

         User.UserInformationUcProductChanged -= ContinuousUpdateSipAddressList_UserInformationUcProductChanged;
         User.UserInformationUcProductChanged += ContinuousUpdateSipAddressList_UserInformationUcProductChanged;

         ContinuousUpdateSipAddressListResponseXml(state, invokeId, true, null);
      }

      private void ContinuousUpdateSipAddressListResponseXml(ZALDETIXEndpoint state, int invokeId, bool result, string message)
      {
         var replyXml = new XElement("ContinuousUpdateSipAddressResponse", new XElement("Result", result));
         if (!string.IsNullOrEmpty(message))
            replyXml.Add(new XElement("ResultText", message));
         var xmlRespond = MakeBaseZALDETIXXml(DataContext.lyncfrontend, invokeId);
         xmlRespond.Add(replyXml);
         WriteStream(state, xmlRespond.ToString(SaveOptions.DisableFormatting));
      }

      private void ContinuousUpdateSipAddressList_UserInformationUcProductChanged(User.UserInformation user)
      {
         try
         {
            var xSipAddresses = from u in User.Informations.Values
                                where u.UcProduct == "OneNumber" && !string.IsNullOrWhiteSpace(u.LyncUserSipUri)
                                select new XElement("SipAddress", new XAttribute("uri", u.LyncUserSipUri));
            var xOuter = new XElement("UnsolicitedSipAddressList");
            xOuter.Add(xSipAddresses);
            var xmlRespond = MakeBaseZALDETIXXml(DataContext.lyncfrontend, MakeInvokeId());
            xmlRespond.Add(xOuter);
            WriteStream(this, xmlRespond.ToString(SaveOptions.DisableFormatting), false);
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("ContinuousUpdateSipAddressList_UserInformationUcProductChanged - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void UnsolicitedSipRegistertXml(ZALDETIXEndpoint state, XElement xmlLync, XElement xmlRoot)
      {
         // Event from Lync 2013 servern after a succesfull sip register AND RegisterDelta & RegisterDeltaMembershipProviderId & RegisterDeltaGroupingProviderId registry values.
         // Whenever a Lync client registers transparently in the background (without any action done by the user), 
         // this client will change ProfileId from 1 to for example 70.
         try
         {
            foreach (var xmlSipAddress in xmlLync.Elements("SipAddress"))
            {
               var sipAddress = (string)xmlSipAddress.Attribute("uri");
               var endpointType = (string)xmlSipAddress.Attribute("endpointType");
               var user = User.Informations.Values.FirstOrDefault(u => !string.IsNullOrWhiteSpace(sipAddress) && u.LyncUserSipUri == sipAddress);
               if (user == null)
               {
                  ToTrace(TraceLevel.Warning, "UnsolicitedSipRegistertXml - Sip Address: [" + sipAddress + " (" + endpointType + ")] not found in In-memory database");
               }
               else if (user.ProfileId == "1")
               {
                  var profileId = RegistrySettings.Values.LyncSipRegisterChangeProfileId.ToString(CultureInfo.InvariantCulture);
                  if (User.ProfileNames.ContainsKey(profileId))
                  {
                     ToTrace(TraceLevel.Verbose, "UnsolicitedSipRegistertXml - Change ProfileId from 1 to " + profileId + " on Sip Address: [" + sipAddress + " (" + endpointType + ")], Mobile:" + user.Number);
                     MPGWConnection.Factory.AppProfiles.BeginSetProfileForMember(user.PNIId, user.Number, profileId, UnsolicitedSipRegistertSetProfileCallback, Tuple.Create(user, profileId));
                  }
                  else
                  {
                     ToTrace(TraceLevel.Warning, "UnsolicitedSipRegistertXml - ProfileId " + profileId + " not found in local cache");
                  }
               }
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UnsolicitedSipRegistertXml - Type:", ex.GetType(), ", Exception:", ex.Message));
         }
      }

      private void UnsolicitedSipRegistertSetProfileCallback(IAsyncResult ar)
      {
         var state = (Tuple<User.UserInformation, string>)ar.AsyncState;
         bool result;
         try
         {
            MPGWConnection.Factory.AppProfiles.EndSetProfileForMember(ar);
            result = true;
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UnsolicitedSipRegistertSetProfileCallback - Type:", ex.GetType(), ", Exception:", ex.Message));
            result = false;
         }

         if (result) // Result from SetProfileForMember
         {
            state.Item1.ProfileId = state.Item2;
            User.OnUserInformationProfileIdChanged(state.Item1);
            try
            {
               var sendFrom = state.Item1.Number;
               var sendTo = state.Item1.Number;
               var message = RegistrySettings.Values.LyncSipRegisterProfileChangeText;
               if (string.IsNullOrWhiteSpace(message) == false)
               {
                  var sendSMS = new SendSMSRequest();
                  sendSMS.type = message.Length > 160 ? "CONCTEXT" : "TEXT";
                  sendSMS.billingNr = sendFrom;
                  sendSMS.source = sendFrom;
                  sendSMS.destination = sendTo;
                  sendSMS.message = message;
                  sendSMS.notify = null;
                  MPGWConnection.Factory.GeneralService.BeginsendSMS(sendSMS, UnsolicitedSipRegistertSetProfileSMSCallback, state);
                  ToTrace(TraceLevel.Verbose, "UnsolicitedSipRegistertSetProfileCallback - Sending SMS to user " + state.Item1.Number);
               }
            }
            catch (Exception ex)
            {
               ToTrace(TraceLevel.Error, string.Concat("UnsolicitedSipRegistertSetProfileCallback/SendSMS - Type:", ex.GetType(), ", Exception:", ex.Message));
            }
         }
      }

      private void UnsolicitedSipRegistertSetProfileSMSCallback(IAsyncResult ar)
      {
         var state = (Tuple<User.UserInformation, string>)ar.AsyncState; // Same state as from UnsolicitedSipRegistertSetProfileCallback
         try
         {
            var sendSMSResponse = MPGWConnection.Factory.GeneralService.EndsendSMS(ar);
            if (sendSMSResponse.response.responseCode == 200)
            {
               if (sendSMSResponse.transactionID != null && sendSMSResponse.transactionID > 0)
               {
                  ToTrace(TraceLevel.Verbose, "UnsolicitedSipRegistertSetProfileSMSCallback - Completed and transaction id is " + sendSMSResponse.transactionID + " for user " + state.Item1.Number);
               }
               else
               {
                  ToTrace(TraceLevel.Warning, "UnsolicitedSipRegistertSetProfileSMSCallback - No transactionId for user " + state.Item1.Number);
               }
            }
            else
            {
               ToTrace(TraceLevel.Warning, "UnsolicitedSipRegistertSetProfileSMSCallback - ResponseCode is " + sendSMSResponse.response.responseCode + " for user " + state.Item1.Number);
            }
         }
         catch (Exception ex)
         {
            ToTrace(TraceLevel.Error, string.Concat("UnsolicitedSipRegistertSetProfileSMSCallback - Type:", ex.GetType(), ", Exception:", ex.Message, " for user ", state.Item1.Number));
         }
      }

      #endregion

      public class ZALDETIXAuthenticationInformation
      {
         public string Number;
         public IPEndPoint RemoteEndpoint;
         public int InvokeId;
         private bool _authenticated;
         public ZALDETIXSessionContext CurrentSessionContext;
         public ZALDETIXSessionState CurrentSessionState;
         public string ApplicationName;
         public string ApplicationVersion;
         public string LoginName;
         public string LoginWord;
         public DateTime AuthenticatedStamp = DateTime.MinValue;
         public XElement EndpointInfo = new XElement("EndpointInfo");
         public User.UserInformation UserInformation;

         public bool Authenticated
         {
            get { return _authenticated; }
            set
            {
               _authenticated = value;
               AuthenticatedStamp = DateTime.Now;
               CurrentSessionState = value ? ZALDETIXSessionState.AuthenticationPassed : ZALDETIXSessionState.AuthenticationFailed;
            }
         }
      }

      #region Events - TraceLog

      public static event Action<TraceLevel, string, string> TraceLog;

      private void OnTraceLog(TraceLevel infoLevel, string message)
      {
         // Fire Event
         var handler = TraceLog;
         if (handler != null)
         {
            foreach (var d in handler.GetInvocationList())
            {
               var action = (Action<TraceLevel, string, string>)d;
               action.BeginInvoke(infoLevel, ToString(), message, null, null);
            }
         }
      }

      #endregion


   }
}
