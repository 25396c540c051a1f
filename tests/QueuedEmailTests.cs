/*
 * Tests that run QueuedEmail on files from Mail. They cover how sender, Message-ID, recipients and
 * IPs come out of the headers, how files move between folders, how headers are edited and
 * searched, and how a missing file is logged. Every test writes its own files to fresh temp
 * folders, so tests share no message files.
 */
using System;
using System.IO;
using System.Linq;
using POPcon;
using Xunit;

namespace BackEnd.Tests
{
    public class QueuedEmailTests
    {
        [Fact]
        public void Read_Details_from_Headers_keeps_the_recipients_of_the_accepted_domains()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, Mail.Account("example.com", ""));

            Assert.Equal("ann@other.org", msg.sender);
            // Message_ID keeps its angle brackets as in the header.
            Assert.Equal("<one@other.org>", msg.Message_ID);
            Assert.Equal("Invoice from 10.1.1.1", msg.Subject);
            Assert.Equal("bob@example.com \\ dave@example.com \\ ", msg.recipients);
            Assert.Contains("carol@elsewhere.net", msg.original_recipients);
            // Only the Received address counts; the IPs in Subject and X-Mailer are not expected
            // in the list.
            Assert.Equal(new[] { "192.0.2.10" }, msg.IPs_from_Headers);
        }

        [Fact]
        public void Read_Details_from_Headers_falls_back_to_Reply_To_and_Thread_Index()
        {
            // There is no From and no Message-ID, and both the account and the account list are
            // empty.
            QueuedEmail msg = Mail.Queue("Reply-To: <ann@other.org>\nThread-Index: AQHXYZ\nTo: bob@example.com\n\nHi\n", null);

            Assert.Equal("ann@other.org", msg.sender);
            Assert.Equal("AQHXYZ", msg.Message_ID);
        }

        [Fact]
        public void Without_an_account_the_accepted_domains_of_all_accounts_count()
        {
            // With no account, the accepted domains of every listed account apply; the account
            // with empty domains adds none. To addresses come before the Cc address.
            QueuedEmail msg = Mail.Queue(Mail.Plain, null, Mail.Account("example.com", ""), Mail.Account("elsewhere.net", ""), Mail.Account("", ""));

            Assert.Equal("bob@example.com \\ carol@elsewhere.net \\ dave@example.com \\ ", msg.recipients);
        }

        [Fact]
        public void An_account_that_forwards_all_keeps_every_recipient()
        {
            // A non-empty Forward_all_to keeps every recipient, the other domains included.
            QueuedEmail msg = Mail.Queue(Mail.Plain, Mail.Account("example.com", "all@example.com"));

            Assert.Equal(msg.original_recipients, msg.recipients);
            Assert.Contains("carol@elsewhere.net", msg.recipients);
        }

        [Fact]
        public void X_POPcon_Targetaddress_overrides_the_recipients()
        {
            // The header is put first; recipients become exactly its value, with no " \ "
            // separator.
            QueuedEmail msg = Mail.Queue("X-POPcon-Targetaddress: fixed@example.com\n" + Mail.Plain, Mail.Account("example.com", ""));

            Assert.Equal("fixed@example.com", msg.recipients);
            Assert.Contains("bob@example.com", msg.original_recipients);
        }

        [Fact]
        public void Messages_are_moved_and_copied_into_their_folders()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, Mail.Account("example.com", ""));
            string original = msg.filename;

            // A copy gets its own file with the same content, so the later move of msg leaves
            // second's file in place.
            QueuedEmail second = new QueuedEmail(msg);
            Assert.NotEqual(original, second.filename);
            Assert.Equal(File.ReadAllText(original), File.ReadAllText(second.filename));

            // Archiving and copying must come before Move_to_Badmail, which clears filename.
            string archived = msg.Copy_to_Archive(Path.GetDirectoryName(original) + "/archive");
            Assert.EndsWith("msg.eml", archived);
            Assert.True(File.Exists(archived));

            string copied = msg.Copy_to_Badmail();
            Assert.True(File.Exists(copied) && File.Exists(original));

            string bad = msg.Move_to_Badmail();
            Assert.Contains("badmail", bad);
            Assert.Equal("", msg.filename);
            Assert.False(File.Exists(original));
            // The " \ "-separated recipients are written back as one header joined by commas with
            // no spaces.
            Assert.Contains("X-POPcon-Targetaddress: bob@example.com,dave@example.com\r\n", File.ReadAllText(bad));

            string toolarge = second.Move_to_Toolarge();
            Assert.Contains("toolarge", toolarge);
            Assert.True(File.Exists(toolarge));

            QueuedEmail third = Mail.Queue(Mail.Plain, null);
            third.Move_to_Retry();
            Assert.Equal("", third.filename);

            QueuedEmail fourth = Mail.Queue(Mail.Plain, null);
            fourth.Delete_File();
            // Delete_File is checked only by the file being gone, not by filename being cleared.
            Assert.False(File.Exists(fourth.filename));
        }

        [Fact]
        public void A_name_already_taken_in_badmail_gets_a_counter()
        {
            QueuedEmail msg = new QueuedEmail();
            // A GUID name keeps files from earlier runs out of the way, since the counter depends
            // on names already in the badmail folder.
            string name = Guid.NewGuid().ToString("N");
            msg.filename = Mail.Write(Mail.Plain, name + ".eml");

            string first = msg.Copy_to_Badmail();
            string second = msg.Copy_to_Badmail();
            string third = msg.Copy_to_Badmail();

            // The first copy keeps its name, and later ones get -1 and -2 before the extension.
            Assert.EndsWith(name + ".eml", first);
            Assert.EndsWith(name + "-1.eml", second);
            Assert.EndsWith(name + "-2.eml", third);
        }

        [Fact]
        public void Update_Header_replaces_a_header_or_adds_it()
        {
            QueuedEmail msg = Mail.Queue(Mail.Plain, null);

            msg.Insert_Tag_in_Subject("[SPAM] ");
            msg.Update_Header("X-Checked", "yes");

            string[] lines = File.ReadAllLines(msg.filename);
            // Exactly one Subject line remains, with the tag in front of the old subject.
            Assert.Equal(new[] { "Subject: [SPAM] Invoice from 10.1.1.1" }, lines.Where(l => l.StartsWith("Subject:")).ToArray());
            // Header search ignores case, so "x-checked: YES" finds "X-Checked: yes".
            Assert.True(msg.Found_String_in_Header("x-checked: YES"));
            Assert.Contains("Please pay the INVOICE.", lines);
        }

        [Fact]
        public void A_message_is_looked_into()
        {
            QueuedEmail msg = Mail.Queue(Mail.Multipart, null);

            Assert.Contains("menu.pdf", msg.Get_Attachement_Names());
            // Text search ignores case ("the menu" finds "See the Menu"); the header search looks
            // only at headers, so the body phrase is not found there.
            Assert.True(msg.Found_String_in_Text("the menu"));
            Assert.False(msg.Found_String_in_Text("invoice"));
            Assert.True(msg.Found_String_in_Header("Subject: lunch"));
            Assert.False(msg.Found_String_in_Header("the menu"));
            Assert.Equal(new FileInfo(msg.filename).Length, msg.GetSize());
        }

        [Fact]
        public void A_missing_file_is_logged_not_thrown()
        {
            // The file is never created, and each call below logs and returns an empty or false
            // result instead of throwing.
            QueuedEmail msg = new QueuedEmail();
            msg.filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".eml");

            msg.Update_Header("Subject", "x");
            Assert.Equal("", msg.Get_Attachement_Names());
            Assert.False(msg.Found_String_in_Text("x"));
            Assert.False(msg.Found_String_in_Header("x"));

            // Update_Header does not create the missing file.
            Assert.False(File.Exists(msg.filename));
            // The log line joins the text and the path with no space between them.
            Assert.Contains("Could not read file" + msg.filename, File.ReadAllText(Mail.Beside_Assembly("debug.log")));
        }
    }
}
