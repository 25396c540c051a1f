/*
 * Defines mail distribution rules. Each cDisRuleIF tests one part of a QueuedEmail for a
 * case-insensitive substring, optionally inverted, and a cDisRule combines its conditions with AND
 * or OR and, when they hold, redirects, copies or drops the message. Rules and their conditions
 * load from a registry key with numbered subkeys or from profile sections, and are written back
 * only to profiles. Apply changes the message in place, adds copies to the queue list it is given,
 * and tells the caller whether rule processing should stop after this rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using ccXML;
using POPconService.Resources;

namespace POPcon
{
    public class cDisRuleIF
    {
        public bool Invert;

        /// <summary>
        /// The stored value is the enum's integer, so reordering these members changes how saved
        /// rules are read.
        /// </summary>
        public enum eIFtype { eTOcontains, eFROMcontains, eSUBJECTcontains, eAttachementnamed, eTEXTcontains, eHEADERcontains };
        public eIFtype IFtype;

        public string IF_Parameter;

        /// <summary>
        /// When CheckTextIfSmaller is set, the body search runs only for files smaller than
        /// CheckTextIfSmallerThan kilobytes.
        /// </summary>
        public bool CheckTextIfSmaller;
        public int CheckTextIfSmallerThan;

        public cDisRuleIF()
        {
            this.CheckTextIfSmaller = false;
            this.CheckTextIfSmallerThan = 0;
            this.Invert = false;
            this.IFtype = eIFtype.eSUBJECTcontains;
            this.IF_Parameter = "";
        }

        /// <summary>
        /// Reads one condition from its own registry subkey. Numeric values are cast to the enums
        /// as stored, and a missing parameter reads as "unknown".
        /// </summary>
        public cDisRuleIF(Microsoft.Win32.RegistryKey regkey)
        {
            IFtype = (eIFtype)RegUtils.RegGetInt(regkey, "IFtype", 0);
            IF_Parameter = RegUtils.RegGetString(regkey, "IF_Parameter", "unknown");
            Invert = RegUtils.RegGetBool(regkey, "Invert", false);
            CheckTextIfSmaller = RegUtils.RegGetBool(regkey, "CheckTextIfSmaller", false);
            CheckTextIfSmallerThan = RegUtils.RegGetInt(regkey, "CheckTextIfSmallerThan", 0);            
        }

        public cDisRuleIF(cDisRuleIF copyfrom)
        {
            this.Invert = copyfrom.Invert;
            this.IFtype = copyfrom.IFtype;
            this.IF_Parameter = copyfrom.IF_Parameter;
            this.CheckTextIfSmaller = copyfrom.CheckTextIfSmaller;
            this.CheckTextIfSmallerThan = copyfrom.CheckTextIfSmallerThan;
        }

        /// <summary>
        /// Builds a localized description from resource format strings, prefixed by the NOT word
        /// when inverted; an IFtype outside the enum gives only that prefix or an empty string.
        /// </summary>
        public override string ToString()
        {
            string ret = "";

            if (this.Invert)
            {
                ret = ret + Strings.strRuleNOT + " ";
            }

            switch (IFtype)
            {
                case eIFtype.eTOcontains:
                    ret = ret + string.Format(Strings.strRuleCondRecipient, IF_Parameter.ToString());
                    break;

                case eIFtype.eFROMcontains:
                    ret = ret + string.Format(Strings.strRuleCondSender, IF_Parameter.ToString());
                    break;

                case eIFtype.eSUBJECTcontains:
                    ret = ret +  string.Format(Strings.strRuleCondSubject, IF_Parameter.ToString());
                    break;

                case eIFtype.eAttachementnamed:
                    ret = ret + string.Format(Strings.strRuleCondAttachementname, IF_Parameter.ToString());
                    break;

                case eIFtype.eTEXTcontains:
                    ret = ret + string.Format(Strings.strRuleCondText, IF_Parameter.ToString());
                    break;

                case eIFtype.eHEADERcontains:
                    ret = ret + string.Format(Strings.strRuleCondHeader, IF_Parameter.ToString());
                    break;
            }

            return ret;
        }

        /// <summary>
        /// The parameter is lower-cased once and each case lower-cases its own text, so all matches
        /// ignore case. The TO case reads original_recipients, so a redirect by an earlier rule
        /// does not change what later TO conditions see. Invert is applied last to every outcome,
        /// including a skipped text search, so an inverted text condition is true for a file over
        /// the size limit.
        /// </summary>
        public bool Check(QueuedEmail msg)
        {
            bool inter = false;

            string pc = IF_Parameter;
            pc = pc.ToLower();

            switch (IFtype)
            {
                case eIFtype.eTOcontains:
                    inter = (msg.original_recipients.ToLower().IndexOf(pc) > (-1));
                    break;

                case eIFtype.eFROMcontains:
                    inter = (msg.sender.ToLower().IndexOf(pc) > (-1));
                    break;

                case eIFtype.eSUBJECTcontains:
                    inter = (msg.Subject.ToLower().IndexOf(pc) > (-1));
                    break;

                case eIFtype.eAttachementnamed:
                    inter = (msg.Get_Attachement_Names().ToLower().IndexOf(pc) > (-1));
                    break;

                case eIFtype.eTEXTcontains:
                    // The limit is in kilobytes: with CheckTextIfSmallerThan at 500, only files
                    // under 512000 bytes are searched, and larger ones count as no match.
                    if(CheckTextIfSmaller == false || msg.GetSize() < CheckTextIfSmallerThan *1024 )
                    {
                        inter = msg.Found_String_in_Text(pc);
                    } else
                    {
                        inter = false;
                    }
                    break;

                case eIFtype.eHEADERcontains:
                    inter = (msg.Found_String_in_Header(pc));
                    break;

            }

            if (Invert == true)
            {
                inter = !inter;
            }

            return inter;

        }

        public bool Edit()
        {
           
            return false;

        }

        /// <summary>
        /// Uses the same value names and defaults as the registry constructor, read from the given
        /// profile section.
        /// </summary>
        public void ReadFromProfile(ccXML_File profile, string section)
        {
            IFtype = (eIFtype)profile.GetValue(section, "IFtype", 0);
            IF_Parameter = profile.GetValue(section, "IF_Parameter", "unknown");
            Invert = profile.GetValue(section, "Invert", false);
            CheckTextIfSmaller = profile.GetValue(section, "CheckTextIfSmaller", false);
            CheckTextIfSmallerThan = profile.GetValue(section, "CheckTextIfSmallerThan", 0);
        }

        public void WriteToProfile(ccXML_File profile, string section)
        {
            profile.SetValue(section, "IFtype", (int)IFtype);
            profile.SetValue(section, "IF_Parameter", IF_Parameter);
            profile.SetValue(section, "Invert", Invert);
            profile.SetValue(section, "CheckTextIfSmaller", CheckTextIfSmaller);
            profile.SetValue(section, "CheckTextIfSmallerThan", CheckTextIfSmallerThan);
        }
    }

    public class cDisRule
    {
        public enum eTHEN { eRedirectTo, eCopyTo, eDrop };
        public enum DisRuleIFCon {eOR, eAND}

        public string Name;

        public cDisRuleIF[] DisRuleIFs;
        public DisRuleIFCon connected_by;

        public eTHEN THEN;
        public string THEN_Parameter;

        /// <summary>
        /// When the rule fires, Apply returns this value to signal that no further rules should run
        /// for the message.
        /// </summary>
        public bool Stop_Rule_Processing_here;



        public cDisRule()
        {
            this.Name = "";
            this.DisRuleIFs = new cDisRuleIF[0];
            this.connected_by = DisRuleIFCon.eAND;

            this.THEN = eTHEN.eRedirectTo;
            this.THEN_Parameter = "";

            Stop_Rule_Processing_here = false;
        }

        /// <summary>
        /// Loads a rule from a registry key whose condition subkeys are named 1 to nRuleIFs.
        /// Stop_Rule_Processing_here defaults to true here and in ReadFromProfile, while the
        /// parameterless constructor sets false. Name passes through UTF7ToUnicode, mirroring
        /// UnicodeToUTF7 in WriteToProfile.
        /// </summary>
        public cDisRule(Microsoft.Win32.RegistryKey regkey)
        {
            Name = RegUtils.UTF7ToUnicode(RegUtils.RegGetString(regkey, "Name", "noname"));
            connected_by = (DisRuleIFCon)RegUtils.RegGetInt(regkey, "connected_by", 0);
            THEN = (eTHEN)RegUtils.RegGetInt(regkey, "THEN", 0);
            THEN_Parameter = RegUtils.RegGetString(regkey, "THEN_Parameter", "");
            Stop_Rule_Processing_here = RegUtils.RegGetBool(regkey, "Stop_Rule_Processing_here", true);

            int nRules = RegUtils.RegGetInt(regkey, "nRuleIFs", 0);
            DisRuleIFs = new cDisRuleIF[nRules];

            for (int i = 0; i < nRules; i++)
            {
                // Subkey names are one-based, while the profile sections below use zero-based
                // indices.
                Microsoft.Win32.RegistryKey regkeyChild = regkey.OpenSubKey((i + 1).ToString());
                cDisRuleIF DisRuleIF = new cDisRuleIF(regkeyChild);

                DisRuleIFs[i] = DisRuleIF;

                regkeyChild.Close();
            }

        }

        /// <summary>
        /// Copies the conditions one by one, so editing the copy's conditions leaves the source
        /// rule untouched.
        /// </summary>
        public cDisRule(cDisRule copyfrom)
        {
            this.Name = copyfrom.Name;
            DisRuleIFs = new cDisRuleIF[copyfrom.DisRuleIFs.Length];
            for (int i = 0; i < copyfrom.DisRuleIFs.Length; i++)
            {
                this.DisRuleIFs[i] = new cDisRuleIF(copyfrom.DisRuleIFs[i]);
            }
            this.connected_by = copyfrom.connected_by;

            this.THEN = copyfrom.THEN;
            this.THEN_Parameter = copyfrom.THEN_Parameter;
            this.Stop_Rule_Processing_here = copyfrom.Stop_Rule_Processing_here;
        }

        public override string ToString()
        {
            if (Name != null && Name != "")
            {
                return Name;
            }
            return "?";
        }

        public bool Edit()
        {
            bool retval = false;

            return retval;
        }

        /// <summary>
        /// Conditions live in sections named after the rule section plus IF and a zero-based index:
        /// section Rule3 with two conditions reads Rule3IF0 and Rule3IF1.
        /// </summary>
        public void ReadFromProfile(ccXML_File profile, string section)
        {
            Name =RegUtils.UTF7ToUnicode( profile.GetValue(section, "Name", "noname"));
            connected_by = (DisRuleIFCon)profile.GetValue(section, "connected_by", 0);
            THEN = (eTHEN)profile.GetValue(section, "THEN", 0);
            THEN_Parameter = profile.GetValue(section, "THEN_Parameter", "");
            Stop_Rule_Processing_here = profile.GetValue(section, "Stop_Rule_Processing_here", true);

            int nRules = profile.GetValue(section, "nRuleIFs", 0);
            DisRuleIFs = new cDisRuleIF[nRules];

            for (int i = 0; i < nRules; i++)
            {
                cDisRuleIF DisRuleIF = new cDisRuleIF();
                DisRuleIF.ReadFromProfile(profile, section + "IF" + i.ToString());

                DisRuleIFs[i] = DisRuleIF;
            }
        }

        /// <summary>
        /// The count is written before the conditions so that ReadFromProfile knows how many IF
        /// sections to read.
        /// </summary>
        public void WriteToProfile(ccXML_File profile, string section)
        {
            profile.SetValue(section, "Name", RegUtils.UnicodeToUTF7(Name));
            profile.SetValue(section, "connected_by", (int)connected_by);
            profile.SetValue(section, "THEN", (int)THEN);
            profile.SetValue(section, "THEN_Parameter", THEN_Parameter);
            profile.SetValue(section, "Stop_Rule_Processing_here", Stop_Rule_Processing_here);
            profile.SetValue(section, "nRuleIFs", DisRuleIFs.Count());

            for (int i = 0; i < DisRuleIFs.Count(); i++)
            {
                DisRuleIFs[i].WriteToProfile(profile, section + "IF" + i.ToString());
            }
        }

        // will return true if this rule should be the last to be applied to the message!
        public bool Apply(QueuedEmail msg, out string whatdiditdo, List<QueuedEmail> Queue)
        {
            // AND starts from true and OR from false, so a rule with no conditions always fires
            // under AND and never fires under OR.
            bool doit;
            if (this.connected_by == DisRuleIFCon.eAND)
            {
                doit = true;
            }
            else
            {
                doit = false;
            }

            whatdiditdo = "";

            foreach (cDisRuleIF rif in DisRuleIFs)
            {
                if (this.connected_by == DisRuleIFCon.eAND)
                {
                    // The && and || operators short-circuit, so once the result is decided the
                    // remaining conditions are not checked, which skips the text and header
                    // searches that load the file.
                    doit = (doit && rif.Check(msg));
                }
                else
                {
                    doit = (doit || rif.Check(msg));
                }
            }

            if (doit == true)
            {
                switch (THEN)
                {
                    case eTHEN.eRedirectTo:
                        // Redirect replaces recipients on this message only; original_recipients
                        // stays as it was.
                        msg.recipients = THEN_Parameter;
                        whatdiditdo = string.Format(Strings.strRuleActionRedirect, this.Name, this.THEN_Parameter);
                        break;

                    case eTHEN.eCopyTo:
                        // The copy gets its own duplicate file through the copy constructor and is
                        // appended to Queue with the target as its recipients, while the original
                        // message carries on unchanged.
                        QueuedEmail recm = new QueuedEmail(msg);
                        recm.recipients = THEN_Parameter;
                        Queue.Add(recm);
                        whatdiditdo = string.Format(Strings.strRuleActionCopy, this.Name, this.THEN_Parameter);
                        break;

                    case eTHEN.eDrop:
                        // Drop marks the message done and deletes its file, but filename is not
                        // cleared.
                        msg.done = true;
                        msg.Delete_File();
                        whatdiditdo = string.Format(Strings.strRuleActionDrop, this.Name);
                        break;
                }

                // Only a rule that fired can stop processing; a rule that did not fire returns
                // false and leaves whatdiditdo empty.
                return Stop_Rule_Processing_here;

            }

            return false;

        }



    }
}
