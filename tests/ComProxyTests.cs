/*
 * Drives ComProxy's mail overloads against the scan server that the shared fixture registered,
 * with a rules file set per test. Each call returns at once. The test waits for the completion
 * callback from the server's thread, then checks the server's printed lines, the rewritten header
 * block, the envelope recipients and the event source.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;
using ZenleRen.E12Agents.McTxAgent;

/// <summary>
/// Classes in one xUnit collection share its fixture and do not run in parallel with each other,
/// which the shared rules file and registry values need.
/// </summary>
[Collection("Security")]
public class ComProxyTests
{
    /// <summary>
    /// Any value but 4 makes the server read the whole mail as well as the client IP.
    /// </summary>
    private const short AntispamFilter = 1;
    private const short AntivirusFilter = 2;
    private readonly ScanServerFixture server;

    public ComProxyTests(ScanServerFixture server)
    {
        this.server = server;
    }

    /// <summary>
    /// Returns the text before the first CRLF blank line of the mail as it is now. A mail with no
    /// blank line comes back whole.
    /// </summary>
    internal static string HeaderBlock(MailItem mail)
    {
        using (StreamReader reader = new StreamReader(mail.GetMimeReadStream()))
        {
            return reader.ReadToEnd().Split(new[] { "\r\n\r\n" }, StringSplitOptions.None)[0];
        }
    }

    // Hands the mail to the server as the antispam agent does; returns what the server printed.
    internal static string Antispam(MailItem mail, ReceiveMessageEventSource source, string ip)
    {
        // Set by the server's AsyncCompletion through the proxy. Invoke has already returned 0 by
        // then, so WaitFor polls this flag.
        bool completed = false;
        return ScanServerFixture.Printed(() =>
        {
            Assert.Equal(0, new ComProxy(ScanServer.ScanServer.Clsid).Invoke(() => completed = true, mail, source, ip, AntispamFilter));
            ScanServerFixture.WaitFor(() => completed);
        });
    }

    [Fact]
    public void MailCallbacksMarkRerouteRejectAndDrop()
    {
        // Rules run in file order, so the second SCL score replaces the first, and the TIE status
        // is read back after it is set. The other texts match the subject Quarterly numbers, the
        // recipient bob@ and the sender alice.
        server.Rules("* SetSCLScore 5", "* SetSCLScore 7", "* SetTIEStatusInHeader 1", "* GetTIEStatusFromHeader",
            "numbers AcceptAndDelete", "bob@ SetSystemJunkFolder junk@receiver.example", "Quarterly RejectMail", "alice DropConnection");
        MailItem mail = new MailItem("mail.eml");
        ReceiveMessageEventSource source = new ReceiveMessageEventSource();
        string printed = Antispam(mail, source, "203.0.113.9");

        Assert.Contains("sender alice@sender.example, recipients bob@receiver.example, carol@receiver.example", printed);
        Assert.Contains("IP 203.0.113.9, subject Quarterly numbers", printed);
        Assert.Contains("arrival time " + mail.DateTimeReceived.ToString("yyyy-MM-dd HH:mm:ss"), printed);
        Assert.Contains("the numbers are attached", printed);
        Assert.Contains("GetTIEStatusFromHeader() -> 1", printed);

        string headers = HeaderBlock(mail);
        Assert.Contains("X-MS-Exchange-Organization-SCL: 7", headers);
        Assert.DoesNotContain("SCL: 5", headers);
        Assert.Contains("X-MSME-TIE: 1", headers);
        Assert.Contains("X-MS-Exchange-Organization-McASDelete: 1", headers);
        // SetSystemJunkFolder left the junk address as the only envelope recipient, in place of
        // both the To and the Cc address.
        Assert.Equal(new[] { "junk@receiver.example" }, mail.Recipients.Select(r => r.Address.ToString()));
        // ToString joins the status code, the enhanced code and the text, and the text itself
        // starts with 550 5.7.1.
        Assert.Equal("550 5.5.0 550 5.7.1 Requested action not taken: message refused", source.Rejected.ToString());
        Assert.True(source.Disconnected);
    }

    [Fact]
    public void WriteRulesReplaceTheMailChunkByChunk()
    {
        // The second Write goes on where the first ended: 12 bytes of Subject: rep and 5 of laced
        // leave a header block of just Subject: replaced.
        server.Rules("* Write Subject: rep", "* Write laced");
        MailItem mail = new MailItem("mail.eml");
        string printed = Antispam(mail, new ReceiveMessageEventSource(), "203.0.113.9");
        Assert.Contains("Write 12 of 12 bytes", printed);
        Assert.Contains("Write 5 of 5 bytes", printed);
        Assert.Equal("Subject: replaced", HeaderBlock(mail).Trim());
    }

    [Fact]
    public void AntivirusDeleteMailDeletesIt()
    {
        server.Rules("* DeleteMail");
        CategorizedMessageEventSource source = new CategorizedMessageEventSource();
        bool completed = false;
        Assert.Equal(0, new ComProxy(ScanServer.ScanServer.Clsid).Invoke(() => completed = true, new MailItem("mail.eml"), source, AntivirusFilter));
        ScanServerFixture.WaitFor(() => completed);
        Assert.True(source.Deleted);
    }

    [Fact]
    public void DisposedOrUncreatedProxyReturnsMinusOne()
    {
        // Invoke returns -1 on a disposed proxy for all three overloads, and also where no class
        // is registered for the id.
        MailItem mail = new MailItem("mail.eml");
        ComProxy proxy = new ComProxy(ScanServer.ScanServer.Clsid);
        proxy.Dispose();
        Assert.Equal(-1, proxy.Invoke(() => { }, mail, new ReceiveMessageEventSource(), "203.0.113.9", AntispamFilter));
        Assert.Equal(-1, proxy.Invoke(() => { }, mail, new CategorizedMessageEventSource(), AntivirusFilter));
        Assert.Equal(-1, proxy.Invoke(() => { }, new SmtpSession(System.Net.IPAddress.Loopback, true), new ConnectEventSource(), "127.0.0.1", 4));
        Assert.Equal(-1, new ComProxy(Guid.NewGuid()).Invoke(() => { }, mail, new ReceiveMessageEventSource(), "203.0.113.9", AntispamFilter));
    }
}
