/*
 * Tests that records of downloaded messages are saved to and read back from a file per account,
 * and that the two log writers add time-stamped lines to their own files. Each test uses a fresh
 * GUID as the account or log text, so earlier runs cannot affect it.
 */
using System;
using System.IO;
using POPcon;
using POPconService;
using Xunit;

namespace BackEnd.Tests
{
    public class cMessages_already_downloadedTests
    {
        [Fact]
        public void Downloaded_messages_are_remembered_per_account()
        {
            // A new account name has no data file yet, so the first read must give an empty list.
            string account = Guid.NewGuid().ToString("N");
            cMessages_already_downloaded none = new cMessages_already_downloaded(account);
            none.Read_from_file();
            Assert.Empty(none.msgs);

            cMessage_already_downloaded m = new cMessage_already_downloaded();
            m.UID = "<one@other.org>";
            m.from = "  ann@other.org ";
            m.to = null;
            m.subject = "Invoice";
            none.msgs.Add(m);
            none.Write_to_file();
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(cMessages_already_downloaded).Assembly.Location), "uids_" + account + ".dat")));

            cMessages_already_downloaded read = new cMessages_already_downloaded(account);
            read.Read_from_file();
            Assert.Single(read.msgs);
            Assert.Equal("<one@other.org>", read.msgs[0].UID);
            // The read-back record is expected to have its sender trimmed and its null recipient
            // turned into an empty string.
            Assert.Equal("ann@other.org", read.msgs[0].from);
            Assert.Equal("", read.msgs[0].to);
            Assert.Equal("Invoice", read.msgs[0].subject);

            // After a write that fails partway, the file must still hold only the one earlier
            // record.
            read.msgs.Add(new Not_storable());
            read.Write_to_file();
            cMessages_already_downloaded kept = new cMessages_already_downloaded(account);
            kept.Read_from_file();
            Assert.Single(kept.msgs);
        }

        // a list entry that the serializer refuses, so that writing the list fails partway
        public class Not_storable : cMessage_already_downloaded
        {
        }

        [Fact]
        public void Log_lines_are_time_stamped_in_their_files()
        {
            // The unique text lets each pattern find this run's line even when the logs already
            // hold older lines.
            string message = Guid.NewGuid().ToString("N");
            POPconLogWriter.debuglog("debug " + message);
            POPconLogWriter.exceptionlog("exception " + message);

            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d debug " + message, File.ReadAllText(Mail.Beside_Assembly("debug.log")));
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d exception " + message, File.ReadAllText(Mail.Beside_Assembly("exception.log")));
        }
    }
}
