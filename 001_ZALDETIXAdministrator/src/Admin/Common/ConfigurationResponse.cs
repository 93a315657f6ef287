using System;
using System.Linq;
using System.Xml.Linq;

namespace ValsaVex.Common
{
    public class ConfigurationResponse
    {
        public bool Result { get; set; }
        public string ResultText { get; set; }

        public string HelpUrl { get; set; }

        public string Click2DialHotKey { get; set; }
        public string Click2SMSHotKey { get; set; }

        public Statusplan StatusplanSettings { get; set; }
        public string StatusplanConnectionString { get; set; }

        public int AppGatewayPollDelay { get; set; }

        public Lync Lync { get; set; }

        public ActiveDirectory ActiveDirectory { get; set; }

        public void Get(XElement config)
        {
            this.Result = (Boolean)config.Element("Result");
            this.ResultText = (String)config.Element("ResultText");
            this.HelpUrl = (String)config.Element("HelpUrl");
            this.Click2DialHotKey = (String)config.Element("Click2DialHotKey");
            this.Click2SMSHotKey = (string)config.Element("Click2SMSHotKey");

            this.StatusplanConnectionString = (String)config.Element("StatusplanSettings");
            ConnectionStringBuilder _b = new ConnectionStringBuilder(this.StatusplanConnectionString);
            this.StatusplanSettings = new Statusplan()
            {
                UserId = _b["user id"],
                Password = _b["password"]
            };

            this.AppGatewayPollDelay = (int)config.Element("AppGatewayPollDelay");

            var _l = config.Element("Lync");
            if (_l != null)
            {
                this.Lync = new Lync
                {
                    IsEnabled = (Boolean?)_l.Attribute("enabled") ?? false,
                    Port = (int)_l.Attribute("port"),
                    Gruu = (String)_l
                };
            }
            else
            {
                this.Lync = new Lync();
            }

            var _ous = config.Elements("ActiveDirectory").Elements("OU").Select(ou => (String)ou);
            this.ActiveDirectory = new ActiveDirectory { OrganizationalUnits = _ous.ToList() };
        }
    }
}
