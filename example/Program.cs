/*
 * Runs the rule back end from the command line on .eml files. It builds one account and an ordered
 * rule list from an XML profile. For each file it reads the header details, skips any Message-ID
 * already in the downloaded list, and runs the rules in order until one asks to stop. The
 * downloaded list carries state between files and between runs: it is read before the loop and
 * written after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ccXML;
using POPcon;

namespace Example
{
    // does the service's part: reads a rules profile and .eml files, and runs the back end on them
    class Program
    {
        static int Main(string[] args)
        {
            // The program needs the profile path and at least one message file; with fewer
            // arguments it prints the usage line and exits with 1.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe PROFILE.xml MESSAGE.eml...");
                return 1;
            }

            // A missing profile file is not an error: ccXML_File then starts an empty profile, so
            // every GetValue below returns its default, giving empty domains and no rules.
            ccXML_File profile = new ccXML_File(Path.GetFullPath(args[0]));
            cPOP3_IMAP_Properties account = new cPOP3_IMAP_Properties();
            account.AcceptedDomains = profile.GetValue("Account", "AcceptedDomains", "");
            account.Forward_all_to = profile.GetValue("Account", "Forward_all_to", "");

            List<cDisRule> rules = new List<cDisRule>();
            // A missing or non-numeric nRules reads as 0. Sections are named by index, so nRules 3
            // reads Rule0, Rule1 and Rule2, and that is also the order they are applied in.
            int nRules = profile.GetValue("Rules", "nRules", 0);
            for (int i = 0; i < nRules; i++)
            {
                cDisRule rule = new cDisRule();
                rule.ReadFromProfile(profile, "Rule" + i.ToString());
                rules.Add(rule);
            }

            string[] Header_Names = { "To", "Cc", "Received" };
            bool[] Enabled_Headers = { true, true, true };

            cMessages_already_downloaded downloaded = new cMessages_already_downloaded("example");
            downloaded.Read_from_file();

            foreach (string file in args.Skip(1))
            {
                QueuedEmail msg = new QueuedEmail();
                msg.filename = Path.GetFullPath(file);
                msg.account = account;

                Chilkat.Email email = new Chilkat.Email();
                email.LoadEml(msg.filename);
                msg.Read_Details_from_Headers(email, Header_Names, Enabled_Headers, new cPOP3_IMAP_Properties[] { account });

                Console.WriteLine(file + ":");
                // Each new message is added to the list straight away. So a second file with the
                // same Message-ID in the same run is also reported as already downloaded and never
                // reaches the rules.
                if (downloaded.msgs.Any(m => m.UID == msg.Message_ID))
                {
                    Console.WriteLine("  already downloaded: " + msg.Message_ID);
                    continue;
                }

                cMessage_already_downloaded seen = new cMessage_already_downloaded();
                seen.UID = msg.Message_ID;
                seen.from = msg.sender;
                seen.to = msg.recipients;
                seen.subject = msg.Subject;
                downloaded.msgs.Add(seen);

                Console.WriteLine("  sender: " + msg.sender);
                Console.WriteLine("  recipients: " + msg.recipients);
                Console.WriteLine("  subject: " + msg.Subject);

                // The queue starts with the message itself; rules may append copies, so the loop
                // at the end prints those entries too.
                List<QueuedEmail> queue = new List<QueuedEmail> { msg };
                foreach (cDisRule rule in rules)
                {
                    string whatdiditdo;
                    // A true result ends the loop, so later rules never see this message; an empty
                    // whatdiditdo means the rule did nothing.
                    bool stop = rule.Apply(msg, out whatdiditdo, queue);
                    if (whatdiditdo != "")
                    {
                        Console.WriteLine("  " + whatdiditdo);
                    }
                    if (stop)
                    {
                        break;
                    }
                }

                foreach (QueuedEmail q in queue)
                {
                    Console.WriteLine("  queued for: " + q.recipients);
                }
            }

            downloaded.Write_to_file();
            return 0;
        }
    }
}
