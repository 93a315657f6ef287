/*
 * Plain settings holder with credentials, Lync options, an organizational unit path, two hotkey
 * strings and a help URL, and no logic.
 */
using ValsaVex.Framework;

namespace ValsaVex.Model
{
    public class ConfigurationModel
    {
        public string StatusplanUsername { get; set; }
        public string StatusplanPassword { get; set; }

        public bool LyncIsEnabled { get; set; }

        public string LyncGruu { get; set; }
        /// <summary>
        /// The port is kept as a string, so no numeric range is checked here.
        /// </summary>
        public string LyncPort { get; set; }

        public string OrganizationalUnitPath { get; set; }

        public string Click2DialHotKey { get; set; }
        public string Click2SMSHotKey { get; set; }

        public string HelpUrl { get; set; }
    }
}
