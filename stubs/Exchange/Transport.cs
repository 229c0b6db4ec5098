// Stand-in for Exchange's transport API (Microsoft.Exchange.Data.Transport), written for this repository:
// Exchange is the host program and is not rebuilt. Only the members that the agents call, plus what a
// host (the example, the tests) needs to set them up and to see what the agents did. MimeKit holds the mail.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// Complete and Resume only set flags here for the host to read. In Exchange, Complete tells
    /// the transport that the agent has finished its asynchronous work, and processing of the held
    /// event then goes on.
    /// </summary>
    public class SmtpServer
    {
        public SmtpServer(IEnumerable<IPAddress> allowList, IEnumerable<IPAddress> denyList)
        {
            IPPermission = new IPPermission(allowList, denyList);
        }

        public IPPermission IPPermission { get; private set; }
    }

    public class IPPermission
    {
        private readonly Dictionary<IPAddress, Smtp.PermissionCheckResults> results = new Dictionary<IPAddress, Smtp.PermissionCheckResults>();

        internal IPPermission(IEnumerable<IPAddress> allowList, IEnumerable<IPAddress> denyList)
        {
            foreach (IPAddress address in allowList)
            {
                results[address] = Smtp.PermissionCheckResults.Allowed;
            }
            foreach (IPAddress address in denyList)
            {
                results[address] = Smtp.PermissionCheckResults.DenyAccess;
            }
        }

        // For the host: gives an address a result of its own, such as AdministratorDeny or MachineDeny.
        public void Set(IPAddress address, Smtp.PermissionCheckResults result)
        {
            results[address] = result;
        }

        public Smtp.PermissionCheckResults Check(IPAddress address)
        {
            Smtp.PermissionCheckResults result;
            return results.TryGetValue(address, out result) ? result : Smtp.PermissionCheckResults.Undefined;
        }
    }

    public class AgentAsyncContext
    {
        public bool Resumed { get; private set; }
        public bool Completed { get; private set; }

        public void Resume()
        {
            Resumed = true;
        }

        public void Complete()
        {
            Completed = true;
        }
    }

    public struct SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, string statusText)
        {
            StatusCode = statusCode;
            EnhancedStatusCode = enhancedStatusCode;
            StatusText = statusText;
        }

        public string StatusCode { get; private set; }
        public string EnhancedStatusCode { get; private set; }
        public string StatusText { get; private set; }

        public override string ToString()
        {
            return StatusCode + " " + EnhancedStatusCode + " " + StatusText.TrimEnd();
        }
    }

    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public string DomainPart
        {
            get { return address.Substring(address.LastIndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return address;
        }
    }

    public class EnvelopeRecipient
    {
        public EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
        }

        public RoutingAddress Address { get; private set; }
    }

    public class EnvelopeRecipientCollection : List<EnvelopeRecipient>
    {
        public bool CanAdd
        {
            get { return true; }
        }

        public void Add(RoutingAddress address)
        {
            Add(new EnvelopeRecipient(address));
        }
    }

    // A mail as the host received it: made from an .eml file; the envelope takes the sender from From,
    // the recipients from To and Cc, and the EHLO domain from the sender's domain.
    public class MailItem
    {
        private MimeKit.MimeMessage mime;

        /// <summary>
        /// The envelope here is built from the mail's headers. In Exchange it comes from the SMTP
        /// session, and MAIL FROM and RCPT TO there need not match From, To and Cc.
        /// </summary>
        public MailItem(string emlPath)
        {
            using (Stream stream = File.OpenRead(emlPath))
            {
                Load(stream);
            }
            EnvelopeId = Path.GetFileNameWithoutExtension(emlPath);
            DateTimeReceived = DateTime.Now;
            FromAddress = new RoutingAddress(Message.From.SmtpAddress);
            OriginatingDomain = FromAddress.DomainPart;
            Recipients = new EnvelopeRecipientCollection();
            foreach (MimeKit.MailboxAddress mailbox in mime.To.Mailboxes.Concat(mime.Cc.Mailboxes))
            {
                Recipients.Add(new RoutingAddress(mailbox.Address));
            }
        }

        public string EnvelopeId { get; private set; }
        public string OriginatingDomain { get; private set; }
        public DateTime DateTimeReceived { get; private set; }
        public RoutingAddress FromAddress { get; private set; }
        public EnvelopeRecipientCollection Recipients { get; private set; }
        public EmailMessage Message { get; private set; }

        private void Load(Stream stream)
        {
            mime = MimeKit.MimeMessage.Load(stream);
            Message = new EmailMessage(mime);
        }

        public Stream GetMimeReadStream()
        {
            MemoryStream stream = new MemoryStream();
            mime.WriteTo(stream);
            stream.Position = 0;
            return stream;
        }

        public Stream GetMimeWriteStream()
        {
            return new MimeWriteStream(this);
        }

        // What is written becomes the mail once the stream is closed.
        private class MimeWriteStream : MemoryStream
        {
            private MailItem owner;

            public MimeWriteStream(MailItem owner)
            {
                this.owner = owner;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && owner != null)
                {
                    Position = 0;
                    owner.Load(this);
                    owner = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
