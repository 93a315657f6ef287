// Stand-in MPGW: the App Gateway REST API under /appgateway/ as the service's AppGateway* classes call
// it: POST authentication, GET profiles and members, PUT a member's profile or CLI override. Every
// answer is HTTP 200 with the envelope {"returnStatus":{...},"response":...}.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALDETIX.Stubs.MPGW
{
    internal class AppGateway
    {
        private readonly MPGWState _state;

        public AppGateway(MPGWState state)
        {
            _state = state;
        }

        /// <summary>
        /// Answers one request; path is the part after /appgateway/
        /// </summary>
        public string Handle(string method, string path, string token, string body)
        {
            try
            {
                var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1 && parts[0] == "authentication")
                {
                    if (method != "POST")
                        throw new FaultException(405, "Use POST");
                    return Envelope(200, "OK", new JObject { { "token", Authenticate(JObject.Parse(body)) } });
                }

                // multiplan/v1/private-numbering-ids/{pni}/profiles|members[/{number}]
                if (parts.Length < 5 || parts.Length > 6 || parts[0] != "multiplan" || parts[1] != "v1" || parts[2] != "private-numbering-ids")
                    throw new FaultException(404, "Unknown resource " + path);
                lock (_state.SyncRoot)
                {
                    if (token == null || !_state.Tokens.Contains(token))
                        throw new FaultException(401, "Not authorized, authenticate again");
                    string pni = parts[3];
                    if (!_state.Members.Any(m => m.Pni == pni) && !_state.Profiles.Any(p => p.Pni == pni))
                        throw new FaultException(404, "Unknown private numbering id " + pni);
                    if (parts[4] == "profiles" && parts.Length == 5 && method == "GET")
                        return Envelope(200, "OK", new JObject { { "profiles", new JArray(_state.Profiles.Where(p => p.Pni == pni).Select(p => new JObject
                            {
                                { "id", p.Id }, { "name", p.Name }, { "englishName", p.EnglishName },
                                { "description", p.Description }, { "enabled", p.Enabled }
                            })) } });
                    if (parts[4] != "members")
                        throw new FaultException(404, "Unknown resource " + path);
                    if (parts.Length == 5 && method == "GET")
                    {
                        var members = _state.Members.Where(m => m.Pni == pni && m.AppAccessType != null).ToList();
                        return members.Count == 0 ? Envelope(204, "No content", null)
                            : Envelope(200, "OK", new JObject { { "members", new JArray(members.Select(ToJson)) } });
                    }
                    var member = _state.Members.FirstOrDefault(m => m.Pni == pni && m.Number == parts[5] && m.AppAccessType != null);
                    if (member == null)
                        throw new FaultException(404, "Unknown member " + parts[5]);
                    if (method == "GET")
                        return Envelope(200, "OK", ToJson(member));
                    if (method == "PUT")
                        return Envelope(202, "Accepted", Update(member, JObject.Parse(body), "/" + path));
                    throw new FaultException(405, "Method " + method + " not allowed");
                }
            }
            catch (Exception e)
            {
                int code = e is FaultException ? ((FaultException)e).Code : (e is JsonException ? 400 : 500);
                Console.WriteLine("appgateway {0} {1}: {2} {3}", method, path, code, e.Message);
                return JsonConvert.SerializeObject(new JObject
                {
                    { "returnStatus", new JObject { { "responseCode", code }, { "message", e.Message },
                        { "errorCode", code.ToString() }, { "technicalError", e.Message } } },
                    { "response", null }
                });
            }
        }

        private string Authenticate(JObject auth)
        {
            string applicationId = (string)auth["applicationId"];
            if ((string)auth["username"] != _state.UserId || (string)auth["password"] != _state.Password
                || (!String.IsNullOrEmpty(applicationId) && applicationId != _state.ApplicationId))
                throw new FaultException(401, "Wrong username, password or application id");
            string token = Guid.NewGuid().ToString("N");
            lock (_state.SyncRoot)
                _state.Tokens.Add(token);
            return token;
        }

        // PUT body: {"profileId":..} or {"cliOverrideNumberInOut":..[,"cliOverrideNumber":..]}
        private JObject Update(Member member, JObject change, string targetUri)
        {
            if (change["profileId"] == null && change["cliOverrideNumberInOut"] == null)
                throw new FaultException(400, "Nothing to change");
            if (change["profileId"] != null)
            {
                string profileId = (string)change["profileId"];
                if (profileId != null && !_state.Profiles.Any(p => p.Pni == member.Pni && p.Id == profileId && p.Enabled))
                    throw new FaultException(400, "Profile " + profileId + " is not available");
                member.ProfileId = profileId;
            }
            if (change["cliOverrideNumberInOut"] != null)
            {
                string inOut = (string)change["cliOverrideNumberInOut"];
                if (inOut != "0" && inOut != "1")
                    throw new FaultException(400, "cliOverrideNumberInOut must be \"0\" or \"1\"");
                member.CliOverrideNumberInOut = inOut;
                member.CliOverrideNumber = (string)change["cliOverrideNumber"];
            }
            Console.WriteLine("appgateway member {0}: profileId={1}, cliOverride={2}/{3}", member.Number,
                member.ProfileId, member.CliOverrideNumber, member.CliOverrideNumberInOut);
            return new JObject { { "op", "PUT" }, { "targetUri", targetUri }, { "progress", 100 }, { "status", 0 } };
        }

        private JObject ToJson(Member m)
        {
            var bound = m.BoundNumber == null ? null : _state.FindMember(m.BoundNumber);
            return new JObject
            {
                { "number", m.Number }, { "accessType", m.AppAccessType },
                { "boundNumber", m.BoundNumber }, { "boundNumberAccessType", bound == null ? null : bound.AppAccessType },
                { "products", m.Products == null ? null : new JArray(m.Products) },
                { "cliOverrideNumberInOut", m.CliOverrideNumberInOut }, { "cliOverrideNumber", m.CliOverrideNumber },
                { "profileId", m.ProfileId }
            };
        }

        private static string Envelope(int code, string message, JToken response)
        {
            return JsonConvert.SerializeObject(new JObject
            {
                { "returnStatus", new JObject { { "responseCode", code }, { "message", message } } },
                { "response", response }
            });
        }
    }
}
