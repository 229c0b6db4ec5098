/*
 * Tests SPF evaluation against a dnsmasq instance that DnsFixture starts on a free loopback port
 * and then points the resolver at through the registry. The xunit "Security" collection passes in
 * the shared ScanServerFixture, and IClassFixture passes in one DnsFixture for the whole class.
 * Most tests call SPFResolver.CheckHost directly and compare the verdict string. One test goes
 * through ComProxyTests.Antispam with a rule written to the server. Another moves the DNS server
 * to an empty port to check the cache, and the last decodes compressed names byte by byte.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using SPFLookup;
using Xunit;

// dnsmasq on a loopback port serves dnsmasq.conf's records; SPFDNSServers points the resolver at it
// before the first lookup, and IPWhiteList names 10.20.30.* and 198.51.100.9 before the resolver first reads it.
public class DnsFixture : IDisposable
{
    private readonly Process dnsmasq;
    /// <summary>
    /// The field initializer runs before the constructor body, so the port is already chosen when
    /// dnsmasq is started with it.
    /// </summary>
    public readonly string Server = "127.0.0.1:" + FreePort();

    public DnsFixture()
    {
        // With --keep-in-foreground, dnsmasq stays as this child process, so Kill in Dispose stops
        // it.
        dnsmasq = Process.Start(new ProcessStartInfo("/usr/sbin/dnsmasq", "--keep-in-foreground --pid-file --conf-file=dnsmasq.conf --port=" + Server.Split(':')[1])
        {
            UseShellExecute = false
        });
        // Polls at most 50 times, 100 ms apart (about 5 s), then carries on whether or not dnsmasq
        // answered.
        for (int tries = 0; !Answers(Server) && tries < 50; tries++)
        {
            Thread.Sleep(100);
        }
        ScanServerFixture.SetValue(SPFResolver.AntiSpamRegKey, "SPFDNSServers", Server);
        // An int value is written as a DWORD.
        ScanServerFixture.SetValue(SPFResolver.AntiSpamRegKey, "SPFDNSTimeoutMS", 300);
        ScanServerFixture.SetValue(McConstClass.SYSTEMSTATE_REG_KEY_FULL, "IPWhiteList", "10.20.30.*;198.51.100.9");
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped right away so dnsmasq can
        // bind the same number.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Answers(string server)
    {
        try
        {
            // A TCP connect succeeds only once dnsmasq is listening on the port; a refused connect
            // raises SocketException.
            using (new TcpClient("127.0.0.1", int.Parse(server.Split(':')[1])))
            {
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        dnsmasq.Kill();
        // Removing the values keeps later runs from resolving through a server that is gone.
        ScanServerFixture.DeleteValue(SPFResolver.AntiSpamRegKey, "SPFDNSServers");
        ScanServerFixture.DeleteValue(SPFResolver.AntiSpamRegKey, "SPFDNSTimeoutMS");
        ScanServerFixture.DeleteValue(McConstClass.SYSTEMSTATE_REG_KEY_FULL, "IPWhiteList");
    }
}

[Collection("Security")]
public class SPFTests : IClassFixture<DnsFixture>
{
    private readonly ScanServerFixture server;
    private readonly DnsFixture dns;

    public SPFTests(ScanServerFixture server, DnsFixture dns)
    {
        this.server = server;
        this.dns = dns;
    }

    private static string CheckHost(string domain, string ip)
    {
        // Each call gets a fresh Stopwatch, and the result is the lower-case verdict that the
        // assertions compare.
        return SPFResolver.CheckHost(Stopwatch.StartNew(), IPAddress.Parse(ip), domain, "");
    }

    [Fact]
    public void SPFCheckHostAddsTheVerdictHeader()
    {
        // The rule must be written before Antispam runs, because the server answers from this
        // file.
        server.Rules("* SPFCheckHost");
        MailItem mail = new MailItem("mail.eml");
        string printed = ComProxyTests.Antispam(mail, new ReceiveMessageEventSource(), "192.0.2.10");
        Assert.Contains("SPFCheckHost() -> 0", printed);
        Assert.Contains("Received-SPF: pass (", ComProxyTests.HeaderBlock(mail));
    }

    [Theory]
    [InlineData("ip4.test", "192.0.2.55", "pass")]
    [InlineData("ip4.test", "198.51.100.7", "pass")]
    [InlineData("ip4.test", "198.51.100.8", "fail")]
    [InlineData("ip4.test", "10.20.30.40", "neutral")]
    [InlineData("ip4.test", "198.51.100.9", "neutral")]
    [InlineData("ip4.test", "198.51.100.90", "fail")]
    [InlineData("ip6.test", "2001:db8:5::1", "pass")]
    [InlineData("ip6.test", "2001:dc8::1", "pass")]
    [InlineData("ip6.test", "2001:dc8::2", "softfail")]
    [InlineData("a.test", "192.0.2.20", "pass")]
    [InlineData("a.test", "198.51.100.99", "pass")]
    [InlineData("a.test", "192.0.2.21", "fail")]
    [InlineData("mx.test", "203.0.113.40", "pass")]
    [InlineData("mx.test", "198.51.100.123", "pass")]
    [InlineData("include.test", "192.0.2.55", "softfail")]
    [InlineData("include-none.test", "192.0.2.55", "permerror")]
    [InlineData("include-perm.test", "192.0.2.55", "permerror")]
    [InlineData("redirect.test", "192.0.2.55", "pass")]
    [InlineData("exists.test", "203.0.113.1", "pass")]
    [InlineData("ptr.test", "192.0.2.1", "permerror")]
    [InlineData("two.test", "192.0.2.1", "permerror")]
    [InlineData("nospf.test", "192.0.2.1", "none")]
    [InlineData("neutral.test", "192.0.2.1", "neutral")]
    [InlineData("big.test", "203.0.113.77", "pass")]
    public void CheckHostFollowsTheRecord(string domain, string ip, string verdict)
    {
        Assert.Equal(verdict, CheckHost(domain, ip));
    }

    [Fact]
    public void CacheAnswersWhenNoServerDoes()
    {
        // This lookup goes through the live dnsmasq and fills the cache that the lookups below
        // depend on.
        Assert.Equal("pass", CheckHost("cache.test", "192.0.2.1"));
        // Nothing listens on a fresh free port, so only cached answers can succeed. An uncached
        // domain gives temperror, and finally restores the real server.
        ScanServerFixture.SetValue(SPFResolver.AntiSpamRegKey, "SPFDNSServers", "127.0.0.1:" + DnsFixture.FreePort());
        try
        {
            Assert.Equal("pass", CheckHost("cache.test", "192.0.2.1"));
            Assert.Equal("temperror", CheckHost("uncached.test", "192.0.2.1"));
        }
        finally
        {
            ScanServerFixture.SetValue(SPFResolver.AntiSpamRegKey, "SPFDNSServers", dns.Server);
        }
    }

    [Fact]
    public void NameCompressionFollowsBackwardPointersOnly()
    {
        byte[] bytes = { 3, (byte)'f', (byte)'o', (byte)'o', 0, 3, (byte)'b', (byte)'a', (byte)'r', 0xC0, 0 };
        uint position = 5;
        // From position 5, the label "bar" is read, then 0xC0 0 points back to offset 0, which
        // holds "foo". Position ends at 11, just past the two-byte pointer, not at the end of the
        // pointed-to name.
        Assert.Equal("bar.foo", ByteOpCommon.GetDomain(bytes, ref position));
        Assert.Equal(11u, position);

        byte[] forward = { 0xC0, 2, 3, (byte)'f', (byte)'o', (byte)'o', 0 };
        position = 0;
        // The pointer at offset 0 targets offset 2, which lies after it, so it is rejected with
        // FormatException.
        Assert.Throws<FormatException>(() => ByteOpCommon.GetDomain(forward, ref position));
    }
}
