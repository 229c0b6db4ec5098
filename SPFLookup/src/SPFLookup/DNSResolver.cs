/*
 * Sends one DNS question to the servers from DNSCommon.GetDefaultDNSServers and returns the answer
 * records of the asked type. Resolve tries the servers over UDP with a receive timeout, switches
 * to DNSResolveTCP when a reply is truncated, and returns on the first reply that parses. The
 * timeout is read from the registry in a static initializer. Every attempt, whatever its outcome,
 * raises a lookup counter kept in DNSCommon, and no attempt starts once that counter reaches its
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;


using RenmeTix;

namespace SPFLookup
{
    class DNSResolver
    {
        /// <summary>
        /// This field must stay above DNSTimeOutMS. Static fields initialize in textual order, and
        /// the registry reader falls back to this value, which would still be 0 if it were declared
        /// later.
        /// </summary>
        public static readonly int DNSTimeOutMSDefault = 2000;

        //DNS timeout is now read from registry which can be configured within URR standard deployent by modifying SPFDNSTimeoutMS value.
        public static readonly int DNSTimeOutMS = GetDNSTimeOutMSFromReg();

        //Get DNS time-out from registery.
        public static int GetDNSTimeOutMSFromReg()
        {
            // Any failure, including a value Convert.ToInt32 cannot handle, falls back to the 2000
            // ms default instead of letting static initialization throw.
            try
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "[ZenleRenTxAgent]: GetDNSTimeOutMSFromReg called");

                Microsoft.Win32.RegistryKey key;

                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SPFResolver.AntiSpamRegKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

                //Reading SPFDNSTimeoutMS value. Not using helper function ReadRegistry to avoid more permission requirement.
                if (key == null)
                {
                    return DNSTimeOutMSDefault;
                }

                // A missing value yields the default through GetValue's second argument. A missing
                // key has already returned above.
                object SPFDNSTimeoutValue = key.GetValue("SPFDNSTimeoutMS", DNSTimeOutMSDefault);
                
                key.Close();

                int SPFDNSTimeoutMS = Convert.ToInt32(SPFDNSTimeoutValue);

                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Info, "[ZenleRenTxAgent]: GetDNSTimeOutMSFromReg done");

                return SPFDNSTimeoutMS;
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] GetDNSTimeOutMSFromReg Exception (Using default values instead) : + " + ex.ToString());

                return DNSTimeOutMSDefault;
            }//catch
        }//getDNSTimeOutMSFromReg

        /// <summary>
        /// An empty list means a reply arrived with no records of the asked type. Null means the
        /// lookup limit was reached, every attempt failed with socket errors or empty TCP results,
        /// or some other error ended the lookup.
        /// </summary>
        public static List<Record> Resolve(string domain, string type = "TXT")
        {
            List<Record> Answer = new List<Record>();
            HashSet<IPEndPoint> DNSServers = DNSCommon.GetDefaultDNSServers();

            DNSRequestMessage DNSRequest = new DNSRequestMessage();
            DNSRequest.AddQuestion(domain, type);

            HashSet<string> FoundServers = new HashSet<string>();
            // One 512-byte buffer is reused for every receive, and each reply is copied out at its
            // received length before parsing.
            byte[] buffer = new byte[512];
            int timeOutMS = DNSTimeOutMS;

            ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] timeOutMS : " + timeOutMS.ToString());

            // There are two passes over the server set, so three servers allow at most six
            // attempts. Each attempt is bounded by the timeout, and the shared limit can stop the
            // passes sooner.
            uint MaxRetries = 2;
            for (int j = 0; j < MaxRetries; j++)
            {
                foreach (IPEndPoint DNSServer in DNSServers)
                {
                    // The check runs before every attempt, so the limit counts across servers,
                    // retries and earlier calls.
                    if (DNSCommon.ExternalLookupCount >= DNSCommon.MaxExternalDNS)
                    {
                        return null;
                    }
                    //Increment this irrespective of success of the query. Otherwise we will be infinitely waiting and blowing away the time on DNS resolution.
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    DNSCommon.ExternalLookupCount++;
                    try
                    {
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeOutMS);
                        DNSRequest.UpdateTxID();
                        byte[] requestBytes = DNSRequest.GetBytes;
                        socket.SendTo(requestBytes, DNSServer);
                        int bytesReceived = socket.Receive(buffer);
                        byte[] bytesRead = new byte[bytesReceived];
                        Array.Copy(buffer, bytesRead, bytesReceived);

                        DNSResponseMessage DNSResponse = new DNSResponseMessage(bytesRead);
                        // A truncated reply is requested again over TCP from the same server. If
                        // that yields null, the loop moves on to the next server.
                        if (DNSResponse.IsTruncated)
                        {
                            ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] Response is truncated. Switching to TCP.");
                            DNSResponse = DNSResolveTCP(DNSRequest, DNSServer);
                            if (DNSResponse == null)
                                continue;
                        }

                        List<DNSAnswer> answers = DNSResponse.GetAnswers;

                        ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] Successful reply on DNS : " + DNSServer.ToString());
                        ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] No. of answers : " + answers.Count().ToString());

                        foreach (DNSAnswer ans in answers)
                        {
                            Record rec = ans.GetRecord;
                            
                            // Type codes are compared through the same table that built the
                            // question. Other record types are logged and dropped.
                            if (rec.GetRecType == DNSCommon.DNSTypeDef[type])
                            {
                                Answer.Add(rec);
                            }
                            ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] Rec Type: " + rec.GetRecType.ToString());
                        }

                        // Returning here means later servers are not asked, even when this reply
                        // held no matching records.
                        return Answer;
                    }
                    catch (SocketException)
                    {
                        // A receive timeout surfaces as a SocketException, so a silent server
                        // costs one timeout before the loop goes on.
                        ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] DNS lookup failure on server : + " + DNSServer.ToString());
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // A non-socket error, such as a reply that fails to parse, ends the whole
                        // lookup with null.
                        ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] DNS lookup general failure on server : + " + DNSServer.ToString() + ": " + ex.ToString());
                        return null;
                    }
                    finally
                    {
                        // The finally block also runs on continue and return, so every attempt's
                        // socket is closed.
                        socket.Close();
                    }
                }
            }
            return null;
        }

        private static DNSResponseMessage DNSResolveTCP(DNSRequestMessage DNSRequest, IPEndPoint DNSServer)
        {
            TcpClient tcpClient = new TcpClient();
            tcpClient.ReceiveTimeout = DNSTimeOutMS;
            try
            {
                IAsyncResult asyncResult = tcpClient.BeginConnect(DNSServer.Address, DNSServer.Port, null, null);
                // The connect is started asynchronously so it can be abandoned after DNSTimeOutMS.
                // A completed wait with no connection also counts as a failure.
                if (!asyncResult.AsyncWaitHandle.WaitOne(DNSTimeOutMS, true) || !tcpClient.Connected)
                {
                    tcpClient.Close();
                    ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] TCP Connection failed.");
                    return null;
                }

                Stream stream = new BufferedStream(tcpClient.GetStream());
                byte[] requestBytes = DNSRequest.GetBytes;

                byte[] requestLength = new byte[2];
                // Over TCP the message is prefixed with its length as two big-endian bytes. A
                // 300-byte request sends 0x01 and then 0x2C.
                requestLength[0] = (byte)((requestBytes.Length >> 8) & 0xFF);
                requestLength[1] = (byte)(requestBytes.Length & 0xFF);
                stream.Write(requestLength, 0, 2);
                stream.Write(requestBytes, 0, requestBytes.Length);
                stream.Flush();

                // ReadByte returns -1 at end of stream, and OR-ing anything with -1 gives -1. So a
                // stream that closes before either length byte makes this negative, and the method
                // returns null.
                int responseBytesLength = (stream.ReadByte() << 8) | stream.ReadByte();
                if (responseBytesLength <= 0)
                {
                    ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] TCP Connection failed. 2");
                    tcpClient.Close();
                    return null;
                }

                byte[] responseBytes = new byte[responseBytesLength];
                int offset = 0;
                // Read can return fewer bytes than asked, so the loop continues until the full
                // length is in or the stream ends.
                while (offset < responseBytesLength)
                {
                    int read = stream.Read(responseBytes, offset, responseBytesLength - offset);
                    if (read <= 0)
                        break;
                    offset += read;
                }

                DNSResponseMessage responseMessage = new DNSResponseMessage(responseBytes);

                // A nonzero return code gives null, which sends Resolve on to the next server.
                if (responseMessage.GetHeader.Flags.GetFlag("ReturnCode") == 0)
                {
                    return responseMessage;
                }
                else
                    return null;
            }
            catch (SocketException)
            {
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] TCP Socket Exception.");
                return null;
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage("[ZenleRenTxAgent]: [SPF] TCP DNS Resolve: General Exception: " + ex.ToString());
                return null;
            }
            finally
            {
                tcpClient.Close();
            }
        }
    }
}
