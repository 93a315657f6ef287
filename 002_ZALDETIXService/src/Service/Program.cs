/*
 * Main chooses how the process runs from its arguments, after first checking that the endpoint
 * port can be read from and stored back to the registry settings. "-d" runs the service inside the
 * console with a small command loop; "-s" and "-e" ask the service controller to start or stop an
 * installed service; any other arguments go to the self-installer; no arguments in an interactive
 * session prints usage; otherwise the process runs as a Windows service. The console mode and the
 * service mode both open the same named global mutex, so a second instance in either mode reports
 * StartupFailed and exits.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

using ZALDETIX.UCMA;
using ZALDETIX.MPGW;

namespace ZALDETIX
{
    static class Program
    {
        /// <summary>
        /// Instance that the console loop and the CancelKeyPress handler work on; in service mode
        /// it is only set when startup fails, because ServiceBase.Run gets its own instance.
        /// </summary>
        static ZALDETIXWindowsService _mainService;
        /// <summary>
        /// Held in a static field for the whole run; its name is shared by the "-d" path and the
        /// service path, so either one blocks the other.
        /// </summary>
        static Mutex _mainServiceMutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            int port;
            try
            {
                // Any exception from reading the port or from storing it back lands in the catch
                // below, which reports the type and message and ends Main before any mode is
                // chosen.
                port = RegistrySettings.Values.ZALDETIXEndpointPort;
                RegistrySettings.Values.ZALDETIXEndpointPort = port;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Belverex Mobile Unified Communications.\n");
                Console.WriteLine("Startup failed - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                // The instance is created only so that StartupFailed can report the failure; it is
                // never run.
                _mainService = new ZALDETIXWindowsService();
                _mainService.StartupFailed("Startup failed - Type:" + ex.GetType() + ", Exception:" + ex.Message);
                return;
            }

            // "-d" counts only as the sole argument; "-d -name=x" does not match here or in the
            // "-s"/"-e" checks and goes to the installer instead.
            if (args.Length == 1 && args[0] == "-d")
            {
                bool createdNew;
                // The mutex is not taken (initiallyOwned is false); it only has to exist.
                // createdNew is false when another process in any session already holds an open
                // handle to the same Global name.
                _mainServiceMutex = new Mutex(false, @"Global\BelverexMCUService", out createdNew);
                if (!createdNew)
                {
                    Console.WriteLine("Belverex Mobile Unified Communications.\n");
                    Console.WriteLine("ZALDETIX Service is already running.");
                    _mainService = new ZALDETIXWindowsService();
                    _mainService.StartupFailed("ZALDETIX Service is already running.");
                    return;
                }

                // The handler leaves e.Cancel false, so Ctrl+C stops the service in the handler
                // and the process then ends without reaching StopConsole after the loop.
                Console.CancelKeyPress += Console_CancelKeyPress;
                _mainService = new ZALDETIXWindowsService();
                Console.Title = "Belverex Mobile Unified Communications";
                Console.WriteLine("Belverex Mobile Unified Communications.\n");
                Console.WriteLine("Running as an application.");
                _mainService.StartConsole(args);
                Console.WriteLine(">> Type \"quit\" or CTRL+C to stop program <<");
                Console.WriteLine(">> Starting up... <<\n");

                while (true)
                {
                    // ReadLine returns null when input ends, for example when redirected stdin is
                    // closed, and that is handled like "quit".
                    string consoleRead = Console.ReadLine();
                    if (consoleRead == null)
                    {
                        Console.WriteLine("\n>> Stopping application <<");
                        break;
                    }
                    // Lowercasing makes commands case-insensitive and also lowercases the user
                    // argument, so the later ToLower calls on it change nothing.
                    consoleRead = consoleRead.ToLower();
                    if (consoleRead == "quit" || consoleRead == "exit")
                    {
                        Console.WriteLine("\n>> Stopping application <<");
                        break;
                    }
                    else if (consoleRead == "help" || consoleRead == "?")
                    {
                        Console.WriteLine(">> Type \"quit\" or CTRL+C to stop program <<\n");
                        Console.WriteLine("MPGW commands:");
                        Console.WriteLine(" start mpgw\tStart MPGW connection");
                        Console.WriteLine(" stop mpgw\tStop MPGW connection");
                        Console.WriteLine(" reconnect mpgw\tForce a reconnect on connection");
                        Console.WriteLine(" rebuild mpgw\tFetch PNI member list");
                        
                        Console.WriteLine("\nLync commands:");
                        Console.WriteLine(" start lync\tStart Lync integration");
                        Console.WriteLine(" stop lync\tStop Lync integration");
                        Console.WriteLine(" rebuild lync\tRebuild Mobile to Lync SIP Uri");

                        Console.WriteLine("\nUser commands:");
                        Console.WriteLine(" list users\tShow all users from in-memory database");
                        Console.WriteLine(" busy <user>\tChange user to busy state");
                        Console.WriteLine(" idle <user>\tChange user to idle state");
                    }
                    else if (consoleRead == "start mpgw")
                    {
                        // The aggregator is started before the connection, and "stop mpgw" stops
                        // them in that same order.
                        MPGWAggregator.Factory.Start();
                        MPGWConnection.Factory.Start();
                    }
                    else if (consoleRead == "stop mpgw")
                    {
                        MPGWAggregator.Factory.Stop();
                        MPGWConnection.Factory.Stop();
                    }
                    else if (consoleRead == "rebuild mpgw")
                    {
                        MPGWAggregator.Factory.RebuildAggregator();
                    }
                    else if (consoleRead == "reconnect mpgw")
                    {
                        MPGWConnection.Factory.Restart("User has forced a restart", 0);
                    }
                    else if (consoleRead == "start lync")
                    {
                        LyncAggregator.Factory.Start();
                    }
                    else if (consoleRead == "stop lync")
                    {
                        LyncAggregator.Factory.Stop();
                    }
                    else if (consoleRead == "rebuild lync")
                    {
                        LyncAggregator.Factory.RebuildAggregator();
                    }
                    else if (consoleRead == "list users")
                    {
                        Console.WriteLine("List all " + User.Informations.Count + " users...");

                        foreach (var item in User.Informations.Values)
                        {
                            // Prints number, state, the time the state changed and the SIP Uri for
                            // each entry in the in-memory dictionary.
                            Console.WriteLine("N:{0} - S:{1}({2}) - L:{3}", item.Number, item.NumberState, item.NumberStateChanged, item.LyncUserSipUri); 
                        }

                        Console.WriteLine("Done. Total " + User.Informations.Count + " users.");
                    }
                    else if (consoleRead.StartsWith("idle "))
                    {
                        // Strips the "idle " prefix and only trailing whitespace; a leading space
                        // from a double space stays in the argument.
                        consoleRead = consoleRead.Remove(0, "idle ".Length).TrimEnd();
                        // An argument containing '@' is taken as a SIP address: "idle x@y" looks
                        // for an entry whose LyncUserSipUri is "sip:x@y".
                        if (consoleRead.Contains('@'))
                        {
                            // Scans every entry and takes the first match; no entry is created
                            // when none matches.
                            var info = User.Informations.Values.Where(u => u.LyncUserSipUri == "sip:" + consoleRead.ToLower()).FirstOrDefault();
                            if (info != null)
                            {
                                Console.WriteLine(">> Set Idle for user " + info.LyncUserSipUri);
                                info.NumberState = User.UserInformation.MemberState.Idle;
                                // Raised after the state is assigned so the handler receives the
                                // new state.
                                User.OnUserInformationNumberStateChanged(info);
                            }
                            else
                            {
                                Console.WriteLine(">> Cannot Set Idle for user " + consoleRead.ToLower() + " - SIP Uri not found");
                            }
                        }
                        else
                        {
                            // Without '@' the argument is a number key; GetOrAdd adds a new entry
                            // for an unknown number, so the command also creates users. The new
                            // UserInformation is constructed even when the key already exists, but
                            // is then discarded.
                            var info = User.Informations.GetOrAdd(consoleRead.ToLower(), new User.UserInformation(consoleRead.ToLower()));
                            Console.WriteLine(">> Set Idle for user " + info.Number);
                            info.NumberState = User.UserInformation.MemberState.Idle;
                            User.OnUserInformationNumberStateChanged(info);
                        }
                    }
                    else if (consoleRead.StartsWith("busy "))
                    {
                        // Same parsing and lookup as "idle", setting Busy instead.
                        consoleRead = consoleRead.Remove(0, "busy ".Length).TrimEnd();
                        if (consoleRead.Contains('@'))
                        {
                            var info = User.Informations.Values.Where(u => u.LyncUserSipUri == "sip:" + consoleRead.ToLower()).FirstOrDefault();
                            if (info != null)
                            {
                                Console.WriteLine(">> Set Busy for user " + info.LyncUserSipUri);
                                info.NumberState = User.UserInformation.MemberState.Busy;
                                User.OnUserInformationNumberStateChanged(info);
                            }
                            else
                            {
                                Console.WriteLine(">> Cannot Set Busy for user " + consoleRead.ToLower() + " - SIP Uri not found");
                            }
                        }
                        else
                        {
                            var info = User.Informations.GetOrAdd(consoleRead.ToLower(), new User.UserInformation(consoleRead.ToLower()));
                            Console.WriteLine(">> Set Busy for user " + info.Number);
                            info.NumberState = User.UserInformation.MemberState.Busy;
                            User.OnUserInformationNumberStateChanged(info);
                        }
                    }
                }

                // Reached after "quit", "exit" or end of input; the Ctrl+C path stops the service
                // in the handler instead.
                _mainService.StopConsole();
                return;
            }

            if (args.Length > 0 && args[0] == "-s")
            {
                var serviceName = "ZALDETIXService";
                // Every "-name=" argument overrides the default and the last one wins;
                // Substring(6) drops the six characters of "-name=", so "-name=svc2" gives "svc2".
                foreach (var part in args)
                {
                    if (part.StartsWith("-name="))
                    {
                        serviceName = part.Substring(6);
                    }
                } 
                ServiceController ctl = new ServiceController(serviceName);
                try
                {
                    Console.WriteLine("Belverex Mobile Unified Communications.\n");
                    // Start only sends the request and does not wait for the service to run; a
                    // missing service or one that cannot be started raises
                    // InvalidOperationException, whose message is printed. Other exception types
                    // are not caught.
                    ctl.Start();
                    Console.WriteLine("Starting " + serviceName + " service");
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine(e.Message);
                }
                // Releases the controller handle whether or not the request succeeded.
                ctl.Close();
                return;
            }

            if (args.Length > 0 && args[0] == "-e")
            {
                var serviceName = "ZALDETIXService";
                foreach (var part in args)
                {
                    if (part.StartsWith("-name="))
                    {
                        serviceName = part.Substring(6);
                    }
                }
                ServiceController ctl = new ServiceController(serviceName);
                try
                {
                    Console.WriteLine("Belverex Mobile Unified Communications.\n");
                    // Mirrors "-s": Stop sends the request without waiting, and an
                    // InvalidOperationException is printed instead of ending the program.
                    ctl.Stop();
                    Console.WriteLine("Stopping " + serviceName + " service");
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine(e.Message);
                }
                ctl.Close();
                return;
            }

            if (args.Length > 0)
            {
                Console.WriteLine("Belverex Mobile Unified Communications.\n");
                // Every other argument list, including "-i", "-u" and the name options, goes to
                // the installer; its true/false result is ignored.
                WindowsServiceSelfInstaller.ServiceSelfInstaller.ParseServiceInstallUninstall(args);
                return;
            }

            // With no arguments, an interactive session only prints usage; the service path below
            // is taken only when not interactive.
            if (Environment.UserInteractive)
            {
                Console.WriteLine("Belverex Mobile Unified Communications.\n");
                Console.WriteLine("Valid paramenters:");
                Console.WriteLine("--------------------------------------------------------");
                Console.WriteLine("-i\t\t\t\tInstall as a service.");
                Console.WriteLine("-u\t\t\t\tUninstall service.");
                Console.WriteLine("-name=[servicename]\t\tGive service name.");
                Console.WriteLine("-displayname=[displayname]\tGive display name.");
                Console.WriteLine("--------------------------------------------------------");
                Console.WriteLine("-s\t\t\t\tStart service.");
                Console.WriteLine("-e\t\t\t\tStop service.");
                Console.WriteLine("-name=[servicename]\t\tGive service name.");
                Console.WriteLine("--------------------------------------------------------");
                Console.WriteLine("-d\t\t\t\tRun as a normal program.");
                Console.WriteLine("\nUsing:\n\tZALDETIXService -i\n\tZALDETIXService -i -name=myservice");
                Console.WriteLine("\nConfiguration settings are save in HKLM\\Software\\Belverex\\ZALDETIX");
                return;
            }

            bool createdNewService;
            // Same Global mutex name as the "-d" path, so a console instance that is already
            // running makes the service report StartupFailed and return.
            _mainServiceMutex = new Mutex(false, @"Global\BelverexMCUService", out createdNewService);
            if (!createdNewService)
            {
                _mainService = new ZALDETIXWindowsService();
                _mainService.StartupFailed("ZALDETIX Service is already running.");
                return;
            }

            ServiceBase[] servicesToRun = new ServiceBase[] 
            { 
                new ZALDETIXWindowsService() 
            };
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(servicesToRun);
        }

        static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Guards against a Ctrl+C that arrives before the instance is created.
            if (_mainService != null)
            {
                _mainService.StopConsole();
            }
        }
    }
}
