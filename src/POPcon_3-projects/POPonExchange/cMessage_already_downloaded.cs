/*
 * Holds one record of a downloaded message, keyed by UID, with its first-seen time, sender,
 * recipient and subject; Normalize turns null text fields into empty strings and trims each one.
 */
using System;
using System.Linq;

namespace POPcon
{
    public class cMessage_already_downloaded
    {
        public string UID;
        public DateTime firstseen;
        public string from;
        public string to;
        public string subject;
        public bool redownload;
        public bool deleted;
        public cMessage_already_downloaded()
        {
            UID = "";
            firstseen = DateTime.Now;
            from = "";
            to = "";
            subject = "";
            redownload = false;
            deleted = false;
        }

        public void Normalize()
        {
            if(from == null) from = "";
            if (to == null) to = "";
            if (subject == null) subject = "";

            from = only_ASCII(from);
            to = only_ASCII(to);
            subject = only_ASCII(subject);
        }
        /// <summary>
        /// A space is put in front before the pattern is applied, and Trim removes it again
        /// together with any whitespace at either end.
        /// </summary>
        private string only_ASCII(string inp)
        {
            return System.Text.RegularExpressions.Regex.Replace(" " + inp, @"^[\w\.@\-\+=|\\<>#$*;_%^&{}\[\]:,\?/()~!`]", "").Trim();
        }
    }
}
