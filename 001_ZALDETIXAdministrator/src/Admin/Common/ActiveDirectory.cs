/*
 * Holds a list of organizational unit names, null until assigned.
 */
using System.Collections.Generic;

namespace ValsaVex.Common
{
    public class ActiveDirectory
    {
        public List<string> OrganizationalUnits { get; set; }
    }
}
