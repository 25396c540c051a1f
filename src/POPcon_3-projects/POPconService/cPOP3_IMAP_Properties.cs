namespace POPcon
{
    // the account that a message came from
    public class cPOP3_IMAP_Properties
    {
        public string AcceptedDomains;
        public string Forward_all_to;

        public cPOP3_IMAP_Properties()
        {
            // The fields start as "" rather than null, so callers can compare them without a null
            // check.
            this.AcceptedDomains = "";
            this.Forward_all_to = "";
        }
    }
}
