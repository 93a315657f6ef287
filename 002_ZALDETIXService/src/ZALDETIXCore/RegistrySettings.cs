/*
 * Stores the service's settings as named values under one HKEY_LOCAL_MACHINE key, read and written
 * through the single shared instance Values. Each property opens the key with CreateSubKey, which
 * creates the key if it is missing, then reads or writes one value and closes the key again, all
 * under the static SyncRoot lock. Nothing is cached, so every get sees the current registry state,
 * and getters supply a default when a value is absent. Several properties store under a value name
 * that differs from the property name. ActiveDirectoryDomain encrypts its stored value in place
 * the first time it is read.
 */
using System;
using ZALDETIX;
using Microsoft.Win32;

namespace ZALDETIX
{
    public class RegistrySettings
    {
        /// <summary>
        /// The private constructor means all code shares this instance. It has no fields of its own
        /// and only routes reads and writes to the registry.
        /// </summary>
        public static readonly RegistrySettings Values = new RegistrySettings();

        private RegistrySettings() { }

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE, and CreateSubKey opens the key writable.
        /// Getters therefore need write access to the key as well, or they throw.
        /// </summary>
        private const string RegistryBase = @"SOFTWARE\Belverex\ZALDETIX";

        // Mono's registry (UnixRegistryApi) is not thread-safe: opening and closing keys from several threads
        // loses values or throws "marked for deletion"; every access goes through this lock
        private static readonly object SyncRoot = new object();

        public string LoggingPath
        {
            get
            {
                // This pattern holds for every property below: only a missing value gets the
                // default, and a value stored with a different registry kind makes the cast throw
                // InvalidCastException.
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("LoggingPath", @"\ProgramData\Belverex\ZALDETIX\Logging");
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("LoggingPath", value, RegistryValueKind.String);
            }
        }

