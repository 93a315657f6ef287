/*
 * Parses a semicolon-separated name=value string into a dictionary once, at construction, so
 * callers can read, change and re-serialize the pairs. Unknown keys read as an empty string.
 * ToString writes each pair back in dictionary order.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValsaVex.Common
{
    public class ConnectionStringBuilder
    {
        public ConnectionStringBuilder(string connectionString)
        {
            this._connectionString = connectionString;
            this.ProcessConnectionString();
        }

        private readonly String _connectionString;

        private System.Collections.Generic.Dictionary<String, String> _options;

        public String this[String key]
        {
            get
            {
                // Keys compare case-sensitively, so "user id" does not find "User Id".
                if (!this._options.ContainsKey(key))
                    return String.Empty;

                return this._options[key];
            }
            set
            {
                if (this._options.ContainsKey(key))
                    this._options[key] = CleanValue(value);
                else
                    this._options.Add(key, CleanValue(value));
            }
        }

        private void ProcessConnectionString()
        {
            // A name runs to the first '=' and a value to the next ';' or the end, so "a=b=c"
            // gives name "a", value "b=c"; spaces stay, so "a=1; b=2" yields name " b".
            Regex r = new Regex("(?<name>[^=]*)=(?<value>[^;]*)(?:;|$)");
            MatchCollection m = r.Matches(this._connectionString);
            this._options = new System.Collections.Generic.Dictionary<String, String>(m.Count);
            
            foreach (var match in m.Cast<Match>())
            {
                // A repeated name keeps its last value.
                if (this._options.ContainsKey(match.Groups[1].Value))
                    this._options[match.Groups[1].Value] = match.Groups[2].Value;
                else
                    this._options.Add(match.Groups[1].Value, match.Groups[2].Value);
            }
        }

        private String CleanValue(string value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            // Stripping '=' and ';' stops a set value from splitting into extra pairs in ToString.
            return value.Replace("=", String.Empty).Replace(";", String.Empty);
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var o in this._options)
            {
                sb.AppendFormat("{0}={1};", o.Key, o.Value);
            }

            return sb.ToString();
        }
    }
}
