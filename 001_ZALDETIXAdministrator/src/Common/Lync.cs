/*
 * Holds an enabled flag, a port and a Gruu, and IsEnabled can also be null.
 */
using System;

namespace ValsaVex.Common
{
    public class Lync
    {
        public Boolean? IsEnabled { get; set; }
        public int Port { get; set; }
        public string Gruu { get; set; }
    }
}
