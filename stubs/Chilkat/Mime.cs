// Stand-in for the Chilkat library (a commercial MIME component that no registry serves):
// only the members that POPcon calls, handing the MIME work on to MimeKit.
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class Mime
    {
        private MimeMessage message;
        private MimeEntity entity;

        // every leaf part of the message: its text bodies and its attachments
        private List<MimeEntity> parts = new List<MimeEntity>();

        public Mime()
        {
        }

        private Mime(MimeEntity part)
        {
            this.entity = part;
        }

        // no licence is held here: the component stays locked, and the callers go on regardless
        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }

        // throws where the file can't be read, so that nothing is saved over it
        public void LoadMimeFile(string filename)
        {
            message = MimeMessage.Load(filename);
            entity = message.Body;
            parts = message.BodyParts.ToList();
        }

        // replaces the header of that name, or adds it where there is none
        public void AddHeaderField(string name, string value)
        {
            message.Headers.Replace(name, value);
        }

        public void SaveMime(string filename)
        {
            // mail files keep CRLF line ends, on every system
            FormatOptions options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            message.WriteTo(options, filename);
        }

        public int NumParts
        {
            get { return parts.Count; }
        }

        public Mime GetPart(int index)
        {
            return new Mime(parts[index]);
        }

        public string Filename
        {
            get
            {
                MimePart part = entity as MimePart;
                return (part == null || part.FileName == null) ? "" : part.FileName;
            }
        }

        public string GetBodyDecoded()
        {
            TextPart text = entity as TextPart;
            return text == null ? "" : text.Text;
        }
    }
}
