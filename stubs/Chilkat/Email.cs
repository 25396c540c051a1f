// Stand-in for the Chilkat library (a commercial MIME component that no registry serves):
// only the members that POPcon calls, handing the MIME work on to MimeKit.
using MimeKit;

namespace Chilkat
{
    public class Email
    {
        // the message's own header block, in the order of the file
        private HeaderList headers = new HeaderList();

        // throws where the file can't be read
        public void LoadEml(string filename)
        {
            headers = HeaderList.Load(filename);
        }

        // "" where the header is absent
        public string GetHeaderField(string name)
        {
            return headers[name] ?? "";
        }

        public string Subject
        {
            get { return GetHeaderField("Subject"); }
        }

        public int NumHeaderFields
        {
            get { return headers.Count; }
        }

        public string GetHeaderFieldName(int index)
        {
            return headers[index].Field;
        }

        public string GetHeaderFieldValue(int index)
        {
            return headers[index].Value;
        }
    }
}
