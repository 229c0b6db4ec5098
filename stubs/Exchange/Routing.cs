// Stand-in for Exchange's routing API (Microsoft.Exchange.Data.Transport.Routing), written for this
// repository: Exchange is the host program and is not rebuilt. It keeps what was done to the mail.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class CategorizedMessageEventSource
    {
        public bool Deleted { get; private set; }

        public void Delete()
        {
            Deleted = true;
        }
    }
}
