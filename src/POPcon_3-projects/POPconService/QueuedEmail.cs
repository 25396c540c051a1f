/*
 * Represents one queued message as a file on disk, plus details parsed from its headers, and
 * moves, copies or deletes that file between the queue and the badmail, retry, toolarge and
 * archive folders. Read_Details_from_Headers fills sender, subject, Message_ID, the " \
 * "-separated recipients list and the header IP list, which the rule checks in cDisRule then read.
 * The header and body helpers reload the file through Chilkat on every call, so they see whatever
 * Update_Header last saved. The folder moves and copies choose target names through
 * get_unique_message_filename, which adds a counter rather than overwrite an existing file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IO;
using Chilkat;
using System.Reflection;
using Seldenix;
using POPconService;

namespace POPcon
{
    public class QueuedEmail
    {
        /// <summary>
        /// Full path of the message file. Move_to_Badmail and Move_to_Retry set it to empty once
        /// the file has been moved away, and Delete_File does nothing while it is empty.
        /// </summary>
        public string filename;
        public string sender;
        /// <summary>
        /// Read_Details_from_Headers joins addresses as "addr \ addr \ ". Rules may overwrite it
        /// with a redirect target, and Move_to_Badmail rewrites it as a comma list.
        /// </summary>
        public string recipients;
        /// <summary>
        /// Recipients as collected from the headers, before accepted-domain filtering and the
        /// X-POPcon-Targetaddress override; the TO condition of cDisRuleIF matches against this.
        /// </summary>
        public string original_recipients;
        public string Message_ID;
        public string Subject;
        public int retry_counter;
        public DateTime next_retry;
        /// <summary>
        /// Account the message came in on. When it is null, Read_Details_from_Headers filters by
        /// the accepted domains of all the accounts passed to it.
        /// </summary>
        public cPOP3_IMAP_Properties account;

        /// <summary>
        /// Set by Move_to_Badmail and by a drop rule; the copy constructor resets it for the
        /// duplicate.
        /// </summary>
        public bool done = false;
        public bool done_Spamcheck = false;

        public bool Is_Spam = false;


        /// <summary>
        /// IP strings found in header values, in header order and with duplicates kept; each
        /// Read_Details_from_Headers call rebuilds it.
        /// </summary>
        public List<string> IPs_from_Headers;

        public bool is_warning_or_error_mail;
		
        public bool has_been_archived;

        public QueuedEmail()
        {
            this.filename = "";
            this.sender = "";
            this.recipients = "";
            this.original_recipients = "";
            this.retry_counter = 0;
            this.next_retry = DateTime.Now;
            this.account = null;

            this.Message_ID = "";
            this.Subject = "";

            this.done = false;
            this.done_Spamcheck = false;

            this.Is_Spam = false;

            this.IPs_from_Headers = new List<string>();

            this.is_warning_or_error_mail = false;
			
			this.has_been_archived = false;
        }

        /// <summary>
        /// Duplicates the message by copying the source file under a random name in the same
        /// directory, so each object owns its own file and deleting one leaves the other. Retry
        /// state and the done, spam-check and spam flags start fresh. The IP list is a new list
        /// with the same entries, and account is shared by reference.
        /// </summary>
        public QueuedEmail(QueuedEmail copyfrom)
        {
            FileInfo fi = new FileInfo(copyfrom.filename);
            this.filename = fi.DirectoryName + "\\" + Path.GetRandomFileName();
            File.Copy(copyfrom.filename, filename);
            this.sender = copyfrom.sender;
            this.recipients = copyfrom.recipients;
            this.original_recipients = copyfrom.original_recipients;
            this.retry_counter = 0;
            this.next_retry = DateTime.Now;
            this.account = copyfrom.account;

            this.Message_ID = copyfrom.Message_ID;
            this.Subject = copyfrom.Subject;

            this.done = false;
            this.done_Spamcheck = false;

            this.Is_Spam = false;
            this.IPs_from_Headers = new List<string>();
            IPs_from_Headers.AddRange(copyfrom.IPs_from_Headers);
			
            this.is_warning_or_error_mail = copyfrom.is_warning_or_error_mail;
            this.has_been_archived = copyfrom.has_been_archived;
        }

        /// <summary>
        /// Removes the message file and only logs a failure, so no exception leaves this method;
        /// filename itself is left unchanged.
        /// </summary>
        public void Delete_File()
        {
            try
            {
                if (this.filename != "")
                {
                    File.Delete(this.filename);
                }
            }
            catch (Exception ex)
            {
                POPconLogWriter.exceptionlog("Exception while deleting file " + this.filename + ": " + ex.ToString());
            }
        }

        /// <summary>
        /// Marks the message done before anything else, so it counts as finished even if the move
        /// below fails. Returns the new path, or the badmail folder joined with "&lt;error&gt;"
        /// when the move fails; in that case filename still points at the old file.
        /// </summary>
        public string Move_to_Badmail()
        {
            this.done = true;

            string newfilename = "";

            // The badmail folder sits beside the running assembly and is created on demand;
            // CreateDirectory does nothing if the folder already exists.
            string dirpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            dirpath = dirpath + "\\badmail";

            Directory.CreateDirectory(dirpath);

            FileInfo fi = new FileInfo(filename);
            newfilename = get_unique_message_filename(dirpath + "\\" + fi.Name);

            try
            {
                recipients = recipients.Replace("\\", ",").Replace(" ", "");
                if (recipients.Length > 2 && recipients.Substring(recipients.Length - 1, 1) == ",")
                {
                    recipients = recipients.Substring(0, recipients.Length - 1);
                }
                // The target list is written into the file before the move, so when the badmail
                // file is read again Read_Details_from_Headers takes these recipients from
                // X-POPcon-Targetaddress. A failed header update is only logged, and the move
                // still goes ahead.
                Update_Header("X-POPcon-Targetaddress", recipients);

                File.Move(filename, newfilename);
                // Cleared so that a later Delete_File cannot remove the moved file and the object
                // no longer refers to it.
                filename = "";
                return newfilename;
            }
            catch (Exception ex)
            {
                POPconLogWriter.exceptionlog("Exception while moving file " + filename + " to " + newfilename + ": " + ex.ToString());
            }
           
            return dirpath + "\\<error>";
        }

        /// <summary>
        /// Moves the file into the retry folder beside the assembly. Unlike Move_to_Badmail it
        /// leaves done untouched and returns nothing; on failure it only logs, and filename keeps
        /// the old path.
        /// </summary>
        public void Move_to_Retry()
        {
            string newfilename = "";

            string dirpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            dirpath = dirpath + "\\retry";

            Directory.CreateDirectory(dirpath);

            FileInfo fi = new FileInfo(filename);
            newfilename = get_unique_message_filename(dirpath + "\\" + fi.Name);

            try
            {
                File.Move(filename, newfilename);
                filename = "";
            }
            catch (Exception ex)
            {
                POPconLogWriter.exceptionlog("Exception while moving file " + filename + " to " + newfilename + ": " + ex.ToString());
            }
        }

        
        /// <summary>
        /// Returns filename unchanged if no such file exists. Otherwise it builds core-N plus the
        /// extension in the same folder, where core is the name up to its first dot and N is one
        /// above the highest counter among files named core-*.*. Example: with msg.eml, msg-1.eml
        /// and msg-3.eml present, a request for msg.eml yields msg-4.eml.
        /// </summary>
        public static string get_unique_message_filename(string filename)
        {
            // first test if the file exists
            FileInfo fi_existcheck = new FileInfo(filename);
            if (!fi_existcheck.Exists)
            {
                return filename;
            }

            string Directory = fi_existcheck.DirectoryName;
            string newfilename = "";

            string newcore;

            newcore = fi_existcheck.Name; 
            if (newcore.IndexOf(".")>=0)
            {
                newcore = newcore.Substring(0, newcore.IndexOf("."));
            }

            DirectoryInfo parent = new DirectoryInfo(Directory);
            FileInfo[] allfilenamelikemine = parent.GetFiles(newcore + "-*.*");

            int highest_counter = 0;            

            foreach (FileInfo fi in allfilenamelikemine)
            {
                // The counter is taken between the first dash and the next dot. Text that does not
                // parse counts as 0, as happens when the core itself holds a dash, and the loop
                // below then probes upward from 1.
                string counterpart = fi.Name.Substring(fi.Name.IndexOf("-") + 1);
                counterpart = counterpart.Substring(0, counterpart.IndexOf("."));
                int currentcounter = 0;
                Int32.TryParse(counterpart, out currentcounter);
                if (currentcounter > highest_counter)
                {
                    highest_counter = currentcounter;
                }

            }

            // Increments before each probe and repeats while the name is taken, so an existing
            // file is never chosen even when the scanned counters missed it.
            do // 20160421-161947-bad.eml_Invoice_pdf.part~
            {
                highest_counter++;
                // The extension is the part after the last dot, so a.b.eml, whose core is a,
                // becomes a-N.eml.
                newfilename = Directory + "\\" + newcore + "-" + highest_counter.ToString() + fi_existcheck.Extension;
            }
            while ((System.IO.File.Exists(newfilename) == true));

           
            return newfilename;
        }
        
        /// <summary>
        /// Copies the file into the badmail folder and leaves this message, its filename and its
        /// done flag as they were. Returns the copy's path, or the folder joined with
        /// "&lt;error&gt;".
        /// </summary>
        public string Copy_to_Badmail()
        {
            string newfilename = "";

            string dirpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            dirpath = dirpath + "\\badmail";

            Directory.CreateDirectory(dirpath);
            FileInfo fi = new FileInfo(this.filename);
            newfilename = get_unique_message_filename(dirpath + "\\" + fi.Name);

            try
            {
                File.Copy(filename, newfilename);                
                return newfilename;
            }
            catch (Exception ex)
            {
                POPconLogWriter.exceptionlog("Exception while copying file " + filename + " to " + newfilename + ": " + ex.ToString());
            }

            return dirpath + "\\<error>";
        }
        

        /// <summary>
        /// Copies into targetfoldername, creating it if needed, and gives the copy a .eml
        /// extension: a file named abc.tmp is stored as abc.tmp.eml, or as abc-N.eml if that name
        /// is taken. Any failure, including in folder creation, is logged, and the folder joined
        /// with "&lt;error&gt;" is returned.
        /// </summary>
        public string Copy_to_Archive(string targetfoldername)
        {
            string newfilename = "";
            try
            {
                Directory.CreateDirectory(targetfoldername);
                FileInfo fi = new FileInfo(this.filename);
                if (fi.Extension != ".eml")
                {
                    fi = new FileInfo(this.filename + ".eml");
                }
                newfilename = get_unique_message_filename(targetfoldername + "\\" + fi.Name);

                File.Copy(filename, newfilename);
                return newfilename;
            }
            catch (Exception ex)
            {
                POPconLogWriter.exceptionlog("Exception when archiving " + filename + " to " + newfilename + ": " + ex.ToString());
            }

            return targetfoldername + "\\<error>";
        }

        /// <summary>
        /// Moves the file into the toolarge folder beside the assembly and returns the new path.
        /// Done and filename are not changed, so filename still holds the old path after a
        /// successful move.
        /// </summary>
        public string Move_to_Toolarge()
        {
            string newfilename = "";

            string dirpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            dirpath = dirpath + "\\toolarge";

            Directory.CreateDirectory(dirpath);
            FileInfo fi = new FileInfo(this.filename);
            newfilename = get_unique_message_filename(dirpath + "\\" + fi.Name);

            try
            {
                File.Move(filename, newfilename);
                return newfilename;
            }
            catch (Exception ex)
            {
                POPconLogWriter.exceptionlog("Exception while moving file " + filename + " to " + newfilename + ": " + ex.ToString());
            }

            return dirpath + "\\<error>";

        }

        // Update header or block if it does not exist
        public void Update_Header(string headername, string headercontent)
        {   
            // Loads the whole MIME file, adds the header and saves it back over the same path, so
            // every call rewrites the file on disk; an exception is only written to the debug log.
            Chilkat.Mime mimeObj = new Mime();
            bool success = mimeObj.UnlockComponent("CHILKAT-UNLOCK-CODE-PLACEHOLDER");
            try
            {
                mimeObj.LoadMimeFile(filename);
                mimeObj.AddHeaderField(headername, headercontent);
                mimeObj.SaveMime(filename);
            }
            catch
            {
                POPconService.POPconLogWriter.debuglog(string.Format("failed modifying header {0} {1}",headername, headercontent));
            }
        }

        /// <summary>
        /// Parses the header fields of email into this object and then narrows the recipients.
        /// Header_Names and Enabled_Headers are read as parallel arrays, so Enabled_Headers needs
        /// at least as many entries as Header_Names. Order matters: original_recipients is copied
        /// before domain filtering, and an X-POPcon-Targetaddress value replaces the result last,
        /// so that value is neither filtered nor reflected in original_recipients.
        /// </summary>
        public void Read_Details_from_Headers(Chilkat.Email email, string[] Header_Names, bool[] Enabled_Headers, cPOP3_IMAP_Properties[] accounts)
        {
            IPs_from_Headers.Clear();

            // Message ID and subject
            Message_ID = email.GetHeaderField("Message-ID");
            // Thread-Index serves as the identifier when the message has no Message-ID.
            if (Message_ID == "")
            {
                Message_ID = email.GetHeaderField("Thread-Index");
            }
            Subject = email.Subject;

            // from / Sender
            sender = Email_Utilities.ExtractAddressfromEmailString(email.GetHeaderField("From"));
            recipients = "";

            // extract X-POPcon-Targetaddress as recipients (not original recipients)
            string starget = email.GetHeaderField("X-POPcon-Targetaddress");

            // recipients
            for (int i = 0; i < email.NumHeaderFields; i++)
            {
                String HeaderFieldName;
                String HeaderFieldValue;

                // Names are upper-cased once, so both the configured header match and the fixed
                // name checks below ignore case.
                HeaderFieldName = email.GetHeaderFieldName(i).ToUpper();
                HeaderFieldValue = email.GetHeaderFieldValue(i);

                for (int h = 0; h < Header_Names.Length; h++)
                {
                    // Because of the breaks, only the first configured entry with this name is
                    // used, so listing a header twice does not add its addresses twice.
                    // Backslashes inside addresses become slashes because " \ " is the list
                    // separator.
                    if (Header_Names[h].ToUpper() == HeaderFieldName && Enabled_Headers[h] == true)
                    {
                        // Received headers carry the recipient in their "for" clause, so they go
                        // through parse_received_for instead of the address extractor.
                        if (HeaderFieldName == "RECEIVED" )
                        {
                            recipients = recipients + Email_Utilities.parse_received_for(HeaderFieldValue).Replace("\\", "/") + " \\ ";
                            break;
                        }
                        else
                        {
                            recipients = recipients + Email_Utilities.ExtractMultipleAddressesfromEmailString(HeaderFieldValue).Replace("\\","/") + " \\ ";
                            break;
                        }
                    }
                    
                }

                
                // From is tried before the loop. While no sender is known, the earliest of these
                // headers in file order that yields an address fills it.
                if (sender == "")
                {
                    if ((HeaderFieldName == "REPLY-TO") || (HeaderFieldName == "SENDER") || (HeaderFieldName == "ENVELOPE-FROM") || (HeaderFieldName == "RETURN-PATH"))
                    {
                        this.sender = Email_Utilities.ExtractAddressfromEmailString(HeaderFieldValue);
                    }
                }



                
                // Every other header value is scanned for IP addresses, whether or not it is
                // configured for recipients.
                if (
                    HeaderFieldName != "X-ANTIVIR4KEN"
                 && HeaderFieldName != "SUBJECT"
                 && HeaderFieldName != "X-MAILER"
                 && HeaderFieldName != "X-MIMEOLE"
                    ) 
                {
                    // There are some header names which should not be scanned nor stored for relaying decisions, because they
                    // repeatedly found windows client IP addresses:
                    // SUBJECT (client's internal IP may be in there as a Remote Desktop Subject, but then apparently not in Received or X-Originating-IP, so authentication fails
                    // X-ANTIVIR4KEN (alwayse appears not matter which client the IP of the scan-gateway virus scanning server is in there, failing authentication and therefore leading to relay loops
                    // sometimes the submission of banking transactions was not successfuly because of these relay loops because of X-MAILER and X-MIMEOLE headers, see IMail_168_Authentication.txt
                    foreach (string ip in Email_Utilities.Parse_IPs(HeaderFieldValue))
                    {
                        IPs_from_Headers.Add(ip);
                    }
                }
            }

            original_recipients = recipients;
            
            string acceptedDomains = "";
            string farwardAllTo = "";
            // With an account, its own accepted domains and forwarding address apply. Without one,
            // the accepted domains of every account longer than three characters are joined with
            // commas, and no forwarding address is considered.
            if (account != null)
            {
                acceptedDomains = this.account.AcceptedDomains.Trim();
                farwardAllTo = this.account.Forward_all_to;
            }
            else
            {
                foreach(cPOP3_IMAP_Properties act in accounts)
                {
                    if (act.AcceptedDomains.Length > 3)
                    {
                        if(acceptedDomains == "")
                        {
                            acceptedDomains = act.AcceptedDomains.Trim();
                        } else
                        {
                            acceptedDomains = acceptedDomains.Trim() + "," + act.AcceptedDomains.Trim();
                        }
                    }
                }
            }
            
            if (farwardAllTo == "" && acceptedDomains.Length>3)
            {
                string[] accepteddomains_tokens = acceptedDomains.Split(',');
                
                List<string> recip  = Email_Utilities.Parse_Mailaddresses_to_List(recipients).Distinct().ToList();

                recipients = "";

                foreach (string r in recip)
                {
                    string domop = Email_Utilities.ExtractDomain(r).Trim();

                    bool Found = false;
                    foreach(string ad in accepteddomains_tokens)
                    {
                        if (domop.ToLower() == ad.ToLower().Trim())
                        {
                            recipients = recipients + r + " \\ ";
                            Found = true;
                            break;
                        }
                    }

                    if (Found == false)
                    {
                        POPconService.POPconLogWriter.debuglog("removed " + r + " because did not match accepted domains " + acceptedDomains);
                    }
                }
            }
            
            // Overwrite if target adress was found
            if(starget != null && starget != "") 
            {
                // The value, as written by Move_to_Badmail, replaces all recipients found above,
                // so a reprocessed badmail file goes to the same targets.
                recipients = starget;
                POPconService.POPconLogWriter.debuglog("Found X-header for fixed recipients: " + recipients);
            }
        }

        /// <summary>
        /// Returns the filenames of the parts at indices 0 to NumParts-1 of the root part, each
        /// followed by a space, without descending into nested parts. A part without a filename
        /// adds just a space, and an unreadable file gives an empty string.
        /// </summary>
        public string Get_Attachement_Names()
        {
            Chilkat.Mime mimeObj = new Mime();
            bool success = mimeObj.UnlockComponent("CHILKAT-UNLOCK-CODE-PLACEHOLDER");
            try
            {
                mimeObj.LoadMimeFile(filename);
            }
            catch
            {
                POPconService.POPconLogWriter.debuglog("ERROR: Get_Attachement_Names: Could not read file" + filename);
                return "";
            }

            string allnames = "";

            for (int i = 0; i < mimeObj.NumParts; i++)
            {
                Chilkat.Mime part = mimeObj.GetPart(i);
                allnames = allnames + part.Filename + " ";
            }

            return allnames;
        }

        /// <summary>
        /// File size in bytes as stored on disk; this throws if the file does not exist or filename
        /// is empty.
        /// </summary>
        public long GetSize()
        {
            FileInfo info = new FileInfo(this.filename);
            return info.Length;
        }

        /// <summary>
        /// Searches the decoded body of each part returned by GetPart for a case-insensitive
        /// substring and stops at the first hit. Returns false when the file cannot be loaded or
        /// has no parts; an empty findstr matches as soon as one part exists.
        /// </summary>
        public bool Found_String_in_Text(string findstr)
        {
            Chilkat.Mime mimeObj = new Mime();
            bool success = mimeObj.UnlockComponent("CHILKAT-UNLOCK-CODE-PLACEHOLDER");
            try
            {
                mimeObj.LoadMimeFile(filename);
            }
            catch
            {
                POPconService.POPconLogWriter.debuglog("ERROR: Found_String_in_Text: Could not read file" + filename);
                return false;
            }

            for (int i = 0; i < mimeObj.NumParts; i++)
            {
                Chilkat.Mime part = mimeObj.GetPart(i);
                string bod = part.GetBodyDecoded();
                if ((bod.ToLower().IndexOf(findstr.ToLower())) > (-1))
                {
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Matches against each field rendered as "Name: Value", so a search such as "subject:
        /// invoice" can span name and value. Case is ignored, and an unloadable file gives false.
        /// </summary>
        public bool Found_String_in_Header(string findstr)
        {
            Chilkat.Email email = new Email();
            try
            {
                email.LoadEml(filename);
            }
            catch
            {
                POPconService.POPconLogWriter.debuglog("ERROR: Found_String_in_Header: Could not read file" + filename);
                return false;
            }

            for (int i = 0; i < email.NumHeaderFields; i++)
            {
                String HeaderFieldName;
                String HeaderFieldValue;

                HeaderFieldName = email.GetHeaderFieldName(i); 
                HeaderFieldValue = email.GetHeaderFieldValue(i);

                string cont = (HeaderFieldName + ": " + HeaderFieldValue);

                if ((cont.ToLower().IndexOf(findstr.ToLower())) > (-1))
                {
                    return true;
                }

            }

            return false;

        }

        /// <summary>
        /// Builds the new subject from the Subject field read earlier, which this method does not
        /// update. Calling it twice therefore writes the tag plus the original subject, not two
        /// tags.
        /// </summary>
        public void Insert_Tag_in_Subject(string tag)
        {
            Update_Header("Subject", tag + Subject);
        }


    }
}
