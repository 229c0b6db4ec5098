// Stand-in for Exchange's SMTP receive API (Microsoft.Exchange.Data.Transport.Smtp), written for this
// repository: Exchange is the host program and is not rebuilt. The host raises OnConnect through
// RaiseConnect, and reads back from the event sources and the async context what the agent did.
using System.Net;
using System.Threading;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public enum PermissionCheckResults
    {
        Undefined,
        Allowed,
        DenyAccess,
        AdministratorDeny,
        MachineDeny
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }

    public delegate void ConnectEventHandler(ConnectEventSource source, ConnectEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        public event ConnectEventHandler OnConnect;

        // The context last handed to the agent, for the host to see whether it was completed.
        public AgentAsyncContext AsyncContext { get; private set; }

        protected AgentAsyncContext GetAgentAsyncContext()
        {
            AsyncContext = new AgentAsyncContext();
            return AsyncContext;
        }

        public void RaiseConnect(ConnectEventSource source, ConnectEventArgs e)
        {
            if (OnConnect != null)
            {
                OnConnect(source, e);
            }
        }
    }

    public class SmtpSession
    {
        private static long lastSessionId;

        public SmtpSession(IPAddress lastExternalIPAddress, bool isExternalConnection)
        {
            SessionId = Interlocked.Increment(ref lastSessionId);
            LastExternalIPAddress = lastExternalIPAddress;
            IsExternalConnection = isExternalConnection;
        }

        public long SessionId { get; private set; }
        public bool IsExternalConnection { get; private set; }
        public IPAddress LastExternalIPAddress { get; private set; }
    }

    public class ConnectEventArgs
    {
        public ConnectEventArgs(SmtpSession smtpSession)
        {
            SmtpSession = smtpSession;
        }

        public SmtpSession SmtpSession { get; private set; }
    }

    // What the agent did to a connection or a message, for the host to see.
    public abstract class ReceiveEventSource
    {
        public bool Disconnected { get; private set; }
        public SmtpResponse? Rejected { get; protected set; }

        public void Disconnect()
        {
            Disconnected = true;
        }
    }

    public class ConnectEventSource : ReceiveEventSource
    {
        public void RejectConnection(SmtpResponse response)
        {
            Rejected = response;
        }
    }

    public class ReceiveMessageEventSource : ReceiveEventSource
    {
        public void RejectMessage(SmtpResponse response)
        {
            Rejected = response;
        }
    }
}
