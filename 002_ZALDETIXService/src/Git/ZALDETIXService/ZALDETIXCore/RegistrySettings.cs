using System;
using ZALDETIX;
using Microsoft.Win32;

namespace ZALDETIX
{
    public class RegistrySettings
    {
        public static readonly RegistrySettings Values = new RegistrySettings();

        private RegistrySettings() { }

        private const string RegistryBase = @"SOFTWARE\Belverex\ZALDETIX";

        public string LoggingPath
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("LoggingPath", @"\ProgramData\Belverex\ZALDETIX\Logging");
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("LoggingPath", value, RegistryValueKind.String);
            }
        }

        public string HelpUrl
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("HelpUrl", string.Empty);
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("HelpUrl", value, RegistryValueKind.String);
            }
        }
        public string LyncSipRegisterProfileChangeText
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("LyncSipRegisterProfileChangeText", "Din profil er automatisk skiftet til: \"OneNumber er slået fra\". Skift manuelt tilbage til \"DoubleRing Lync/mobil\", når du logger af din Lync Mobile klient.\r\nVh. Belverex");
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("LyncSipRegisterProfileChangeText", value, RegistryValueKind.String);
            }
        }
        public int LyncSipRegisterChangeProfileId
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (int)rk.GetValue("LyncSipRegisterChangeProfileId", 0);
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("LyncSipRegisterChangeProfileId", value, RegistryValueKind.DWord);
            }
        }

        public string Click2DialHotKey
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("Click2DialHotKey", "Ctrl+Q");
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("Click2DialHotKey", value, RegistryValueKind.String);
            }
        }
        public string Click2SMSHotKey
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("Click2SMSHotKey", "Ctrl+W");
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("Click2SMSHotKey", value, RegistryValueKind.String);
            }
        }

        public int MPGWAppGatewayPollDelay
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                {
                    var val = (int)rk.GetValue("AppGatewayPollDelay", 300);
                    return val < 10 ? 20 : val;
                }
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                {
                    var val = value < 10 ? 20 : value;
                    rk.SetValue("AppGatewayPollDelay", val, RegistryValueKind.DWord);
                }
            }
        }
        public string MPGWSettings
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("StatusplanSettings", string.Empty);
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("StatusplanSettings", value, RegistryValueKind.String);
            }
        }
        public string MPGWAppWebServiceUrl
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("AppGatewayUrl", string.Empty);
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("AppGatewayUrl", value, RegistryValueKind.String);
            }
        }
        public string MPGWWebServiceUrl
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (string)rk.GetValue("StatusplanUrl", string.Empty);
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("StatusplanUrl", value, RegistryValueKind.String);
            }
        }

        public int ZALDETIXEndpointPort
        {
            get
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    return (int)rk.GetValue("ZALDETIXEndpointPort", 5310);
            }
            set
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    rk.SetValue("ZALDETIXEndpointPort", value, RegistryValueKind.DWord);
            }
        }

        public bool LyncEnabled { get { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("LyncEnabled", 0) > 0; } set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("LyncEnabled", value ? 1 : 0, RegistryValueKind.DWord); } }
        public int LyncPort { get { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("LyncPort", 6310); } set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("LyncPort", value, RegistryValueKind.DWord); } }
        public string LyncGruu { get { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (string)rk.GetValue("LyncGRUU", string.Empty); } set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("LyncGRUU", value, RegistryValueKind.String); } }

        public string ActiveDirectoryDomain
        {
            get
            { 
                string value;
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                    value = (string)rk.GetValue("ActiveDirectoryDomain", string.Empty);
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
                        value = string.Empty;
                        using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                            rk.SetValue("ActiveDirectoryDomain", string.Empty, RegistryValueKind.String);
                    }
                } else {
                    var encryptedvalue = "*!*" + EncryptStringAes.EncryptString(value, Environment.MachineName + "<ENCRYPTION_KEY_SUFFIX>");
                    using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase))
                        rk.SetValue("ActiveDirectoryDomain", encryptedvalue, RegistryValueKind.String);
                }
                return value ?? string.Empty; 
            }
            set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectoryDomain", value, RegistryValueKind.String); }
        }
        public string[] ActiveDirectoryOUs { get { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (string[])rk.GetValue("ActiveDirectoryOU", new string[] { }); } set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectoryOU", value, RegistryValueKind.MultiString); } }
        public int ActiveDirectoryReevaluateSipUri { get { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("ActiveDirectoryReevaluateSipUri", 24 * 60 * 60); } set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectoryReevaluateSipUri", value, RegistryValueKind.DWord); } }
        public bool ActiveDirectorySearchOnlyEnabledUsers { get { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) return (int)rk.GetValue("ActiveDirectorySearchOnlyEnabledUsers", 1) > 0; } set { using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(RegistryBase)) rk.SetValue("ActiveDirectorySearchOnlyEnabledUsers", value ? 1 : 0, RegistryValueKind.DWord); } }
    }
}
