/*
 * Reads typed registry values, falling back to a default, and converts names to and from UTF-7
 * text kept in ASCII.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace POPcon
{
    public static class RegUtils
    {
        // the default where the value is missing or can't be read
        public static int RegGetInt(RegistryKey regkey, string name, int defaultvalue)
        {
            // Any exception from the read or the conversion gives the default, for example a
            // string value "abc" read as an int.
            try
            {
                object value = regkey.GetValue(name);
                return value == null ? defaultvalue : Convert.ToInt32(value);
            }
            catch
            {
                return defaultvalue;
            }
        }

        public static string RegGetString(RegistryKey regkey, string name, string defaultvalue)
        {
            try
            {
                object value = regkey.GetValue(name);
                return value == null ? defaultvalue : value.ToString();
            }
            catch
            {
                return defaultvalue;
            }
        }

        // bools are kept as DWORD 0 or 1
        public static bool RegGetBool(RegistryKey regkey, string name, bool defaultvalue)
        {
            // The default is passed as 1 or 0, so a missing value returns it unchanged; any
            // non-zero number, such as 2, reads as true.
            return RegGetInt(regkey, name, defaultvalue ? 1 : 0) != 0;
        }

        // names are stored as UTF-7, in plain ASCII
        public static string UnicodeToUTF7(string text)
        {
            // UTF-7 output bytes are all ASCII, so decoding them as ASCII loses nothing, and
            // UTF7ToUnicode below reverses the step exactly.
            return Encoding.ASCII.GetString(Encoding.UTF7.GetBytes(text));
        }

        public static string UTF7ToUnicode(string text)
        {
            return Encoding.UTF7.GetString(Encoding.ASCII.GetBytes(text));
        }
    }
}
