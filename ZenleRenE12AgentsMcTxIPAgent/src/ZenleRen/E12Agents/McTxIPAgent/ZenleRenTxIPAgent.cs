/*
 * Screens incoming SMTP connections at connect time by the sending IP address. The factory creates
 * one COM proxy and shares it with every agent it creates. Each agent subscribes to the connect
 * event and, for external sessions, acts on the server's own IP permission result, then on
 * registry whitelist and blacklist values, and only then hands the address to the proxy for an
 * asynchronous reputation scan. OnConnectHandler takes an async context from the transport at the
 * start, and ComAsyncCallback completes it: the proxy calls it back after a successful Invoke, and
 * the handler's finally block calls it on every other path.
 */
using System;
using System.Collections.Generic;
using ZenleRen.E12Agents.McTxAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using RenmeTix;
using System.Net;
using Microsoft.Win32;

namespace ZenleRen.E12Agents.McTxIPAgent
{
    /// <summary>
    /// Scan kind passed to the proxy, cast to Int16; McIPREPUTATION is the only value used in this
    /// class.
    /// </summary>
    public enum McScanFilter
    {
        McIPREPUTATION = 4
    }
    public class ZenleRenTxIPAgentFactory : SmtpReceiveAgentFactory
    {

        /// <summary>
        /// CLSID of the COM server for which the shared proxy is created.
        /// </summary>
        private static Guid comServerClsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");
        public ComProxy m_comProxy;

        /// <summary>
        /// If creating the proxy fails, the error is logged and m_comProxy stays null; agents
        /// created afterwards get null and skip the reputation call.
        /// </summary>
        public ZenleRenTxIPAgentFactory()
        {
            try
            {
                // create the object

                m_comProxy = new ComProxy(comServerClsid);
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgentFactory]: ComProxy exception =" + ex.ToString());
            }
        }

        /// <summary>
        /// Disposes the shared proxy. Any exception is swallowed, including the
        /// NullReferenceException when construction had failed.
        /// </summary>
        ~ZenleRenTxIPAgentFactory()
        {
            try
            {
                // Dispose
                m_comProxy.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Every agent receives the same proxy instance rather than its own.
        /// </summary>
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new ZenleRenTxIPAgent(server, m_comProxy);
        }
    }

    public class ZenleRenTxIPAgent : SmtpReceiveAgent
    {
        private static Guid comServerClsid = new Guid("262CB129-A641-42AD-AFB2-84B758B51476");
        public ComProxy comProxy;
        /// <summary>
        /// Set at the start of each connect event and cleared by ComAsyncCallback; it links the
        /// handler to the later completion.
        /// </summary>
        private AgentAsyncContext agentAsyncContext = null;
        private ComProxy.AsyncCompletionCallback m_comServiceCompletedCallback = null;
        /// <summary>
        /// Last split of the registry whitelist string, reused while that string is unchanged;
        /// m_existingWhiteListedIPs holds the string for the comparison.
        /// </summary>
        private List<string> m_whiteListedIPList;
        private List<string> m_blackListedIPList;
        private string m_existingWhiteListedIPs;
        /// <summary>
        /// The constructor does not set this field, so it starts as null, which never equals a
        /// string read from the registry; the first blacklist read that misses the exact check
        /// therefore fills the cache.
        /// </summary>
        private string m_existingBlackListedIPs;
        private SmtpServer m_server;

        /// <summary>
        /// Wires OnConnectHandler to the connect event and prepares empty list caches; exceptions
        /// are logged, so the object is still constructed and returned to the factory.
        /// </summary>
        public ZenleRenTxIPAgent(SmtpServer server, ComProxy ComProxy)
        {
            try
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "Adding OnConnectHandler");
                m_server = server;
                this.OnConnect += new ConnectEventHandler(OnConnectHandler);
                comProxy = ComProxy;


                // Intialize whitelist.
                m_existingWhiteListedIPs = "";
                m_whiteListedIPList = new List<string>();