        public string HelpUrl
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("HelpUrl", string.Empty);
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("HelpUrl", value, RegistryValueKind.String);
            }
        }
        public string LyncSipRegisterProfileChangeText
        {
            get
            {
                // The default is a user-facing message text, used when no value is stored.
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("LyncSipRegisterProfileChangeText", "Din profil er automatisk skiftet til: \"OneNumber er slået fra\". Skift manuelt tilbage til \"DoubleRing Lync/mobil\", når du logger af din Lync Mobile klient.\r\nVh. Belverex");
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("LyncSipRegisterProfileChangeText", value, RegistryValueKind.String);
            }
        }
        public int LyncSipRegisterChangeProfileId
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (int)rk.GetValue("LyncSipRegisterChangeProfileId", 0);
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("LyncSipRegisterChangeProfileId", value, RegistryValueKind.DWord);
            }
        }

        public string Click2DialHotKey
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("Click2DialHotKey", "Ctrl+Q");
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("Click2DialHotKey", value, RegistryValueKind.String);
            }
        }
        public string Click2SMSHotKey
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("Click2SMSHotKey", "Ctrl+W");
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("Click2SMSHotKey", value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Values below 10 are replaced by 20 both on write and on read, so a value stored by other
        /// means is clamped as well. For example, 5 reads as 20, 10 reads as 10, and a missing
        /// value reads as 300. User.LyncSearchUserSipUri treats this as a number of seconds.
        /// </summary>
        public int MPGWAppGatewayPollDelay
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                {
                    var val = (int)rk.GetValue("AppGatewayPollDelay", 300);
                    return val < 10 ? 20 : val;
                }
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                {
                    var val = value < 10 ? 20 : value;
                    rk.SetValue("AppGatewayPollDelay", val, RegistryValueKind.DWord);
                }
            }
        }
        /// <summary>
        /// The property name and the registry value name differ here: this reads and writes
        /// StatusplanSettings.
        /// </summary>
        public string MPGWSettings
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("StatusplanSettings", string.Empty);
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("StatusplanSettings", value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Stored under the value name AppGatewayUrl.
        /// </summary>
        public string MPGWAppWebServiceUrl
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("AppGatewayUrl", string.Empty);
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("AppGatewayUrl", value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Stored under the value name StatusplanUrl.
        /// </summary>
        public string MPGWWebServiceUrl
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("StatusplanUrl", string.Empty);
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("StatusplanUrl", value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Stored as a DWord and defaults to 5310 when absent.
        /// </summary>
        public int ZALDETIXEndpointPort
        {
            get
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (int)rk.GetValue("ZALDETIXEndpointPort", 5310);
            }
            set
            {
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("ZALDETIXEndpointPort", value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Booleans are stored as a DWord of 1 or 0. Any positive stored number reads as true, and
        /// zero or a negative number reads as false.
        /// </summary>
        public bool LyncEnabled { get { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("LyncEnabled", 0) > 0; } set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("LyncEnabled", value ? 1 : 0, RegistryValueKind.DWord); } }
        public int LyncPort { get { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("LyncPort", 6310); } set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("LyncPort", value, RegistryValueKind.DWord); } }
        public string LyncGruu { get { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (string)rk.GetValue("LyncGRUU", string.Empty); } set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("LyncGRUU", value, RegistryValueKind.String); } }

        /// <summary>
        /// Reading also migrates the value. Plain text is encrypted with a key built from the
        /// machine name, prefixed with "*!*" and written back, while the plain text is returned. A
        /// prefixed value is decrypted after its three marker characters are stripped. The setter
        /// stores plain text, which the next read then encrypts.
        /// </summary>
        public string ActiveDirectoryDomain
        {
            get
            { 
                string value;
                lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    value = (string)rk.GetValue("ActiveDirectoryDomain", string.Empty);
                // An empty or whitespace value is returned unchanged and never encrypted, so a
                // blank setting stays blank.
                if (string.IsNullOrWhiteSpace(value))
                    return value;
                if (value.StartsWith("*!*")){
                    value = value.Substring(3);
                    try
                    {
                        value = EncryptStringAes.DecryptString(value, Environment.MachineName + "<ENCRYPTION_KEY_SUFFIX>");
                    }
                    catch (Exception)
                    {
                        // A value that cannot be decrypted, for example after the machine has been
                        // renamed, is erased and an empty string is returned, so the domain must
                        // be configured again.
                        value = string.Empty;
                        lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                            rk.SetValue("ActiveDirectoryDomain", string.Empty, RegistryValueKind.String);
                    }
                } else {
                    var encryptedvalue = "*!*" + EncryptStringAes.EncryptString(value, Environment.MachineName + "<ENCRYPTION_KEY_SUFFIX>");
                    lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                        rk.SetValue("ActiveDirectoryDomain", encryptedvalue, RegistryValueKind.String);
                }
                // Keeps the result non-null whatever the decryption returns.
                return value ?? string.Empty; 
            }
            set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectoryDomain", value, RegistryValueKind.String); }
        }
        /// <summary>
        /// Stored as a multi-string value. An absent value reads as an empty array, not null.
        /// </summary>
        public string[] ActiveDirectoryOUs { get { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (string[])rk.GetValue("ActiveDirectoryOU", new string[] { }); } set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectoryOU", value, RegistryValueKind.MultiString); } }
        /// <summary>
        /// Measured in seconds, with a default of 24*60*60 = 86400, one day.
        /// User.LyncSearchUserSipUri compares it with the elapsed seconds since the SIP address
        /// last changed.
        /// </summary>
        public int ActiveDirectoryReevaluateSipUri { get { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("ActiveDirectoryReevaluateSipUri", 24 * 60 * 60); } set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectoryReevaluateSipUri", value, RegistryValueKind.DWord); } }
        /// <summary>
        /// Defaults to 1, so only enabled users are searched unless the value is set to 0.
        /// </summary>
        public bool ActiveDirectorySearchOnlyEnabledUsers { get { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("ActiveDirectorySearchOnlyEnabledUsers", 1) > 0; } set { lock (SyncRoot) using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectorySearchOnlyEnabledUsers", value ? 1 : 0, RegistryValueKind.DWord); } }
    }
}
