/*
 * Test helpers that turn message text into files and QueuedEmail objects the way the service does.
 * Write puts each file in a fresh random temp folder with CRLF line ends. Queue loads the headers
 * and reads the details with the same headers and flags as the example program. Account builds an
 * account, and Beside_Assembly finds files next to the assembly that holds QueuedEmail.
 */
using System.IO;
using POPcon;

namespace BackEnd.Tests
{
    // writes the messages that the tests run on, and reads them in as the service does
    static class Mail
    {
        /// <summary>
        /// The recipients span example.com, elsewhere.net and a Cc; the IPs appear in Received,
        /// Subject and X-Mailer; INVOICE appears in the body. The tests rely on each of these.
        /// </summary>
        public const string Plain =
            "Received: from mx.other.org ([192.0.2.10]) by mail.example.com for <bob@example.com>; Mon, 7 Dec 2026 10:00:00 +0000\n" +
            "From: Ann <ann@other.org>\n" +
            "To: Bob <bob@example.com>, carol@elsewhere.net\n" +
            "Cc: dave@example.com\n" +
            "Subject: Invoice from 10.1.1.1\n" +
            "X-Mailer: Mailer 10.2.2.2\n" +
            "Message-ID: <one@other.org>\n" +
            "\n" +
            "Please pay the INVOICE.\n";

        /// <summary>
        /// One text part and one base64 attachment named menu.pdf, with the boundary declared in
        /// the top Content-Type.
        /// </summary>
        public const string Multipart =
            "From: eve@other.org\n" +
            "To: bob@example.com\n" +
            "Subject: Lunch\n" +
            "MIME-Version: 1.0\n" +
            "Content-Type: multipart/mixed; boundary=\"XYZ\"\n" +
            "\n" +
            "--XYZ\n" +
            "Content-Type: text/plain\n" +
            "\n" +
            "See the Menu attached.\n" +
            "--XYZ\n" +
            "Content-Type: application/pdf\n" +
            "Content-Disposition: attachment; filename=\"menu.pdf\"\n" +
            "Content-Transfer-Encoding: base64\n" +
            "\n" +
            "JVBERi0xLjQK\n" +
            "--XYZ--\n";

        public static string Write(string text, string name)
        {
            // Each call gets its own folder, so the same name, such as "msg.eml", can be reused
            // without clashing and keeps its exact file name.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string filename = Path.Combine(dir, name);
            // The constants use "\n" only; each becomes "\r\n", so the files carry the CRLF line
            // ends of mail files.
            File.WriteAllText(filename, text.Replace("\n", "\r\n"));
            return filename;
        }

        /// <summary>
        /// The account is the one the message came from, and may be null; accounts is the list
        /// handed to Read_Details_from_Headers and may be empty.
        /// </summary>
        public static QueuedEmail Queue(string text, cPOP3_IMAP_Properties account, params cPOP3_IMAP_Properties[] accounts)
        {
            QueuedEmail msg = new QueuedEmail();
            msg.filename = Write(text, "msg.eml");
            msg.account = account;
            Chilkat.Email email = new Chilkat.Email();
            email.LoadEml(msg.filename);
            msg.Read_Details_from_Headers(email, new string[] { "To", "Cc", "Received" }, new bool[] { true, true, true }, accounts);
            return msg;
        }

        public static cPOP3_IMAP_Properties Account(string AcceptedDomains, string Forward_all_to)
        {
            cPOP3_IMAP_Properties account = new cPOP3_IMAP_Properties();
            account.AcceptedDomains = AcceptedDomains;
            account.Forward_all_to = Forward_all_to;
            return account;
        }

        public static string Beside_Assembly(string name)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(QueuedEmail).Assembly.Location), name);
        }
    }
}