                //Intialize blacklist.
                m_blackListedIPList = new List<string>();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgent]: COMException exception =" + ex.ToString());
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgent]: System exception =" + ex.ToString());
            }
        }

        ~ZenleRenTxIPAgent()
        {
        }

        /// <summary>
        /// Checks run in this order: take the async context, stop unless the session is external,
        /// act on the server's permission result, then the whitelist, then the blacklist, then the
        /// proxy. Because the whitelist is checked first, an address on both lists is accepted.
        /// </summary>
        public void OnConnectHandler(ConnectEventSource source, ConnectEventArgs eoCArgs)
        {
            RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: OnConnectHandler called");
            Boolean isHandedToServer = false;   // once the server has the connection, its AsyncCompletion completes the async context
            try
            {
                if (source == null)
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: source is null!");
                }

                // The context is taken before any early return, so every path below leaves it for
                // the finally block or the proxy callback to complete; a return inside the try
                // still runs finally.
                this.agentAsyncContext = base.GetAgentAsyncContext();

                // Stays the unspecified IPv4 address when the session reports no external IP, and
                // the permission and list checks then see that value.
                IPAddress lastExternalIP = IPAddress.Parse("0.0.0.0");
                if (eoCArgs != null)
                {
                    if (eoCArgs.SmtpSession != null)
                    {
                        if (eoCArgs.SmtpSession.IsExternalConnection)
                        {
                            if (eoCArgs.SmtpSession.LastExternalIPAddress != null)
                            {
                                lastExternalIP = eoCArgs.SmtpSession.LastExternalIPAddress;
                            }
                            else
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: eoCArgs.SmtpSession.LastExternalIPAddress is NULL");
                            }

                            // The three deny results disconnect, Allowed skips all further
                            // filtering, and Undefined or any other result falls through to the
                            // registry lists.
                            PermissionCheckResults smtpPermission = m_server.IPPermission.Check(lastExternalIP);
                            if (smtpPermission == PermissionCheckResults.DenyAccess)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: block this session, as this mail is from a denied IP addr ");
                                source.Disconnect();
                                return;
                            }
                            else if (smtpPermission == PermissionCheckResults.Allowed)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: AS filter is not reqd, as this mail is from an Allowed IP addr ");
                                // Returning here skips the list checks, so an address the server
                                // allows is accepted even when it is on the registry blacklist.
                                return;
                            }
                            else if (smtpPermission == PermissionCheckResults.AdministratorDeny)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: block this session, as this mail is from a denied AdministratorDeny IP addr ");
                                source.Disconnect();
                                return;
                            }
                            else if (smtpPermission == PermissionCheckResults.MachineDeny)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: block this session, as this mail is from a denied MachineDeny IP addr ");
                                source.Disconnect();
                                return;
                            }
                            else if (smtpPermission == PermissionCheckResults.Undefined)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: this IP addr is neither in Allow list nor Deny list");
                            }

                            //Check if the originating IPAdr is whitelisted; if so return
                            if (IsWhiteListed(lastExternalIP.ToString()) == true)
                            {
                                return;
                            }

                            // If the ip is blacklisted unconditionally block it.
                            if (IsBlackListed(lastExternalIP.ToString()) == true)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: this IP addr is blacklisted; block it!");
                                if (source != null)
                                {
                                    source.Disconnect();
                                }
                                return;
                            }
                            // ComAsyncCallback clears this field again once the context has been
                            // completed.
                            m_comServiceCompletedCallback = new ComProxy.AsyncCompletionCallback(ComAsyncCallback);
                            if (comProxy != null)
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: Invoking IP reputation");
                                // If Invoke returns -1, the proxy did not take the request, and
                                // the finally block completes the context; any other value leaves
                                // completion to the proxy's callback. If Invoke throws,
                                // isHandedToServer also stays false.
                                isHandedToServer = comProxy.Invoke(m_comServiceCompletedCallback, eoCArgs.SmtpSession, source, lastExternalIP.ToString(), (Int16)McScanFilter.McIPREPUTATION) != -1;
                            }
                            else
                            {
                                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: ComProxy object is Null ! ");
                            }
                        }
                        else
                        {
                            RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: " + "OnConnectHandler will not do IP reputation as this connection is not external having IP address : " + lastExternalIP);
                        }
                    }
                    else
                    {
                        RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: OnConnectHandler eoCArgs.SmtpSession is null");
                    }
                }
                else
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "[ZenleRenTxIPAgent]: OnConnectHandler eoCArgs is null");
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgent]: COMException exception [EOC] " + ex.ToString());
            }
            catch (Exception ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgent]: System exception [EOC] " + ex.ToString());
            }
            finally
            {
                // Completes the context on every path the proxy did not take: early returns,
                // non-external sessions, null arguments, list hits and exceptions.
                if (!isHandedToServer)
                {
                    ComAsyncCallback();
                }
            }
        }

        /// <summary>
        /// Returns true for an exact match in the IPWhiteList registry value or a match against a
        /// wildcard entry. A missing key, a key with no values, an empty value or any exception
        /// gives false.
        /// </summary>
        private Boolean IsWhiteListed(String originatingIPAddr)
        {
            RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "Checking if the IP " + originatingIPAddr + " is whitelisted");
            String whiteListedIPs = String.Empty;
            Boolean isWhiteListed = false;
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey(McConstClass.SYSTEMSTATE_REG_KEY_FULL);
                if (key != null && key.ValueCount > 0)
                {
                    whiteListedIPs = key.GetValue("IPWhiteList", "").ToString();
                    if (whiteListedIPs.Length == 0)
                    {
                        ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "IPWhiteList reg key doesnt exist or is empty");
                    }
                    else
                    {
                        ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "User white list is :" + whiteListedIPs);
                        // The exact check splits and trims the raw string on every call, apart
                        // from the cached list.
                        if (ListContainsAddress(whiteListedIPs, originatingIPAddr) == true)
                        {
                            isWhiteListed = true;
                            ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "IP whitelisted; doesn't require ip reputation");
                        }
                        else
                        {
                            //Check if the IP list has been changed; if yes then update the list. 
                            if (whiteListedIPs.Equals(m_existingWhiteListedIPs, StringComparison.InvariantCulture) == false)
                            {
                                //IP Whitelist has been changed.
                                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "IP whitelist changed");
                                // The cached split is refreshed only when the raw string differs
                                // from the last one seen, and only on reads that miss the exact
                                // check.
                                m_existingWhiteListedIPs = whiteListedIPs;
                                m_whiteListedIPList.Clear();
                                m_whiteListedIPList.AddRange(whiteListedIPs.Split(';'));
                            }

                            //For each of the white listed IP, see if there is a match.
                            //IP Address could have a reg expression.
                            foreach (String whiteIP in m_whiteListedIPList)
                            {
                                // Only entries containing '*' are tried here. The text before the
                                // first '*' must be a string prefix of the address, so a prefix
                                // that ends partway through an octet also matches longer octets
                                // that begin with the same digits; anything after the '*' is
                                // ignored.
                                if (whiteIP.Contains("*"))
                                {
                                    String prefix = whiteIP.Split('*')[0];
                                    if (originatingIPAddr.StartsWith(prefix) == true)
                                    {
                                        isWhiteListed = true;
                                        // Wildcard results are written to Console, not to the
                                        // debug log used elsewhere.
                                        Console.WriteLine("IP " + originatingIPAddr + " matches reg expression :" + prefix);
                                        Console.WriteLine("IP whitelisted; doesn't require ip reputation");
                                        break;
                                    }
                                    else
                                    {
                                        Console.WriteLine("IP " + originatingIPAddr + " doesnt match reg expression :" + prefix);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenError, "Exception in IsWhiteListed() : " + ex.ToString());
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return isWhiteListed;
        }

        /// <summary>
        /// Works like IsWhiteListed, but reads the IPBlackList value and keeps its own cache. A
        /// true result makes the handler disconnect; an exception gives false, so the address then
        /// goes on to the reputation scan.
        /// </summary>
        private Boolean IsBlackListed(String originatingIPAddr)
        {
            RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "Checking if the IP " + originatingIPAddr + " is blacklisted");
            String blackListedIPs = String.Empty;
            Boolean isBlackListed = false;
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey(McConstClass.SYSTEMSTATE_REG_KEY_FULL);
                if (key != null && key.ValueCount > 0)
                {
                    blackListedIPs = key.GetValue("IPBlackList", "").ToString();
                    if (blackListedIPs.Length == 0)
                    {
                        ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "IPBlackList reg key doesnt exist or is empty");
                    }
                    else
                    {
                        ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "User black list is :" + blackListedIPs);
                        if (ListContainsAddress(blackListedIPs, originatingIPAddr) == true)
                        {
                            isBlackListed = true;
                            ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "IP blacklisted; dont perform ip reputation; block it!");
                        }
                        else
                        {
                            //Check if the IP list has been changed; if yes then update the list. 
                            if (blackListedIPs.Equals(m_existingBlackListedIPs, StringComparison.InvariantCulture) == false)
                            {
                                //IP Blacklist has been changed.
                                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenDebug, "IP blacklist changed");
                                m_existingBlackListedIPs = blackListedIPs;
                                m_blackListedIPList.Clear();
                                m_blackListedIPList.AddRange(blackListedIPs.Split(';'));
                            }

                            //For each of the black listed IP, see if there is a match.
                            //IP Address could have a reg expression.
                            foreach (String blackIP in m_blackListedIPList)
                            {
                                // Same wildcard rule as the whitelist: the text before the first
                                // '*' is matched as a string prefix of the address.
                                if (blackIP.Contains("*"))
                                {
                                    String prefix = blackIP.Split('*')[0];
                                    if (originatingIPAddr.StartsWith(prefix) == true)
                                    {
                                        isBlackListed = true;
                                        Console.WriteLine("IP " + originatingIPAddr + " matches reg expression :" + prefix);
                                        Console.WriteLine("IP blacklisted; doesn't require ip reputation; block it!");
                                        break;
                                    }
                                    else
                                    {
                                        Console.WriteLine("IP " + originatingIPAddr + " doesnt match reg expression :" + prefix);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ZenleRenError, "Exception in IsBlackListed() : " + ex.ToString());
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return isBlackListed;
        }

        /// <summary>
        /// Splits on ';' and compares each trimmed entry with the address, ignoring case. Empty
        /// entries from doubled or trailing separators never match a non-empty address, and
        /// wildcard entries are compared literally here, so they match only in the prefix loops.
        /// </summary>
        private static Boolean ListContainsAddress(String ipList, String ipAddr)
        {
            foreach (String entry in ipList.Split(';'))
            {
                if (entry.Trim().Equals(ipAddr, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resumes and completes the stored context, then clears it and the callback field, so a
        /// second call only logs that the context is null. Exceptions are logged and not rethrown,
        /// because this method also runs from the handler's finally block.
        /// </summary>
        public void ComAsyncCallback()
        {
            try
            {
                if (this.agentAsyncContext != null)
                {
                    this.agentAsyncContext.Resume();
                    this.agentAsyncContext.Complete();
                    this.agentAsyncContext = null;
                    m_comServiceCompletedCallback = null;
                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "agentAsyncContext is completed !");
                }
                else
                {
                    RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenDebug, "agentAsyncContext is Null ! ");
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgent]:[ComAsyncCallback]: COMException exception [EOC] " + ex.ToString());
            }
            catch (Exception ex)
            {
                RenmeTix.ZenleRenDebugClass.LogMessage(RenmeTix.ZenleRenLogType.ZenleRenError, "[ZenleRenTxIPAgent]:[ComAsyncCallback]: System exception [EOC] " + ex.ToString());
            }
        }
    }
}
