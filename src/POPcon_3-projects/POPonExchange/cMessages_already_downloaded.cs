/*
 * Keeps the list of messages already downloaded for one account and stores it as XML in
 * uids_<AccountID>.dat beside the running assembly, so each account has its own file.
 * Read_from_file replaces the in-memory list from that file through a filtered temporary copy.
 * Write_to_file normalizes and re-encodes the text fields before serializing the list back. Both
 * methods catch and log errors in reading, parsing and writing, and log a note when they run
 * longer than five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;

namespace POPcon
{
    public class cMessages_already_downloaded
    {
        public string AccountID;
        public List<cMessage_already_downloaded> msgs;

        /// <summary>
        /// Only reachable inside the class, so other code has to pass an account ID.
        /// </summary>
        private cMessages_already_downloaded()
        {
            AccountID = "not initialized";
            msgs = new List<cMessage_already_downloaded>();
        }

        public cMessages_already_downloaded(string theAccountID)
        {
            AccountID = theAccountID;
            msgs = new List<cMessage_already_downloaded>();
        }

        /// <summary>
        /// Same as the version in cMessage_already_downloaded, but it also maps null to an empty
        /// string.
        /// </summary>
        private string only_ASCII(string inp)
        {
            if(inp == null) return "";
            return System.Text.RegularExpressions.Regex.Replace(" "+inp, @"^[\w\.@\-\+=|\\<>#$*;_%^&{}\[\]:,\?/()~!`]", "").Trim();
        }


        /// <summary>
        /// Applies the same null-to-empty and only_ASCII steps as
        /// cMessage_already_downloaded.Normalize to every record.
        /// </summary>
        public void Normalize()
        {
            foreach (cMessage_already_downloaded m in this.msgs)
            {
                if(m.from == null) m.from = "";
                if(m.to == null) m.to = "";
                if(m.subject == null) m.subject = "";

                m.from = only_ASCII(m.from);
                m.to = only_ASCII(m.to);
                m.subject = only_ASCII(m.subject);
            }
        }

        public void Read_from_file()
        {
            DateTime starttime = DateTime.Now;

            // The .filtered copy is removed first, so a leftover from an earlier failed run is not
            // read.
            string filename = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\uids_" + AccountID + ".dat";
            string filename2 = filename + ".filtered";
            if (File.Exists(filename2))
            {
                File.Delete(filename2);
            }
            try
            {   
                // Without a file the list becomes empty and nothing else happens; an existing file
                // that cannot be read leaves the current list as it was.
                if (!File.Exists(filename))
                {
                    this.msgs = new List<cMessage_already_downloaded>();
                    return;
                }

                StreamWriter writer = new StreamWriter(filename2);

                using (StreamReader sr = new StreamReader(filename))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Each "&#x" is replaced by "?", so hexadecimal character references in
                        // the stored XML reach the deserializer as plain text and are not turned
                        // into characters.
                        writer.WriteLine(line.Replace("&#x", "?"));
                    }
                }
                writer.Close();
            }
            catch (Exception ex)
            {
                POPconService.POPconLogWriter.exceptionlog("cMessages_already_download.Read_from_file - filtering exception: " + ex.ToString());
                // A failure while filtering leaves msgs unchanged and skips the timing note.
                return;
            }

            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(List<cMessage_already_downloaded>));
                using (TextReader textReader = new StreamReader(filename2))
                {
                    // Replaces msgs only on success. If deserialization throws, the old list
                    // stays, and the .filtered file is kept until the next call deletes it.
                    this.msgs = (List<cMessage_already_downloaded>)deserializer.Deserialize(textReader);
                }
                POPconService.POPconLogWriter.debuglog("cMessages_already_download.Read_from_file - read " + this.msgs.Count.ToString() + " messages (for " + AccountID + ")");

                if (File.Exists(filename2))
                {
                    File.Delete(filename2);
                }
            }
            catch (Exception ex)
            {
                POPconService.POPconLogWriter.exceptionlog("Exception in cMessages_already_download.Read_from_file (for " + AccountID + "): " + ex.ToString());
            }

            // Elapsed time is truncated to whole seconds, so only runs of six seconds or more are
            // logged.
            int seconds_used = (int)(DateTime.Now - starttime).TotalSeconds;
            if (seconds_used > 5)
            {
                POPconService.POPconLogWriter.debuglog("Slow cMessages_already_download.Read_from_file (for " + AccountID + "): " + seconds_used.ToString() + " seconds");
            }
        }

        /// <summary>
        /// Rewrites the records before saving, so the in-memory list changes too. Text fields are
        /// normalized, then each is converted to bytes in the system default encoding and read back
        /// as UTF-8. If a conversion throws, from, to or subject becomes "[non-Ascii]" while a UID
        /// keeps its value, and the record is logged.
        /// </summary>
        public void Write_to_file()
        {
            DateTime starttime = DateTime.Now;
            POPconService.POPconLogWriter.debuglog("cMessages_already_download.Write_to_file - writing " + this.msgs.Count.ToString() + " messages (for " + AccountID + ")");

            string filename = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\uids_" + AccountID + ".dat";
            try
            {
                POPconService.POPconLogWriter.debuglog("normalizing...");
                Normalize();
                POPconService.POPconLogWriter.debuglog("testing normalisation...");

                foreach (cMessage_already_downloaded m in this.msgs)
                {
                    try
                    {
                        m.UID = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(m.UID));
                    }
                    catch (Exception ex)
                    {
                        POPconService.POPconLogWriter.exceptionlog("Exception in cMessages_already_download.Write_to_file (for " + AccountID + "): " + ex.ToString());
                        POPconService.POPconLogWriter.exceptionlog("UID: " + m.UID);
                        POPconService.POPconLogWriter.exceptionlog("From: " + m.from);
                        POPconService.POPconLogWriter.exceptionlog("To: " + m.to);
                        POPconService.POPconLogWriter.exceptionlog("Subject: " + m.subject);
                    }

                    try
                    {
                        m.from = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(m.from));
                    }
                    catch (Exception ex)
                    {
                        m.from = "[non-Ascii]";
                        POPconService.POPconLogWriter.exceptionlog("Exception in cMessages_already_download.Write_to_file (for " + AccountID + "): " + ex.ToString());
                        POPconService.POPconLogWriter.exceptionlog("UID: " + m.UID);
                        POPconService.POPconLogWriter.exceptionlog("From: " + m.from);
                        POPconService.POPconLogWriter.exceptionlog("To: " + m.to);
                        POPconService.POPconLogWriter.exceptionlog("Subject: " + m.subject);
                    }

                    try
                    {
                        m.to = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(m.to));
                    }
                    catch (Exception ex)
                    {
                        m.to = "[non-Ascii]";
                        POPconService.POPconLogWriter.exceptionlog("Exception in cMessages_already_download.Write_to_file (for " + AccountID + "): " + ex.ToString());
                        POPconService.POPconLogWriter.exceptionlog("UID: " + m.UID);
                        POPconService.POPconLogWriter.exceptionlog("From: " + m.from);
                        POPconService.POPconLogWriter.exceptionlog("To: " + m.to);
                        POPconService.POPconLogWriter.exceptionlog("Subject: " + m.subject);
                    }

                    try
                    {
                        m.subject = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(m.subject));
                    }
                    catch (Exception ex)
                    {
                        m.subject = "[non-Ascii]";
                        POPconService.POPconLogWriter.exceptionlog("Exception in cMessages_already_download.Write_to_file (for " + AccountID + "): " + ex.ToString());
                        POPconService.POPconLogWriter.exceptionlog("UID: " + m.UID);
                        POPconService.POPconLogWriter.exceptionlog("From: " + m.from);
                        POPconService.POPconLogWriter.exceptionlog("To: " + m.to);
                        POPconService.POPconLogWriter.exceptionlog("Subject: " + m.subject);
                    }
                }

                XmlSerializer serializer = new XmlSerializer(typeof(List<cMessage_already_downloaded>));
                // The XML is built in memory and written with one WriteAllBytes call, so a
                // serialization error leaves the existing file untouched.
                MemoryStream buffer = new MemoryStream();
                TextWriter textWriter = new StreamWriter(buffer);
                serializer.Serialize(textWriter, this.msgs);
                // Closing the writer flushes its buffered text into the memory stream, and ToArray
                // still works on the closed stream.
                textWriter.Close();
                File.WriteAllBytes(filename, buffer.ToArray());
            }
            catch (Exception ex)
            {
                POPconService.POPconLogWriter.exceptionlog("Exception in cMessages_already_download.Write_to_file (for " + AccountID + "): " + ex.ToString());
            }
            int seconds_used = (int)(DateTime.Now - starttime).TotalSeconds;
            if (seconds_used > 5)
            {
                POPconService.POPconLogWriter.debuglog("Slow cMessages_already_download.Write_to_file (for " + AccountID + "): " + seconds_used.ToString() + " seconds");
            }
        }
    }
}
