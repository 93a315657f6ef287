/*
 * Fills a settings object from an XML configuration element by reading child elements and
 * attributes through the XElement explicit conversions. The Statusplan value arrives as a
 * connection string. It is parsed with ConnectionStringBuilder, and only its user id and password
 * are copied out. The Lync section is optional.
 */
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
            // A missing element converts to null for String but throws for Boolean and int, so
            // Result and AppGatewayPollDelay must be present.
            this.Result = (Boolean)config.Element("Result");
            this.ResultText = (String)config.Element("ResultText");
            this.HelpUrl = (String)config.Element("HelpUrl");
            this.Click2DialHotKey = (String)config.Element("Click2DialHotKey");
            this.Click2SMSHotKey = (string)config.Element("Click2SMSHotKey");

            this.StatusplanConnectionString = (String)config.Element("StatusplanSettings");
            ConnectionStringBuilder statusplanSettings = new ConnectionStringBuilder(this.StatusplanConnectionString);
            this.StatusplanSettings = new Statusplan()
            {
                UserId = statusplanSettings["user id"],
                Password = statusplanSettings["password"]
            };

            this.AppGatewayPollDelay = (int)config.Element("AppGatewayPollDelay");

            var lync = config.Element("Lync");
            if (lync != null)
            {
                // IsEnabled falls back to false without the enabled attribute, while port has no
                // fallback; Gruu is the element's text.
                this.Lync = new Lync
                {
                    IsEnabled = (Boolean?)lync.Attribute("enabled") ?? false,
                    Port = (int)lync.Attribute("port"),
                    Gruu = (String)lync
                };
            }
            else
            {
                this.Lync = new Lync();
            }

            // Collects the text of every OU under every ActiveDirectory element, giving an empty
            // list when there are none.
            var ous = config.Elements("ActiveDirectory").Elements("OU").Select(ou => (String)ou);
            this.ActiveDirectory = new ActiveDirectory { OrganizationalUnits = ous.ToList() };
        }
    }
}
