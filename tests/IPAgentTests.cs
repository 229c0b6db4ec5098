/*
 * Raises OnConnect through the real factory and agent, with the scan server set to reject every
 * connection it sees, and reads the verdict off the connect event source. A rejection shows that
 * the connection reached the server. A drop or a pass shows that a deny or allow list, a registry
 * list, an internal connection or an IP rule settled it. The last test turns on the registry trace
 * settings and checks the log file and its rollover.
 */
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;
using ZenleRen.E12Agents.McTxIPAgent;

[Collection("Security")]
public class IPAgentTests
{
    private readonly ScanServerFixture server;

    public IPAgentTests(ScanServerFixture server)
    {
        // xUnit builds a new instance for each test, so every test starts from this rule unless it
        // sets its own.
        this.server = server;
        // A connection that reaches the server is rejected; one that never reaches it is not.
        server.Rules("* RejectIP");
    }

    // Raises OnConnect as Exchange does, through the real factory and agent.
    internal static string Connect(string ip, bool external = true, string allow = "", string deny = "",
        PermissionCheckResults permission = PermissionCheckResults.Undefined)
    {
        // Splitting an empty string gives one empty entry, which the filter drops, so an empty
        // list stays empty.
        SmtpServer smtpServer = new SmtpServer(
            allow.Split(',').Where(a => a != "").Select(IPAddress.Parse), deny.Split(',').Where(a => a != "").Select(IPAddress.Parse));
        // Set runs after the lists are filled, so it overrides any allow or deny entry for that
        // address.
        if (permission != PermissionCheckResults.Undefined)
        {
            smtpServer.IPPermission.Set(IPAddress.Parse(ip), permission);
        }
        SmtpReceiveAgent agent = new ZenleRenTxIPAgentFactory().CreateAgent(smtpServer);
        ConnectEventSource source = new ConnectEventSource();
        agent.RaiseConnect(source, new ConnectEventArgs(new SmtpSession(IPAddress.Parse(ip), external)));
        // This also waits on Completed for connections settled without the server, so the agent
        // must complete its context on those paths too.
        ScanServerFixture.WaitFor(() => agent.AsyncContext.Completed);
        // Disconnected is checked first, so a connection that is both rejected and dropped reads
        // as dropped.
        return source.Disconnected ? "dropped" : source.Rejected != null ? "rejected " + source.Rejected : "passed";
    }

    [Fact]
    public void ServerDenialsDropAndAllowListPassesUnfiltered()
    {
        // Under the constructor's reject rule, a dropped or passed result shows that the server
        // was never asked.
        Assert.Equal("dropped", Connect("203.0.113.5", deny: "203.0.113.5"));
        Assert.Equal("dropped", Connect("203.0.113.5", permission: PermissionCheckResults.AdministratorDeny));
        Assert.Equal("dropped", Connect("203.0.113.5", permission: PermissionCheckResults.MachineDeny));
        Assert.Equal("passed", Connect("203.0.113.5", allow: "203.0.113.5"));
    }

    [Fact]
    public void RegistryWhiteListPassesAndBlackListDrops()
    {
        const string key = McConstClass.SYSTEMSTATE_REG_KEY_FULL;
        ScanServerFixture.SetValue(key, "IPWhiteList", "192.0.2.5;10.1.*");
        ScanServerFixture.SetValue(key, "IPBlackList", "198.51.100.*;203.0.113.66");
        try
        {
            Assert.Equal("passed", Connect("192.0.2.5"));
            Assert.Equal("passed", Connect("10.1.2.3"));
            Assert.Equal("dropped", Connect("198.51.100.4"));
            Assert.Equal("dropped", Connect("203.0.113.66"));
            Assert.StartsWith("rejected", Connect("192.0.2.55"));
        }
        finally
        {
            // These are removed in finally, so a failed assertion leaves no lists behind for other
            // tests.
            ScanServerFixture.DeleteValue(key, "IPWhiteList");
            ScanServerFixture.DeleteValue(key, "IPBlackList");
        }
    }

    [Fact]
    public void InternalConnectionPassesUnfiltered()
    {
        Assert.Equal("passed", Connect("203.0.113.5", external: false));
    }

    [Fact]
    public void UnlistedConnectionTakesTheServersVerdict()
    {
        server.Rules("203.0.113.9 RejectIP", "198.51.100.7 DropIP");
        string verdict = null;
        string printed = ScanServerFixture.Printed(() => verdict = Connect("203.0.113.9"));
        // Filter 4 is the IP reputation filter, for which the server reads no mail.
        Assert.Contains("filter 4, client IP 203.0.113.9", printed);
        Assert.Contains("rejected 550 5.5.0 550 5.7.1 IP address refused.", verdict);
        Assert.Equal("dropped", Connect("198.51.100.7"));
        Assert.Equal("passed", Connect("192.0.2.1"));
    }

    [Fact]
    public void LoggerWritesLevelsToMerPathAndMovesABigLogAside()
    {
        const string key = McConstClass.TRACE_REG_KEY_FULL;
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        // Level 1 gives ZenleRenDebug lines, written to a single file in the merpath folder.
        ScanServerFixture.SetValue(key, "level", 1);
        ScanServerFixture.SetValue(key, "merpath", folder);
        try
        {
            Connect("203.0.113.5", external: false);
            string log = Directory.GetFiles(folder).Single();
            Assert.Contains("Level: ZenleRenDebug, [ZenleRenTxIPAgent]: OnConnectHandler called", File.ReadAllText(log));

            // A million extra bytes make the next connection move the log aside, under its name
            // plus an underscore, and start a fresh file.
            File.AppendAllText(log, new string('x', 1000000));
            Connect("203.0.113.5", external: false);
            string aside = Directory.GetFiles(folder).Single(file => file != log);
            Assert.StartsWith(Path.GetFileNameWithoutExtension(log) + "_", Path.GetFileName(aside));
            Assert.True(new FileInfo(aside).Length > 1000000);
            Assert.Contains("OnConnectHandler called", File.ReadAllText(log));
        }
        finally
        {
            ScanServerFixture.DeleteValue(key, "level");
            ScanServerFixture.DeleteValue(key, "merpath");
            Directory.Delete(folder, true);
        }
    }
}
