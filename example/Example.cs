// Plays Exchange's part for the agents, since Exchange cannot run here: with the stand-in scanning server
// started first, it either loads the IP agent's factory, creates the agent for a stand-in SMTP server and
// raises OnConnect for one connection, or hands one mail to ComProxy as the mail agents do; then it prints
// what became of the connection or the mail.
//   Example.exe [--rules FILE] connect IP [internal] [--allow IP,IP] [--deny IP,IP]
//   Example.exe [--rules FILE] mail FILE.eml IP      (antispam)
//   Example.exe [--rules FILE] mail FILE.eml av      (antivirus)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using ZenleRen.E12Agents.McTxAgent;
using ZenleRen.E12Agents.McTxIPAgent;

static class Example
{
    // The callers of ComProxy's mail overloads are not in this code; any filter but McIPREPUTATION marks a mail.
    const short AntispamFilter = 1;
    const short AntivirusFilter = 2;
    // The server answers on a thread of its own; Exchange waits for the agent as long as this.
    const int ServerWaitMS = 10000;

    static int Main(string[] args)
    {
        List<string> words = args.ToList();
        string rules = TakeOption(words, "--rules");
        string allow = TakeOption(words, "--allow");
        string deny = TakeOption(words, "--deny");
        if (words.Count < 2 || words[0] != "connect" && (words[0] != "mail" || words.Count < 3))
        {
            Console.Error.WriteLine("usage: Example.exe [--rules FILE] connect IP [internal] [--allow IP,IP] [--deny IP,IP]");
            Console.Error.WriteLine("       Example.exe [--rules FILE] mail FILE.eml (IP | av)");
            return 2;
        }
        ScanServer.ScanServer.Register(rules);
        if (words[0] == "connect")
        {
            Connect(IPAddress.Parse(words[1]), !words.Contains("internal"), allow, deny);
        }
        else
        {
            Mail(new MailItem(words[1]), words[2]);
        }
        return 0;
    }

    static void Connect(IPAddress ip, bool external, string allow, string deny)
    {
        ZenleRenTxIPAgentFactory factory = new ZenleRenTxIPAgentFactory();
        SmtpReceiveAgent agent = factory.CreateAgent(new SmtpServer(ParseList(allow), ParseList(deny)));
        ConnectEventSource source = new ConnectEventSource();
        agent.RaiseConnect(source, new ConnectEventArgs(new SmtpSession(ip, external)));
        SpinWait.SpinUntil(() => agent.AsyncContext != null && agent.AsyncContext.Completed, ServerWaitMS);
        Console.WriteLine(source.Disconnected ? "connection dropped"
            : source.Rejected != null ? "connection rejected: " + source.Rejected
            : "connection let through");
        Console.WriteLine("async context completed: " + (agent.AsyncContext != null && agent.AsyncContext.Completed));
    }

    static void Mail(MailItem mail, string ipOrAv)
    {
        ComProxy proxy = new ComProxy(ScanServer.ScanServer.Clsid);
        ManualResetEvent completed = new ManualResetEvent(false);
        ComProxy.AsyncCompletionCallback done = () => completed.Set();
        CategorizedMessageEventSource avSource = new CategorizedMessageEventSource();
        ReceiveMessageEventSource source = new ReceiveMessageEventSource();
        Console.WriteLine("ComProxy.Invoke returned " + (ipOrAv == "av" ? proxy.Invoke(done, mail, avSource, AntivirusFilter)
            : proxy.Invoke(done, mail, source, ipOrAv, AntispamFilter)));
        Console.WriteLine("async completion called: " + completed.WaitOne(ServerWaitMS));
        if (ipOrAv == "av")
        {
            Console.WriteLine(avSource.Deleted ? "mail deleted" : "mail kept");
        }
        else
        {
            Console.WriteLine(source.Rejected != null ? "mail rejected: " + source.Rejected : "mail accepted");
            Console.WriteLine(source.Disconnected ? "connection dropped" : "connection kept");
        }
        Console.WriteLine("recipients: " + string.Join(", ", mail.Recipients.Select(recipient => recipient.Address.ToString())));
        Console.WriteLine("header block:");
        using (StreamReader reader = new StreamReader(mail.GetMimeReadStream()))
        {
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
            {
                Console.WriteLine("  " + line);
            }
        }
        proxy.Dispose();
    }

    static string TakeOption(List<string> words, string name)
    {
        int index = words.IndexOf(name);
        if (index < 0 || index + 1 >= words.Count)
        {
            return null;
        }
        string value = words[index + 1];
        words.RemoveRange(index, 2);
        return value;
    }

    static IEnumerable<IPAddress> ParseList(string list)
    {
        return (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse);
    }
}
