// Stand-in for the COM scanning server (an engine that is not rebuilt), written for this repository. It
// registers itself for the server's class id with the ole32 stand-in, as a COM server registers its class.
// Each ComAsyncInvoke returns at once and, on a thread of its own, gathers what the agent hands it through
// IMcProxyCallback and the context's IStream, answers from its rules file and ends with AsyncCompletion.
// The rules file is read anew at each call: one rule a line, "<text> <callback> [argument]".
// A rule applies when its text is * or occurs in the client IP, the sender, a recipient, the subject or
// the mail's text; it calls the IMcProxyCallback method of that name, or, for Write, writes the argument
// through IStream.Write. It prints each call and what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using ZenleRen.E12Agents.McTxAgent;

namespace ScanServer
{
    [ComVisible(true)]
    public class ScanServer : IMcComInvoke
    {
        public static readonly Guid Clsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");
        private const short McIPREPUTATION = 4;
        private const uint CLSCTX_LOCAL_SERVER = 4;
        private const uint REGCLS_MULTIPLEUSE = 1;
        private readonly string rulesPath;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject([MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        private ScanServer(string rulesPath)
        {
            this.rulesPath = rulesPath;
        }

        // Starts a server whose rules lie in rulesPath (no rules where it is null).
        public static void Register(string rulesPath)
        {
            uint cookie;
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(Clsid, new ScanServer(rulesPath), CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out cookie));
        }

        public int ComAsyncInvoke(IMcProxyCallback callback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    try
                    {
                        Scan(callback);
                    }
                    finally
                    {
                        Console.WriteLine("server: AsyncCompletion");
                        callback.AsyncCompletion();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("server: " + ex.GetBaseException().Message);
                }
            });
            return 0;
        }

        private void Scan(IMcProxyCallback callback)
        {
            short filters = 0;
            callback.CheckFilters(ref filters);
            string ip = "";
            callback.GetSenderIPAddr(ref ip);
            Console.WriteLine("server: filter " + filters + ", client IP " + ip);
            List<string> texts = new List<string> { ip };
            if (filters != McIPREPUTATION)
            {
                texts.AddRange(ReadMail(callback));
            }
            string[] rules = rulesPath == null ? new string[0] : File.ReadAllLines(rulesPath);
            foreach (string[] rule in rules.Select(line => line.Trim().Split(new[] { ' ' }, 3)).Where(rule => rule.Length > 1))
            {
                if (rule[0] == "*" || texts.Any(text => text.Contains(rule[0])))
                {
                    Call(callback, rule[1], rule.Length > 2 ? rule[2] : "");
                }
            }
        }

        private static IEnumerable<string> ReadMail(IMcProxyCallback callback)
        {
            string sender = "";
            callback.GetSenderAddr(ref sender);
            int count = 0;
            callback.GetRecipientCount(ref count);
            string[] recipients = new string[count];
            callback.GetRecipientList(ref recipients);
            Console.WriteLine("server: sender " + sender + ", recipients " + string.Join(", ", recipients));

            int self = 0, infoCount = 0;
            string ehlo = "", infoIP = "", subject = "", infoSender = "";
            string[] infoRecipients = new string[count];
            double arrival = 0;
            short infoFilters = 0;
            callback.GetMailInfo(ref self, ref ehlo, ref infoIP, ref subject, ref infoSender, ref infoCount, ref infoRecipients, ref arrival, ref infoFilters);
            Console.WriteLine("server: mail info: self " + self + ", EHLO " + ehlo + ", IP " + infoIP + ", subject " + subject + ", sender " + infoSender
                + ", recipients " + infoCount + " (" + string.Join(", ", infoRecipients) + "), arrival " + DateTime.FromOADate(arrival) + ", filters " + infoFilters);

            int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
            callback.GetArrivalTime(ref year, ref month, ref day, ref hour, ref minute, ref second);
            Console.WriteLine("server: arrival time {0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", year, month, day, hour, minute, second);

            IStream stream = (IStream)callback;
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            stream.Stat(out stat, 0);
            stream.Seek(0, 0, IntPtr.Zero);
            byte[] data = new byte[stat.cbSize];
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            stream.Read(data, data.Length, read);
            int length = Marshal.ReadInt32(read);
            Marshal.FreeHGlobal(read);
            string mail = Encoding.ASCII.GetString(data, 0, length);
            Console.WriteLine("server: read " + length + " of " + stat.cbSize + " bytes through IStream:");
            Console.WriteLine(mail);
            return new[] { sender, subject, mail }.Concat(recipients);
        }

        private static void Call(IMcProxyCallback callback, string name, string argument)
        {
            if (name == "Write")
            {
                byte[] data = Encoding.ASCII.GetBytes(argument);
                IntPtr written = Marshal.AllocHGlobal(sizeof(int));
                ((IStream)callback).Write(data, data.Length, written);
                Console.WriteLine("server: Write " + Marshal.ReadInt32(written) + " of " + data.Length + " bytes");
                Marshal.FreeHGlobal(written);
                return;
            }
            MethodInfo method = typeof(IMcProxyCallback).GetMethod(name);
            if (method == null)
            {
                Console.WriteLine("server: no callback " + name);
                return;
            }
            // The methods that take an argument take it by value; an out or ref value starts at its default.
            object[] args = method.GetParameters().Select(parameter => parameter.ParameterType.IsByRef
                ? Activator.CreateInstance(parameter.ParameterType.GetElementType())
                : Convert.ChangeType(argument, parameter.ParameterType)).ToArray();
            method.Invoke(callback, args);
            bool answers = method.GetParameters().Any(parameter => parameter.ParameterType.IsByRef);
            Console.WriteLine("server: " + name + "(" + argument + ")" + (answers ? " -> " + string.Join(", ", args) : ""));
        }
    }
}
