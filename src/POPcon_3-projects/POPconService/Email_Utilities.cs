/*
 * Pulls mail addresses, IPv4 addresses and domains out of header text with regular expressions or
 * index searches. Each helper works only on the string it is given, and none keeps any state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Seldenix
{
    public static class Email_Utilities
    {
        private const string Mailaddress_Pattern = @"[\w\.\-\+=]+@[\w\-]+(\.[\w\-]+)*";
        private const string IP_Pattern = @"\b((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)\b";

        // "Ann <ann@example.com>" gives "ann@example.com"; a bare address stays as it is
        public static string ExtractAddressfromEmailString(string emailstring)
        {
            int start = emailstring.LastIndexOf('<');
            int end = emailstring.LastIndexOf('>');
            if (start >= 0 && end > start)
            {
                return emailstring.Substring(start + 1, end - start - 1).Trim();
            }
            return emailstring.Trim();
        }

        // every address of a To or Cc value, joined by ","
        public static string ExtractMultipleAddressesfromEmailString(string emailstring)
        {
            return string.Join(",", Parse_Mailaddresses_to_List(emailstring));
        }

        // the address after "for" in a Received value, else ""
        public static string parse_received_for(string received)
        {
            Match m = Regex.Match(received, @"\bfor\s+<?(" + Mailaddress_Pattern + ")", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        public static List<string> Parse_IPs(string text)
        {
            return (from Match m in Regex.Matches(text, IP_Pattern) select m.Value).ToList();
        }

        public static List<string> Parse_Mailaddresses_to_List(string text)
        {
            return (from Match m in Regex.Matches(text, Mailaddress_Pattern) select m.Value).ToList();
        }

        public static string ExtractDomain(string mailaddress)
        {
            // Without an '@', LastIndexOf gives -1, the start becomes 0, and the whole string is
            // returned.
            return mailaddress.Substring(mailaddress.LastIndexOf('@') + 1);
        }
    }
}
