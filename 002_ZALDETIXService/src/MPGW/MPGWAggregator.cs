using ZALDETIX.MPGW.AppGateway;
using ZALDETIX.UCMA;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ZALDETIX.MPGW
{
    /// <summary>
    /// MultiPlan gateway aggregator
    /// </summary>
    public class MPGWAggregator
    {
        /// <summary>
        /// MultiPlan gateway aggregator factory
        /// </summary>
        public static readonly MPGWAggregator Factory = new MPGWAggregator();

        /// <summary>
        /// Member sync root app gateway poll timer
        /// </summary>
        private readonly object _syncRootAppGatewayPollTimer = new object();

        /// <summary>
        /// Member started
        /// </summary>
        private bool _started = false;

        /// <summary>
        /// Single member MPGWAggregator
        /// </summary>
        private MPGWAggregator()
        {
        }

        /// <summary>
        /// Trace level
        /// </summary>
        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// App Gateway poll timer
        /// </summary>
        private Timer _appGatewayPollTimer;

        /// <summary>
        /// Trace to main program
        /// </summary>
        /// <param name="infoLevel">Info level</param>
        /// <param name="message">Message</param>
        internal void ToTrace(TraceLevel infoLevel, string message)
        {
            // Trace level is TraceLevel.Off
            if (TraceLevel == TraceLevel.Off)
                return;

            // Trace level is equal or greater
            // Note, test here because of performance issues (ToString())
            if (TraceLevel >= infoLevel)
            {
                // Output debug window and process event
                System.Console.WriteLine(ToString() + ":" + message);
                OnTraceLog(infoLevel, message);
            }
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "MPGWAgg";
        }

        /// <summary>
        /// Trace log event
        /// </summary>
        public event Action<TraceLevel, String, String> TraceLog;

        /// <summary>
        /// On Trace log event
        /// </summary>
        /// <param name="infoLevel">Info level</param>
        /// <param name="message">Message</param>
        private void OnTraceLog(TraceLevel infoLevel, string message)
        {
            var function = TraceLog;
            if (function != null)
                function(infoLevel, ToString(), message);
        }

        /// <summary>
        /// Start multiplan gateway message router
        /// </summary>
        public void Start()
        {
            if (!_started)
            {
                ToTrace(TraceLevel.Warning, "Start MPGW Aggregator");

                MPGWConnection.Factory.ConnectionStateChanged += MPGW_ConnectionStateChanged;

                MPGWConnection.Factory.UnsolicitedEvent += MPGW_UnsolicitedEvent;

                _started = true;
            }
        }

        /// <summary>
        /// Stop multiplan gateway message router
        /// </summary>
        public void Stop()
        {
            if (_started)
            {
                ToTrace(TraceLevel.Warning, "Stop MPGW Aggregator");

                StopAppGatewayPollTimer();

                MPGWConnection.Factory.ConnectionStateChanged -= MPGW_ConnectionStateChanged;

                MPGWConnection.Factory.UnsolicitedEvent -= MPGW_UnsolicitedEvent;

                _started = false;
            }
        }

        /// <summary>
        /// Rebuild aggregator
        /// </summary>
        /// <returns></returns>
        public void RebuildAggregator()
        {
            try
            {
                ToTrace(TraceLevel.Info, "Get all numbers for PNI");

                // Reset known user states
                foreach (var userInformation in User.Informations)
                {
                    userInformation.Value.NumberState = User.UserInformation.MemberState.Unknown;
                    // Remove call
                    if (userInformation.Value.MakeCallRequestConnectionId != null)
                    {
                        userInformation.Value.MakeCallRequestConnectionId = null;
                        MPGWConnection.Factory.OnUnsolicitedEvent(userInformation.Value.Number, new System.Xml.Linq.XElement("SimpleCSTAConnectionCleared"));
                    }
                }


                // Get all members
                var getAllMembersResponse = MPGWConnection.Factory.GeneralService.getAllMembers(new string[0]);

                // Walk through
                foreach (var member in getAllMembersResponse.members.Where((m) => m.contactType == 1 && m.accessType == 0))
                {
                    // Map state
                    User.UserInformation.MemberState numberState = User.UserInformation.MemberState.Idle;
                    if (member.memberStateSpecified)
                    {
                        switch (member.memberState)
                        {
                            case 1: numberState = User.UserInformation.MemberState.Detached; break;
                            case 2: numberState = User.UserInformation.MemberState.Busy; break;
                        }
                    }

                    // Add or update
                    User.Informations.AddOrUpdate(member.phoneNumber,
                        // add
                        (v) =>
                        {
                            return new User.UserInformation(member.phoneNumber)
                            {
                                PNIId = member.pniId,
                                Name = String.Format("{0} {1}", member.firstName, member.lastName),
                                NumberState = numberState
                            };
                        },
                        // update
                        (k, v) =>
                        {
                            v.PNIId = member.pniId;
                            v.Name = String.Format("{0} {1}", member.firstName, member.lastName);
                            v.NumberState = numberState;
                            return v;
                        });
                }

                // Rebuild aggregator
                LyncAggregator.Factory.RebuildAggregator();

                // Update forced property
                foreach (var userInformation in User.Informations)
                {
                    // Agent state has changed
                    User.OnUserInformationNumberStateChanged(userInformation.Value);
                }

                // Try to rebuild app gateway profil informations
                RebuildAppGatewayProfilInformations();

                // Try to rebuild app gateway member informations
                RebuildAppGatewayMemberInformations();
            }
            catch (Exception e)
            {
                // Trace error
                ToTrace(TraceLevel.Error, "RebuildAggregator"
                    + " - Type:" + e.GetType()
                    + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// Rebuild app gateway profil informations
        /// </summary>
        /// <returns></returns>
        private bool RebuildAppGatewayProfilInformations()
        {
            try
            {
                // ProfileId has changed
                HashSet<string> profileChanged = new HashSet<string>();
                int countBefore = 0;
                int countAfter = 0;
                // Get all info information
                ToTrace(TraceLevel.Info, "Get Statusplan+ Profil informations");

                // Count before update
                countBefore = User.ProfileNames.Count;

                // Need copy, profiles of no PNI are removed after the last one
                var keepDictionary = new ConcurrentDictionary<string, ProfileBean>(User.ProfileNames);
                foreach (string pNI in MPGWConnection.Factory.PNIs)
                {
                    ProfileCollectionBean profiles = MPGWConnection.Factory.AppProfiles.GetAvailableProfiles(pNI);
                    // Get profiles
                    var profileCollection = profiles.Profiles.Where(p => (
                        // Is Enabled
                        p.Enabled == true
                        // Has valid id
                        && !string.IsNullOrEmpty(p.Id)
                        // Has valid name
                        && !string.IsNullOrEmpty(p.Name)
                        // Has valid english name
                        && !string.IsNullOrEmpty(p.EnglishName)
                        ));

                    foreach (var profile in profileCollection)
                    {
                        // Add or update profile
                        var result = User.ProfileNames.AddOrUpdate(
                            // Id
                            profile.Id,
                            // value for method addValueFactory
                            profile,
                            // method updateValueFactory
                            (k, v) =>
                            {
                                // User changed
                                if (v.Name != profile.Name || v.EnglishName != profile.EnglishName)
                                {
                                    profileChanged.Add(k);
                                }

                                // Insert profile instead of returning value
                                return profile;
                            });

                        ProfileBean unused;
                        // Remove value from collection
                        keepDictionary.TryRemove(result.Id, out unused);
                    }
                }

                // Remove values
                foreach (var profile in keepDictionary)
                {
                    // Remove profile
                    ProfileBean unused = null;
                    if (User.ProfileNames.TryRemove(profile.Key, out unused))
                        profileChanged.Add(profile.Key);
                }

                // Count after update
                countAfter = User.ProfileNames.Count;

                // User changed/added/removed
                if (profileChanged.Count > 0 || countBefore != countAfter)
                {
                    // Update forced property
                    User.OnProfileNamesChanged();
                }
            }
            catch (Exception e)
            {
                // Trace error
                ToTrace(TraceLevel.Error, "RebuildAppGatewayProfilInformations"
                    + " - Type:" + e.GetType()
                    + ", Exception:" + e.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuild app gateway manager profil informations
        /// </summary>
        /// <returns></returns>
        private bool RebuildAppGatewayMemberInformations()
        {
            try
            {
                // UCProduct has changed
                HashSet<User.UserInformation> ucProductChanged = new HashSet<User.UserInformation>();
                // ProfileId has changed
                HashSet<User.UserInformation> profileIdChanged = new HashSet<User.UserInformation>();
                // CliOverrideNumber has changed
                HashSet<User.UserInformation> ciOverrideNumberChanged = new HashSet<User.UserInformation>();
                // Get all manager information
                ToTrace(TraceLevel.Info, "Get Statusplan+ Member informations");
                foreach (string pNI in MPGWConnection.Factory.PNIs)
                {
                    MemberCollectionBean members = MPGWConnection.Factory.AppMembers.GetMembers(pNI);
                    // Get member
                    var forceManagerCollection = members.Members.Where(b =>
                    (
                        // Is roll type UserRole
                        b.AccessType == "7"
                        // Has valid user name
                        && !string.IsNullOrEmpty(b.Number)
                        ));
                    // Get
                    var bounds = from m in members.Members.Where(m =>
                        (
                            // Is roll type UserRole
                            (m.AccessType == "1" || m.AccessType == "5")
                            // Has valid user name
                            && !string.IsNullOrEmpty(m.Number)
                        ))
                                 // LEFT OUTER JOIN
                                 from b in forceManagerCollection.Where(f => f.Number == m.BoundNumber)
                                 // DEFAULT WHEN NULL
                                 .DefaultIfEmpty()
                                 select new { m = m, bN = b };

                    foreach (var force in bounds)
                    {
                        User.UserInformation userInformation;
                        // Has rollType is UserRole
                        if (User.Informations.TryGetValue(force.m.Number, out userInformation))
                        {
                            // Has extended
                            if (force.m.Products != null)
                            {
                                // Default
                                string ucProduct = "NONE";
                                // OneNumber
                                if (force.m.Products.Any(p => p == "ONENUMBER"))
                                {
                                    ucProduct = "OneNumber";
                                }
                                // OneNumberMobile
                                if (force.m.Products.Any(p => p == "ONENUMBER_MOBILE"))
                                {
                                    ucProduct = "OneNumberMobile";
                                }
                                // OneNumberMobileOptionalANumber
                                if (force.m.Products.Any(p => p == "ONENUMBER_MOBILE")
                                // Yes OneNumberMobile has also Optional A-number!
                                && force.m.Products.Any(p => p == "OPTIONAL_ANUMBER"))
                                {
                                    ucProduct = "OneNumberMobileOptionalANumber";
                                }

                                // UCProduct has changed
                                if (userInformation.UcProduct != ucProduct)
                                {
                                    // Change property
                                    userInformation.UcProduct = ucProduct;
                                    // Force update
                                    ucProductChanged.Add(userInformation);
                                }
                            }

                            // Is ProfildId differ
                            if (userInformation.ProfileId != force.m.ProfileId)
                            {
                                userInformation.ProfileId = force.m.ProfileId;
                                // Force update
                                profileIdChanged.Add(userInformation);
                            }

                            // Or is Cli override number differ
                            string cliOverrideNumber = (force.m.CliOverrideNumber ?? string.Empty);
                            string cliOverrideNumberInOut = (force.m.CliOverrideNumberInOut ?? "0");
                            if (userInformation.CliOverrideNumber != cliOverrideNumber
                                || userInformation.CliOverrideNumberInOut != cliOverrideNumberInOut)
                            {
                                userInformation.CliOverrideNumber = cliOverrideNumber;
                                userInformation.CliOverrideNumberInOut = cliOverrideNumberInOut;
                                // Force update
                                ciOverrideNumberChanged.Add(userInformation);
                            }

                            // Bound number
                            userInformation.BoundNumber = force.m.BoundNumber;
                            string boundCliOverrideNumber = (force.bN != null
                                // Get CliOverrideNumber
                                ? (force.bN.CliOverrideNumber ?? string.Empty)
                                // Default
                                : string.Empty);
                            string boundCliOverrideNumberInOut = (force.bN != null
                                // Get CliOverrideNumberInOut
                                ? (force.bN.CliOverrideNumberInOut ?? "0")
                                // Default
                                : "0");
                            // Bound number has changed
                            if (userInformation.BoundCliOverrideNumber != boundCliOverrideNumber
                                || userInformation.BoundCliOverrideNumberInOut != boundCliOverrideNumberInOut)
                            {
                                // Change property
                                userInformation.BoundCliOverrideNumber = boundCliOverrideNumber;
                                userInformation.BoundCliOverrideNumberInOut = boundCliOverrideNumberInOut;
                                // Force update
                                ciOverrideNumberChanged.Add(userInformation);
                            }
                        }
                    }
                }

                // UCProduct has changed
                foreach (var userInformation in ucProductChanged)
                {
                    // Update forced property
                    User.OnUserInformationUcProductChanged(userInformation);
                }

                // ProfileId has changed
                foreach (var userInformation in profileIdChanged)
                {
                    // Update forced property
                    User.OnUserInformationProfileIdChanged(userInformation);
                }

                // CliOverrideNumber has changed
                foreach (var userInformation in ciOverrideNumberChanged)
                {
                    // Update forced property
                    User.OnUserInformationCliOverrideNumberChanged(userInformation);
                }
            }
            catch (Exception e)
            {
                // Trace error
                ToTrace(TraceLevel.Error, "RebuildAppGatewayMemberInformations"
                    + " - Type:" + e.GetType()
                    + ", Exception:" + e.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Start app gateway poll timer
        /// </summary>
        private void StartAppGatewayPollTimer()
        {
            // Check status
            lock (_syncRootAppGatewayPollTimer)
            {
                // Need to create
                if (_appGatewayPollTimer == null)
                {
                    // Trace information
                    ToTrace(TraceLevel.Warning, "Statusplan+ Poll timer started. Interval " + TimeSpan.FromSeconds(RegistrySettings.Values.MPGWAppGatewayPollDelay));

                    // Start new poll timer
                    _appGatewayPollTimer = new Timer(AppGatewayPollTimer,
                        this,
                        TimeSpan.FromSeconds(RegistrySettings.Values.MPGWAppGatewayPollDelay),
                        Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Stop app gateway poll timer
        /// </summary>
        private void StopAppGatewayPollTimer()
        {
            // Check status
            lock (_syncRootAppGatewayPollTimer)
            {
                // Poll timer started?
                if (_appGatewayPollTimer != null)
                {
                    // Dispose timer
                    _appGatewayPollTimer.Dispose();
                    _appGatewayPollTimer = null;

                    // Trace information
                    ToTrace(TraceLevel.Warning, "Statusplan+ Poll timer stopped");
                }
            }
        }

        /// <summary>
        /// MultiPlan gateway event handlers for connection state changed
        /// </summary>
        /// <param name="state">Event parameter Connected</param>
        private void MPGW_ConnectionStateChanged(MPGWConnection.MPGWConnectionState state)
        {
            // Connected?
            if (state == MPGWConnection.MPGWConnectionState.Open)
            {
                // Build the user list from the MPGW member list
                RebuildAggregator();

                // Start App Gateway poll timer
                StartAppGatewayPollTimer();
            }
            else
            {
                StopAppGatewayPollTimer();
            }
        }

        /// <summary>
        /// App Gateway poll timer
        /// </summary>
        /// <param name="state">Timer state</param>
        private void AppGatewayPollTimer(object state)
        {
            try
            {
                ToTrace(TraceLevel.Info, "Statusplan+ poll interval " + DateTime.Now);

                // Get all infos
                bool profilResult = RebuildAppGatewayProfilInformations();
                bool memberResult = RebuildAppGatewayMemberInformations();

                // An error occured while poll all values
                if (profilResult == false || memberResult == false)
                {
                    // Login to Statusplan+
                    MPGWConnection.Factory.AppGatewayLogin();

                    // Try again
                    RebuildAppGatewayProfilInformations();
                    RebuildAppGatewayMemberInformations();
                }
            }
            catch (Exception e)
            {
                // Trace error
                ToTrace(TraceLevel.Error, "AppGatewayPollTimer"
                    + " - Type:" + e.GetType()
                    + ", Exception:" + e.Message);
            }

            // Check status
            lock (_syncRootAppGatewayPollTimer)
            {
                // Poll timer started?
                if (_appGatewayPollTimer != null)
                {
                    // Restart app gateway poll timer
                    _appGatewayPollTimer.Change(
                        TimeSpan.FromSeconds(RegistrySettings.Values.MPGWAppGatewayPollDelay),
                        Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Unsolicited event from Multiplan Gateway
        /// </summary>
        /// <param name="number">Get event number</param>
        /// <param name="xmlEvent">Get event message</param>
        private void MPGW_UnsolicitedEvent(string number, System.Xml.Linq.XElement xmlEvent)
        {
            // <Line_EstablishedEvent>
            // <Line_ConnectionClearedEvent>
            // <Line_BackInServiceEvent>
            // <Line_OutOfServiceEvent>
            switch (xmlEvent.Name.LocalName)
            {
                case "Line_EstablishedEvent": ProcessLine_EstablishedEvent(number, xmlEvent); break;
                case "Line_ConnectionClearedEvent": ProcessLine_ConnectionClearedEvent(number, xmlEvent); break;
                case "Line_BackInServiceEvent": ProcessLine_BackInServiceEvent(number, xmlEvent); break;
                case "Line_OutOfServiceEvent": ProcessLine_OutOfServiceEvent(number, xmlEvent); break;
            }
        }

        /// <summary>
        /// Process MPGW established event
        /// </summary>
        /// <param name="number"></param>
        /// <param name="xmlEvent"></param>
        private void ProcessLine_EstablishedEvent(string number, System.Xml.Linq.XElement xmlEvent)
        {
            var userInformationAdded = User.Informations.AddOrUpdate(number,
                // add
                (v) =>
                {
                    return new User.UserInformation(number)
                    {
                        // create
                        NumberState = User.UserInformation.MemberState.Busy
                    };
                },
                // update
                (k, v) =>
                {
                    v.NumberState = User.UserInformation.MemberState.Busy;
                    return v;
                });

            // Agent state has changed
            User.OnUserInformationNumberStateChanged(userInformationAdded);
        }

        /// <summary>
        /// Process MPGW cleared event
        /// </summary>
        /// <param name="number"></param>
        /// <param name="xmlEvent"></param>
        private void ProcessLine_ConnectionClearedEvent(string number, System.Xml.Linq.XElement xmlEvent)
        {
            try
            {
                //<Line_ConnectionClearedEvent>
                //  <localConnectionInfo>null</localConnectionInfo>
                //  <eventCause />
                //  <device />
                var ok = xmlEvent.Element("localConnectionInfo").Value == "null" ||
                    string.IsNullOrEmpty(xmlEvent.Element("localConnectionInfo").Value);
                if (ok)
                {
                    // Sometime CC not triggered if we Drop Connection..
                    var userInformationAdded = User.Informations.AddOrUpdate(number,
                        // Add
                        (v) =>
                        {
                            return new User.UserInformation(number)
                            {
                                // create
                                NumberState = User.UserInformation.MemberState.Idle
                            };
                        },
                        // update
                        (k, v) =>
                        {
                            v.NumberState = User.UserInformation.MemberState.Idle;

                            return v;
                        });

                    // Agent state has changed
                    User.OnUserInformationNumberStateChanged(userInformationAdded);
                }
            }
            catch (Exception e)
            {
                // Trace error
                ToTrace(TraceLevel.Error, "ProcessLine_ConnectionClearedEvent, number:" + number
                     + ", Type:" + e.GetType()
                     + ", Exception:" + e.Message);
            }
        }

        /// <summary>
        /// Process MPGW out of service event
        /// </summary>
        /// <param name="number"></param>
        /// <param name="xmlEvent"></param>
        private void ProcessLine_OutOfServiceEvent(string number, System.Xml.Linq.XElement xmlEvent)
        {
            var userInformationAdded = User.Informations.AddOrUpdate(number,
                // add
                (v) =>
                {
                    return new User.UserInformation(number)
                    {
                        // create
                        NumberState = User.UserInformation.MemberState.Detached
                    };
                },
                // update
                (k, v) =>
                {
                    v.NumberState = User.UserInformation.MemberState.Detached;

                    return v;
                });

            // Agent state has changed
            User.OnUserInformationNumberStateChanged(userInformationAdded);
        }

        /// <summary>
        /// Process MPGW back in service event
        /// </summary>
        /// <param name="number"></param>
        /// <param name="xmlEvent"></param>
        private void ProcessLine_BackInServiceEvent(string number, System.Xml.Linq.XElement xmlEvent)
        {
            var userInformationAdded = User.Informations.AddOrUpdate(number,
                // add
                (v) =>
                {
                    return new User.UserInformation(number)
                    {
                        // create
                        NumberState = User.UserInformation.MemberState.Idle
                    };
                },
                // update
                (k, v) =>
                {
                    v.NumberState = User.UserInformation.MemberState.Idle;

                    return v;
                });

            // Agent state has changed
            User.OnUserInformationNumberStateChanged(userInformationAdded);
        }
    }
}
