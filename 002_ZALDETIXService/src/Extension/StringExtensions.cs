/*
 * Adds string extension methods: one turns every whitespace character into a plain space, and two
 * split a ten-digit string into space-separated digit groups, returning any other input unchanged.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALDETIX
{
    public static class StringExtensions
    {
        public static string ReplaceNonBreaking(this string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            var stringBuilder = new StringBuilder();
            foreach (var c in text)
            {
                // char.IsWhiteSpace is true for tabs, line breaks and non-breaking spaces, so each
                // becomes one ordinary space and the length is kept: "a\tb" gives "a b".
                if (char.IsWhiteSpace(c))
                {
                    stringBuilder.Append(" ");
                }
                else
                {
                    stringBuilder.Append(c);
                }
            }

            return stringBuilder.ToString();
        }
        public static string HumanReadning(this string lookupMobileNumber)
        {
            // Only exactly ten digits match: "0612345678" becomes "06 12 34 56 78", and anything
            // else comes back as it was.
            Regex regex = new Regex(@"^(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
            return regex.Replace(lookupMobileNumber, "$1 $2 $3 $4 $5");
        }

        public static string HumanReadning2(this string lookupMobileNumber)
        {
            // Same ten-digit rule with a 2-4-4 grouping: "0612345678" becomes "06 1234 5678".
            Regex regex = new Regex(@"^(\d{2})(\d{4})(\d{4})$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
            return regex.Replace(lookupMobileNumber, "$1 $2 $3");
        }
    }
}
