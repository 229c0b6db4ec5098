// Stand-in for Exchange's message and MIME API (Microsoft.Exchange.Data.Transport.Email and
// Microsoft.Exchange.Data.Mime), written for this repository: Exchange is the host program and is not
// rebuilt. MimeKit parses the mail; the header list of the root part is MimeKit's own.
using System;
using System.Linq;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        private readonly MimeKit.MimeMessage mime;

        internal EmailMessage(MimeKit.MimeMessage mime)
        {
            this.mime = mime;
            MimeDocument = new MimeDocument(new MimePart(new HeaderList(mime.Headers)));
        }

        public MimeDocument MimeDocument { get; private set; }

        public MimePart RootPart
        {
            get { return MimeDocument.RootPart; }
        }

        public string Subject
        {
            get { return mime.Subject; }
        }

        public EmailRecipient From
        {
            get { return new EmailRecipient(mime.From.Mailboxes.FirstOrDefault()); }
        }

        // The Sender header; null where the mail has none.
        public EmailRecipient Sender
        {
            get { return mime.Sender == null ? null : new EmailRecipient(mime.Sender); }
        }
    }

    public class EmailRecipient
    {
        internal EmailRecipient(MimeKit.MailboxAddress mailbox)
        {
            SmtpAddress = mailbox == null ? "" : mailbox.Address;
        }

        public string SmtpAddress { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        internal MimeDocument(MimePart rootPart)
        {
            RootPart = rootPart;
        }

        public MimePart RootPart { get; private set; }
    }

    public class MimePart
    {
        internal MimePart(HeaderList headers)
        {
            Headers = headers;
        }

        public HeaderList Headers { get; private set; }
    }

    public class HeaderList
    {
        private readonly MimeKit.HeaderList headers;

        internal HeaderList(MimeKit.HeaderList headers)
        {
            this.headers = headers;
        }

        public Header FindFirst(string name)
        {
            MimeKit.Header header = headers.FirstOrDefault(h => h.Field.Equals(name, StringComparison.OrdinalIgnoreCase));
            return header == null ? null : new Header(header);
        }

        public void AppendChild(Header header)
        {
            headers.Add(header.header);
        }
    }

    // A value may come with the line break that ends it; the header block writes its own.
    public class Header
    {
        internal readonly MimeKit.Header header;

        internal Header(MimeKit.Header header)
        {
            this.header = header;
        }

        public static Header Create(string name)
        {
            return new TextHeader(name, "");
        }

        public string Value
        {
            get { return header.Value; }
            set { header.Value = value.Trim(); }
        }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value)
            : base(new MimeKit.Header(name, value.Trim()))
        {
        }
    }

    public class AsciiTextHeader : Header
    {
        public AsciiTextHeader(string name, string value)
            : base(new MimeKit.Header(name, value.Trim()))
        {
        }
    }
}
