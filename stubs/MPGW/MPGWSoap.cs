// Stand-in MPGW: the SOAP 1.1 document/literal operations the service calls (CSTA: makeCall,
// clearConnection, requestSystemStatus, monitorStartLine, monitorStartVN, monitorStop; General:
// getAllMembers, sendSMS), answered from and applied to MPGWState.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ZALDETIX.Stubs.MPGW
{
    internal class MPGWSoap
    {
        private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace CstaNs = "urn:v1_1.csta.ws.mpgw.gintel.com";
        private static readonly XNamespace GeneralNs = "urn:v1_1.general.ws.mpgw.gintel.com";
        private readonly MPGWState _state;

        public MPGWSoap(MPGWState state)
        {
            _state = state;
        }

        /// <summary>
        /// Answers one SOAP request; returns the HTTP status and the envelope
        /// </summary>
        public string Handle(bool csta, string requestText, out int httpStatus)
        {
            httpStatus = 200;
            try
            {
                var body = Child(XDocument.Parse(requestText).Root, "Body");
                if (body == null)
                    throw new FaultException(400, "No SOAP Body");
                var request = body.Elements().FirstOrDefault();
                string operation = request == null ? "monitorStop" : request.Name.LocalName;
                var response = csta ? Csta(operation, request) : General(operation, request);
                Console.WriteLine("soap {0} ok", operation);
                return Envelope(response);
            }
            catch (Exception e)
            {
                // client faults for bad input, server faults for the rest
                httpStatus = 500;
                bool client = e is FaultException || e is System.Xml.XmlException;
                Console.WriteLine("soap fault: {0}", e.Message);
                return Envelope(new XElement(SoapNs + "Fault",
                    new XElement("faultcode", client ? "soapenv:Client" : "soapenv:Server"),
                    new XElement("faultstring", e.Message),
                    new XElement("detail")));
            }
        }

        private XElement Csta(string operation, XElement request)
        {
            switch (operation)
            {
                case "requestSystemStatus":
                    lock (_state.SyncRoot)
                        return Response(CstaNs + "requestSystemStatusResponse", new XElement("systemStatus", "normal"));
                case "monitorStartLine":
                case "monitorStartVN":
                    var numbers = request.Elements().Where(e => e.Name.LocalName == "lines" || e.Name.LocalName == "vns")
                        .Select(e => e.Value.Trim()).Where(n => n.Length > 0).ToList();
                    lock (_state.SyncRoot)
                        (operation == "monitorStartLine" ? _state.MonitoredLines : _state.MonitoredVNs).UnionWith(numbers);
                    Console.WriteLine("{0}: {1}", operation, String.Join(" ", numbers));
                    return null;
                case "monitorStop":
                    lock (_state.SyncRoot)
                    {
                        _state.MonitoredLines.Clear();
                        _state.MonitoredVNs.Clear();
                    }
                    return null;
                case "makeCall":
                    var connection = _state.MakeCall(Text(request, "callingDevice", "deviceIdentifier"),
                        Text(request, "calledDirectoryNumber", "deviceIdentifier"));
                    Console.WriteLine("makeCall {0} -> {1}: callID {2}", connection.DeviceID, connection.Called, connection.CallID);
                    return Response(CstaNs + "makeCallResponse", new XElement("callingDevice",
                        new XElement("callID", connection.CallID), new XElement("deviceID", connection.DeviceID)));
                case "clearConnection":
                    _state.ClearConnection(Text(request, "connectionToBeCleared", "callID"), Text(request, "connectionToBeCleared", "deviceID"));
                    return Response(CstaNs + "clearConnectionResponse");
                default:
                    throw new FaultException(400, "Operation " + operation + " is not supported");
            }
        }

        private XElement General(string operation, XElement request)
        {
            switch (operation)
            {
                case "getAllMembers":
                    var pniIds = new HashSet<string>(request.Elements().Where(e => e.Name.LocalName == "pniIds").Select(e => e.Value.Trim()));
                    lock (_state.SyncRoot)
                        return Response(GeneralNs + "getAllMembersResponse", _state.Members
                            .Where(m => pniIds.Count == 0 || pniIds.Contains(m.Pni))
                            .Select(m => new XElement("members",
                                new XElement("contactType", m.ContactType),
                                new XElement("accessType", m.AccessType),
                                new XElement("memberState", m.MemberState),
                                new XElement("phoneNumber", m.Number),
                                new XElement("pniId", m.Pni),
                                new XElement("firstName", m.FirstName),
                                new XElement("lastName", m.LastName))));
                case "sendSMS":
                    int transactionId = _state.SendSMS(Text(request, "source"), Text(request, "destination"),
                        Text(request, "message"), Text(request, "notify"));
                    Console.WriteLine("sendSMS {0} -> {1}: transactionID {2}", Text(request, "source"), Text(request, "destination"), transactionId);
                    return Response(GeneralNs + "sendSMSResponse",
                        new XElement("response", new XElement("responseCode", 200)),
                        new XElement("transactionID", transactionId));
                default:
                    throw new FaultException(400, "Operation " + operation + " is not supported");
            }
        }

        // response element qualified by prefix, children unqualified
        private static XElement Response(XName name, params object[] content)
        {
            return new XElement(name, new XAttribute(XNamespace.Xmlns + "ns", name.Namespace), content);
        }

        private static string Envelope(XElement content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement(SoapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SoapNs),
                new XElement(SoapNs + "Body", content)).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Child(XElement parent, string localName)
        {
            return parent == null ? null : parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static string Text(XElement parent, params string[] path)
        {
            foreach (string name in path)
                parent = Child(parent, name);
            return parent == null ? null : parent.Value.Trim();
        }
    }
}
