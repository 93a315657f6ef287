// Stand-in MPGW: the gateway's state (members, profiles, calls, monitoring, App Gateway tokens) loaded
// from the data file and changed by the SOAP, REST and console requests; it emits the MPGW events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZALDETIX.Stubs.MPGW
{
    /// <summary>
    /// A fault answered to a SOAP or REST request
    /// </summary>
    internal class FaultException : Exception
    {
        public readonly int Code;

        public FaultException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    internal class Member
    {
        public string Pni, Number, FirstName, LastName, AppAccessType, BoundNumber, ProfileId, CliOverrideNumber, CliOverrideNumberInOut;
        public int ContactType, AccessType, Calls;
        public string[] Products;
        public bool OutOfService;

        // 0 idle, 1 detached, 2 busy
        public int MemberState { get { return OutOfService ? 1 : (Calls > 0 ? 2 : 0); } }
    }

    internal class Profile
    {
        public string Pni, Id, Name, EnglishName, Description;
        public bool Enabled;
    }

    internal class Connection
    {
        public string CallID, DeviceID, Called;
    }

    internal class MPGWState
    {
        public readonly object SyncRoot = new object();
        public string UserId, Password, ApplicationId;
        public readonly List<Member> Members = new List<Member>();
        public readonly List<Profile> Profiles = new List<Profile>();
        public readonly Dictionary<string, Connection> Connections = new Dictionary<string, Connection>();
        public readonly HashSet<string> MonitoredLines = new HashSet<string>();
        public readonly HashSet<string> MonitoredVNs = new HashSet<string>();
        public readonly HashSet<string> Tokens = new HashSet<string>();
        public readonly List<BlockingCollection<string>> Channels = new List<BlockingCollection<string>>();
        private int _callId;
        private int _transactionId;

        public static MPGWState Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var state = new MPGWState
            {
                UserId = (string)root.Attribute("userId"),
                Password = (string)root.Attribute("password"),
                ApplicationId = (string)root.Attribute("applicationId")
            };
            foreach (var pni in root.Elements("PNI"))
            {
                string pniId = (string)pni.Attribute("id");
                state.Profiles.AddRange(pni.Elements("Profile").Select(p => new Profile
                {
                    Pni = pniId,
                    Id = (string)p.Attribute("id"),
                    Name = (string)p.Attribute("name"),
                    EnglishName = (string)p.Attribute("englishName"),
                    Description = (string)p.Attribute("description"),
                    Enabled = (bool?)p.Attribute("enabled") ?? true
                }));
                state.Members.AddRange(pni.Elements("Member").Select(m => new Member
                {
                    Pni = pniId,
                    Number = (string)m.Attribute("number"),
                    FirstName = (string)m.Attribute("firstName"),
                    LastName = (string)m.Attribute("lastName"),
                    ContactType = (int?)m.Attribute("contactType") ?? 1,
                    AccessType = (int?)m.Attribute("accessType") ?? 0,
                    AppAccessType = (string)m.Attribute("appAccessType"),
                    Products = m.Attribute("products") == null ? null
                        : ((string)m.Attribute("products")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                    BoundNumber = (string)m.Attribute("boundNumber"),
                    ProfileId = (string)m.Attribute("profileId"),
                    CliOverrideNumber = (string)m.Attribute("cliOverrideNumber"),
                    CliOverrideNumberInOut = (string)m.Attribute("cliOverrideNumberInOut"),
                    OutOfService = (bool?)m.Attribute("outOfService") ?? false
                }));
            }
            return state;
        }

        public Member FindMember(string number)
        {
            return Members.FirstOrDefault(m => m.Number == number);
        }

        /// <summary>
        /// Places a call from a member: a new connection, established ~300 ms later
        /// </summary>
        public Connection MakeCall(string calling, string called)
        {
            lock (SyncRoot)
            {
                var member = FindMember(calling);
                if (member == null)
                    throw new FaultException(404, "Calling device " + calling + " is not a member");
                if (member.OutOfService)
                    throw new FaultException(409, "Calling device " + calling + " is out of service");
                if (String.IsNullOrEmpty(called))
                    throw new FaultException(400, "No called directory number");
                var connection = new Connection { CallID = (++_callId).ToString(), DeviceID = calling, Called = called };
                Connections.Add(connection.CallID + ":" + connection.DeviceID, connection);
                member.Calls++;
                Task.Delay(300).ContinueWith(t => Established(connection));
                return connection;
            }
        }

        private void Established(Connection connection)
        {
            lock (SyncRoot)
            {
                // cleared before it got established
                if (!Connections.ContainsKey(connection.CallID + ":" + connection.DeviceID))
                    return;
                foreach (string name in new[] { "Line_EstablishedEvent", "VN_EstablishedEvent" })
                    Emit(connection.DeviceID, new XElement(name, new XElement("establishedConnection",
                        new XElement("callID", connection.CallID), new XElement("deviceID", connection.DeviceID))));
            }
        }

        /// <summary>
        /// Clears a known connection and emits the cleared event
        /// </summary>
        public void ClearConnection(string callId, string deviceId)
        {
            lock (SyncRoot)
            {
                Connection connection;
                if (!Connections.TryGetValue(callId + ":" + deviceId, out connection))
                    throw new FaultException(404, "Unknown connection " + callId + ":" + deviceId);
                Connections.Remove(callId + ":" + deviceId);
                var member = FindMember(deviceId);
                if (member != null && member.Calls > 0)
                    member.Calls--;
                Emit(deviceId, new XElement("Line_ConnectionClearedEvent",
                    new XElement("localConnectionInfo", "null"),
                    new XElement("eventCause"),
                    new XElement("device", deviceId),
                    new XElement("droppedConnection", new XElement("callID", callId), new XElement("deviceID", deviceId))));
            }
        }

        /// <summary>
        /// Far end hangs up: clears all connections of a number
        /// </summary>
        public int Hangup(string number)
        {
            lock (SyncRoot)
            {
                var connections = Connections.Values.Where(c => c.DeviceID == number || c.Called == number).ToList();
                foreach (var c in connections)
                    ClearConnection(c.CallID, c.DeviceID);
                return connections.Count;
            }
        }

        /// <summary>
        /// Sends an SMS: a new transaction id, a delivery receipt ~300 ms later when asked for
        /// </summary>
        public int SendSMS(string source, string destination, string message, string notify)
        {
            lock (SyncRoot)
            {
                if (String.IsNullOrEmpty(source) || String.IsNullOrEmpty(destination) || message == null)
                    throw new FaultException(400, "source, destination and message are needed");
                int transactionId = ++_transactionId;
                var receiver = FindMember(destination);
                // not delivered to a member that is out of service
                string status = (receiver != null && receiver.OutOfService) ? "1" : "0";
                if (String.Equals(notify, "TRUE", StringComparison.OrdinalIgnoreCase))
                    Task.Delay(300).ContinueWith(t => Emit(source, new XElement("SMSDeliveryReceiptEvent",
                        new XElement("privateData", new XElement("msg_id", transactionId), new XElement("status", status)))));
                return transactionId;
            }
        }

        /// <summary>
        /// Member leaves (out) or comes back (in) to the network
        /// </summary>
        public bool SetOutOfService(string number, bool outOfService)
        {
            lock (SyncRoot)
            {
                var member = FindMember(number);
                if (member == null)
                    return false;
                member.OutOfService = outOfService;
                Emit(number, new XElement(outOfService ? "Line_OutOfServiceEvent" : "Line_BackInServiceEvent",
                    new XElement("device", number)));
                return true;
            }
        }

        /// <summary>
        /// The member's products change (as on the MPGW portal), seen by later App Gateway GETs
        /// </summary>
        public bool SetProducts(string number, string[] products)
        {
            lock (SyncRoot)
            {
                var member = FindMember(number);
                if (member == null)
                    return false;
                member.Products = products;
                return true;
            }
        }

        /// <summary>
        /// Queues an event on every open event channel when the number is monitored
        /// </summary>
        public void Emit(string number, XElement xmlEvent)
        {
            lock (SyncRoot)
            {
                bool monitored = MonitoredLines.Contains(number) || MonitoredVNs.Contains(number);
                Console.WriteLine("event {0} {1}{2}", number, xmlEvent.Name.LocalName,
                    monitored ? " -> " + Channels.Count + " channel(s)" : " (not monitored)");
                if (!monitored)
                    return;
                var text = new XElement("MPGWEvent", new XAttribute("number", number), xmlEvent).ToString(SaveOptions.DisableFormatting);
                foreach (var channel in Channels)
                    channel.TryAdd(text);
            }
        }

        /// <summary>
        /// Ends all open event channels
        /// </summary>
        public int DropChannels()
        {
            lock (SyncRoot)
            {
                int count = Channels.Count;
                foreach (var channel in Channels)
                    channel.CompleteAdding();
                Channels.Clear();
                return count;
            }
        }
    }
}
