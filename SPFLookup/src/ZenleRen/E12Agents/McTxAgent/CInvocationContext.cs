/*
 * Connects one Exchange transport event for one mail item, or one inbound connection, to a native
 * scanner reached through ComProxy. Each constructor stores the completion callback, the event
 * source for its stage (message receive, categorized routing, or connect), the sender IP, and a
 * filter flag. The mail-stage constructors also open the MIME read stream. The native side then
 * calls back through IMcProxyCallback to fetch mail facts, set headers, reject, drop, delete or
 * redirect, and through IStream to read the original MIME and write its replacement.
 * AsyncCompletion comes last: it closes both streams and then fires the callback once.
 */
namespace ZenleRen.E12Agents.McTxAgent
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Collections.Generic;

	using Microsoft.Exchange.Data.Mime;
	using Microsoft.Exchange.Data.Transport;
	using Microsoft.Exchange.Data.Transport.Smtp;
	using Microsoft.Exchange.Data.Transport.Routing;

    using RenmeTix;
    using SPFLookup;

	// This class is shared natively and by managed code between invocations of the
	// same mail item

	internal class CInvocationContext : IMcProxyCallback, System.Runtime.InteropServices.ComTypes.IStream
	{
		/// <summary>
		/// Receive-stage constructor. Any exception inside the body is logged and swallowed, so the
		/// object is still created, and every field assigned after the failing step keeps its
		/// default.
		/// </summary>
		internal CInvocationContext(ComProxy.AsyncCompletionCallback asyncComplete, MailItem mailItem, ReceiveMessageEventSource eventsource, string strIPAddress, Int16 nApplyFilter) //IPRep
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Inside CInvocationContext : ANTISPAM");

			try
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "asyncComplete   : " + asyncComplete);
				m_asyncComplete = asyncComplete;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_asyncComplete : " + m_asyncComplete);

				// These log lines read FromAddress and Message.From before m_mailItem is stored.
				// If they throw, control jumps to the catch, and m_mailItem, the event source, the
				// IP and the stream all stay unset.
				if (mailItem != null)
				{
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "OriginatingDomain   : " + mailItem.OriginatingDomain);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "DateTimeReceived    : " + mailItem.DateTimeReceived);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "FromAddress         : " + mailItem.FromAddress.ToString());
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "SmtpAddress         : " + mailItem.Message.From.SmtpAddress);
				}

				m_mailItem = mailItem;

				if (m_mailItem != null)
				{
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "OriginatingDomain1  : " + m_mailItem.OriginatingDomain);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "DateTimeReceived1   : " + m_mailItem.DateTimeReceived);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "FromAddress1        : " + m_mailItem.FromAddress.ToString());
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "SmtpAddress1        : " + m_mailItem.Message.From.SmtpAddress);
				}

				m_EventSource = eventsource;

				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "strIPAddress    : " + strIPAddress);
				m_szIPAddress = strIPAddress;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_szIPAddress   : " + m_szIPAddress);

				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "nApplyFilter    : " + nApplyFilter);
				m_nFiltertoApply = nApplyFilter;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_nFiltertoApply: " + m_nFiltertoApply);

				// The read stream is opened now so that IStream.Read, Seek, Stat and CopyTo serve
				// the original MIME. Without a mail item, m_mimeStream stays null.
				if (m_mailItem != null)
				{
					m_mimeStream = m_mailItem.GetMimeReadStream();
					if (m_mimeStream == null)
					{
						// This throw is caught just below, so construction succeeds with
						// m_mimeStream still null.
						throw new System.InvalidOperationException("Stream is Null");
					}
					else   
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Stream data present");
				}
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "exception [EOD] " + ex.ToString());
			}
		}

		/// <summary>
		/// Categorized-message constructor. It takes no IP address, so m_szIPAddress keeps its ""
		/// default. In this stage SPFCheckHost aborts with -1 and GetSenderIPAddr returns "".
		/// </summary>
		internal CInvocationContext(ComProxy.AsyncCompletionCallback asyncComplete, MailItem mailItem, CategorizedMessageEventSource eventsource, Int16 nApplyFilter) //ASnD added
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Inside CInvocationContext : ANTIVIRUS");

			try
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "asyncComplete   : " + asyncComplete);
				m_asyncComplete = asyncComplete;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_asyncComplete : " + m_asyncComplete);

				if (mailItem != null)
				{
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "OriginatingDomain   : " + mailItem.OriginatingDomain);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "DateTimeReceived    : " + mailItem.DateTimeReceived);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "FromAddress         : " + mailItem.FromAddress.ToString());
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "SmtpAddress         : " + mailItem.Message.From.SmtpAddress);
				}

				m_mailItem = mailItem;

				if (m_mailItem != null)
				{
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "OriginatingDomain1  : " + m_mailItem.OriginatingDomain);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "DateTimeReceived1   : " + m_mailItem.DateTimeReceived);
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "FromAddress1        : " + m_mailItem.FromAddress.ToString());
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "SmtpAddress1        : " + m_mailItem.Message.From.SmtpAddress);
				}

				// This is the only event source this constructor sets, and DeleteMail relies on
				// it. RejectMail and DropConnection use m_EventSource, which stays null here.
				m_RoutedEventSource = eventsource;

				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "nApplyFilter    : " + nApplyFilter);
				m_nFiltertoApply = nApplyFilter;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_nFiltertoApply: " + m_nFiltertoApply);

				if (m_mailItem != null)
				{
					m_mimeStream = m_mailItem.GetMimeReadStream();
					if (m_mimeStream == null)
					{
						throw new System.InvalidOperationException("Can't open read stream.");
					}
				}
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "exception [Routed] " + ex.ToString());
			}
		}

		//IPRep

		internal CInvocationContext(ComProxy.AsyncCompletionCallback asyncComplete, SmtpSession smtpSession, ConnectEventSource eventsource, string strIPAddress, Int16 nApplyFilter)
		{
			// Connect-stage constructor. It stores no mail item and does not keep smtpSession.
			// Mail-based callbacks therefore hit a null m_mailItem, and the IStream members that
			// check it throw InvalidOperationException.
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Inside CInvocationContext : IPREPUTATION");

			try
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "asyncComplete   : " + asyncComplete);
				m_asyncComplete = asyncComplete;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_asyncComplete : " + m_asyncComplete);

				// Only RejectIP and DropIP use this field.
				m_ConnectEventSource = eventsource;

				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "strIPAddress    : " + strIPAddress);
				m_szIPAddress = strIPAddress;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_szIPAddress   : " + m_szIPAddress);

				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "nApplyFilter    : " + nApplyFilter);
				m_nFiltertoApply = nApplyFilter;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "m_nFiltertoApply: " + m_nFiltertoApply);
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "exception [EOC] " + ex.ToString());
			}
		}

		void IMcProxyCallback.AsyncCompletion()
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling AsyncCompletion");
			// Clearing the field after the first call means a second AsyncCompletion falls into
			// the else branch and throws, instead of notifying the host twice.
			if (m_asyncComplete != null)
			{
				try
				{
					// The server is done with the mail: close its streams; what it wrote becomes the mail.
					try
					{
						// The finally block below makes sure the callback fires and is cleared
						// even if a Close throws. That exception then reaches the outer catch and
						// is only logged.
						if (m_mimeStream != null) m_mimeStream.Close();
						if (m_mimeWriteStream != null) m_mimeWriteStream.Close();
					}
					finally
					{
						m_asyncComplete();
						m_asyncComplete = null; // We can only do this once, prevent any more useless calls
					}
				}
				catch (Exception ex)
				{
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "AcceptAndDelete : " + ex.ToString());
				}
			}
			else
			{
				// Reached when the callback was never supplied or has already been used.
				throw new System.InvalidOperationException("AsyncCompletion : this.m_asyncComplete is NULL");
			}
		}

		void IMcProxyCallback.AddWarningAsAttachment()
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "IMcProxyCallback.AddWarningAsAttachment");
		}
		/// <summary>
		/// Builds a 550 / 5.5.0 response around szMsgRejectedText and rejects through the receive
		/// event source. There is no try/catch here, so a failure, including a null m_EventSource
		/// outside the receive stage, propagates to the native caller.
		/// </summary>
		void IMcProxyCallback.RejectMail()
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling RejectMail");
			string code = "550"; //ASnD (-1)  Integ (2)
			string enhancedCode = "5.5.0"; //ASnD + Integ (2)
			SmtpResponse response = new SmtpResponse(code, enhancedCode, szMsgRejectedText);
			m_EventSource.RejectMessage(response);
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Rejected Mail");
		}

		//IPRep

		void IMcProxyCallback.RejectIP()
		{
			// Same response codes as RejectMail, but with the IP rejection text and applied to the
			// connection. Exceptions propagate to the caller.
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling Reject IP");
			string code = "550"; //ASnD (-1)  Integ (2)
			string enhancedCode = "5.5.0"; //ASnD + Integ (2)
			SmtpResponse response = new SmtpResponse(code, enhancedCode, szIPRejectedText);
			m_ConnectEventSource.RejectConnection(response);
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Rejected IP");
		}

		//IPRep

		void IMcProxyCallback.DropIP()
		{
			// Closes the connection without sending any SMTP response.
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling Drop IP");
			m_ConnectEventSource.Disconnect();
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Dropped IP");
		}

        /// <summary>
        /// The caller receives one of the SPFReturnCodes values, or -2. The -2 is not in that table
        /// and survives any exception raised before the mapping, for example a null m_mailItem in
        /// the connect stage, or a resolver string not in the table (KeyNotFoundException).
        /// </summary>
        void IMcProxyCallback.SPFCheckHost(ref long SPFResult)
        {
            SPFResult = -2;
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling SPFCheckHost");

            try
            {
                IPAddress ipAddress;
                // An empty, all-zero or unparsable address maps to "abort" (-1) without any
                // lookup. This is the normal outcome in the categorized stage, where no IP is
                // stored.
                if (m_szIPAddress == "" || m_szIPAddress == "0.0.0.0" || !IPAddress.TryParse(m_szIPAddress, out ipAddress))
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Invalid External IP: " + m_szIPAddress);
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Aborting SPFCheckHost.");
                    SPFResult = SPFReturnCodes["abort"];
                    return;
                }

                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "[ZenleRenTxAgent]: Last External IP: " + ipAddress);

                // The SPF identity is the envelope sender's domain part, not a header address.
                RoutingAddress fromAddress = m_mailItem.FromAddress;
                string fromDomain = fromAddress.DomainPart;
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "[ZenleRenTxAgent]: From Domain: " + fromDomain);

                // The following code lets us get the result of the SPF query, the SPF header, and how long the query took to execute.
                Stopwatch w = new Stopwatch();
                // The stopwatch is passed to the resolver and stopped only after the result is
                // mapped. The logged time is in seconds, so 1530 ms prints as 1.53.
                w.Start();
                string spfResult = SPFResolver.CheckHost(w, ipAddress, fromDomain, "");
                // The mapping happens before the header is built. If it throws, no Received-SPF
                // header is added.
                SPFResult = SPFReturnCodes[spfResult];
                w.Stop();

                string explanation = "";
                // The receiver name is the host name qualified with the machine's DNS domain. For
                // example, host "mx1" in domain "corp.local" becomes "mx1.corp.local". A name that
                // already ends with ".corp.local" is left as is.
                string domainSuffix = "." + System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string receiver = System.Net.Dns.GetHostName();
                if (!receiver.EndsWith(domainSuffix)) receiver += domainSuffix;
                // "temperror", "permerror" and any other result get no explanation text. Their
                // header carries only the result word and the key-value part.
                switch (spfResult)
                {
                    case "pass":
                        explanation = " (" + receiver + ": domain of " + m_mailItem.FromAddress + " designates " + ipAddress.ToString() + " as permitted sender)";
                        break;

                    case "fail":
                    case "softfail":
                        explanation = " (" + receiver + ": domain of " + m_mailItem.FromAddress + " does not designate " + ipAddress.ToString() + " as permitted sender)";
                        break;

                    case "neutral":
                        explanation = " (" + receiver + ": " + ipAddress.ToString() + " is neither permitted nor denied by best guess record for domain of " + m_mailItem.FromAddress + ")";
                        break;

                    case "none":
                        explanation = " (" + receiver + ": no sender authenticity information available from domain of " + m_mailItem.FromAddress + ")";
                        break;
                }

                // This key-value part is appended for every result, after the optional
                // explanation.
                string backwardCompatibilityText = " identity=mailfrom; client-ip=" + ipAddress.ToString() + "; receiver=" + receiver + "; envelope-from=" + m_mailItem.FromAddress + "; X-application=MSME;";
                string spfHeader = spfResult + explanation + backwardCompatibilityText + " \r\n";
                AsciiTextHeader header = new AsciiTextHeader("Received-SPF", spfHeader);
                // AppendChild is used without a lookup, so each call adds one more Received-SPF
                // header.
                m_mailItem.Message.MimeDocument.RootPart.Headers.AppendChild(header);

                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "[ZenleRenTxAgent]: SPF Result (From Domain): " + spfResult);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "[ZenleRenTxAgent]: SPF Time Taken (sec): " + (w.ElapsedMilliseconds / 1000.0));
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				// Both catch branches only log. The method never throws to the native caller, and
				// SPFResult holds whatever value it had reached.
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "[ZenleRenTxAgent]: exception [EOH] " + ex.ToString());
			}
			catch (Exception ex)
			{
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "[ZenleRenTxAgent]: exception [EOH] " + ex.ToString());
			}

            ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Called SPFCheckHost");
		}

		/// <summary>
		/// Does not delete anything itself. It only tags the message with szHdrAcceptDelete = "1"
		/// for later processing to act on. Each call appends another copy of the header.
		/// </summary>
		void IMcProxyCallback.AcceptAndDelete()
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling AcceptAndDelete");
			try
			{
				Header header = Header.Create(szHdrAcceptDelete);

				header.Value = "1";
				m_mailItem.Message.MimeDocument.RootPart.Headers.AppendChild(header);
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "AcceptAndDelete : " + ex.ToString());
			}
		}

		void IMcProxyCallback.DropConnection()
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling DropConnection");
			try
			{
				// Uses the receive-stage event source. In other stages the null reference is
				// caught and logged.
				m_EventSource.Disconnect();
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "DropConnection : " + ex.ToString());
			}
		}

		void IMcProxyCallback.DeleteMail()//ASnD(-1)  Integ (2)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling DeleteMail");
			try
			{
				// Deletes through the categorized-message event source. In the other stages this
				// field is null, and the resulting exception is caught and logged.
				m_RoutedEventSource.Delete();
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "DeleteMail : " + ex.ToString());
			}
		}

		/// <summary>
		/// Redirects the mail by replacing all envelope recipients with the single given address.
		/// There is no try/catch, so a null argument, a rejected address or a null mail item raises
		/// an exception to the native caller.
		/// </summary>
		void IMcProxyCallback.SetSystemJunkFolder(String strSysJunkFolder)//ASnD + Integ (1)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling SetSystemJunkFolder");
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, strSysJunkFolder.ToString());

			RoutingAddress Junkaddress = new RoutingAddress(strSysJunkFolder);

			// When the collection does not allow adding, the recipients stay as they were and the
			// call only logs.
			if (m_mailItem.Recipients.CanAdd == true)
			{
				// Clearing first leaves exactly one recipient: the junk address.
				m_mailItem.Recipients.Clear();//ASnD
				m_mailItem.Recipients.Add(Junkaddress);

			}
			else
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Can not add Junk Folder Address");

			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "after - SetSystemJunkFolder");
		}

		void IMcProxyCallback.GetSenderIPAddr(ref String strIPAddress)//ASnD (-1)  Integ (2)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling GetSenderIPAddr");
			try
			{
				// Returns the IP stored by the constructor, which is "" for the categorized stage.
				strIPAddress = m_szIPAddress;//IPRep
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "GetSenderIPAddr : " + ex.ToString());
			}
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "GetSenderIPAddr - strIPAddress : " + strIPAddress.ToString());
		}

		void IMcProxyCallback.GetSenderAddr(ref String strAddress)//ASnD + Integ (2)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling GetSenderAddr");
			try
			{
				// The header Sender is preferred over From. If both are null, the exception is
				// caught and strAddress keeps the value the caller passed in.
				strAddress = (m_mailItem.Message.Sender ?? m_mailItem.Message.From).SmtpAddress;
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "GetSenderAddr : " + ex.ToString());
			}

			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "GetSenderAddr - strAddress : " + strAddress.ToString());
		}

		void IMcProxyCallback.GetRecipientCount(ref int nLength)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling GetRecipientCount");
			try
			{
				// The native caller is expected to size the array for GetRecipientList from this
				// count.
				nLength = m_mailItem.Recipients.Count;
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "GetRecipientCount : " + ex.ToString());
			}
		}

		void IMcProxyCallback.GetRecipientList(ref String[] strAddress)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling GetRecipientList");
			try
			{
				int nIndex = 0;
				// Fills the caller's array in collection order. If the array is shorter than the
				// recipient list, the write past its end is caught after a partial fill. For
				// example, three recipients into a two-slot array fill two slots.
				foreach (EnvelopeRecipient rcpt in m_mailItem.Recipients)
				{
					strAddress[nIndex++] = rcpt.Address.ToString();
				}
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "GetRecipientList : " + ex.ToString());
			}
		}

		void IMcProxyCallback.GetArrivalTime(ref int nYear, ref int nMonth, ref int nDay, ref int nHour, ref int nMin, ref int nSec)//ASnD
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling GetArrivalTime");
			try
			{
				// DateTimeReceived is split as stored, with no time-zone conversion. On failure
				// the outputs keep the caller's values.
				DateTime dtArrivalTime = m_mailItem.DateTimeReceived;
				nYear = dtArrivalTime.Year;
				nMonth = dtArrivalTime.Month;
				nDay = dtArrivalTime.Day;
				nHour = dtArrivalTime.Hour;
				nMin = dtArrivalTime.Minute;
				nSec = dtArrivalTime.Second;
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "GetArrivalTime : " + ex.ToString());
			}
		}

		void IMcProxyCallback.CheckFilters(ref Int16 nFilters)//ASnD + Integ got added
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling CheckFilters");
			try
			{
				// Returns the filter flag passed to the constructor, unchanged.
				nFilters = m_nFiltertoApply;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "CheckFilters: " + nFilters);
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "CheckFilters: " + ex.ToString());
			}
		}

		void IMcProxyCallback.GetMailInfo(ref int nSelf, ref String strEhlo, ref String strSenderIP, ref String strSubject,
				ref String strSenderAddr, ref int nRecipientCount, ref String[] strRecipientAddr, ref double dtArrivalTime1, ref Int16 nFilters)//ASnD(-1)  Integ (2)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Calling GetMailInfo");

			// The incoming value is read as DateTime ticks, but it is overwritten before use. This
			// conversion is outside the try, so an input that falls outside DateTime's range
			// throws to the caller.
			System.DateTime dtArrivalTime = new System.DateTime((long)dtArrivalTime1);
            Header header = null;
            // nSelf stays 0 unless the szHdrMsme header is found on the root part. The header's
            // value is only logged.
            nSelf = 0;

			try
			{
                header = m_mailItem.Message.RootPart.Headers.FindFirst(szHdrMsme);
                if (null == header)
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Failed to get MSME header");
                }
                else
                {
                    string msmeHeader = header.Value.ToString();
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "MSME header recieved : " + msmeHeader);
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "MSME Mail detected");
                    nSelf = 1;
                }
                
				strEhlo = m_mailItem.OriginatingDomain;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Orig Domain1 : " + strEhlo);

				strSenderIP = m_szIPAddress;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Sender IP1   : " + strSenderIP);

				strSubject = m_mailItem.Message.Subject;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Subject1     : " + strSubject);

				strSenderAddr = (m_mailItem.Message.Sender ?? m_mailItem.Message.From).SmtpAddress;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Sender Addr1 : " + strSenderAddr);

				// Same fill rule as GetRecipientList. If the array is too short, the exception
				// skips the remaining outputs (arrival time and filters), which keep the caller's
				// values.
				nRecipientCount = m_mailItem.Recipients.Count;
				int nIndex = 0;
				foreach (EnvelopeRecipient rcpt in m_mailItem.Recipients)
				{
					strRecipientAddr[nIndex++] = rcpt.Address.ToString();
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Rcpt Addr   : " + strRecipientAddr[nIndex - 1]);
				}

				dtArrivalTime = m_mailItem.DateTimeReceived;
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Arrvl Time  : " + dtArrivalTime);

				// The time is returned as an OLE Automation date: whole days since the OLE epoch
				// plus the time of day as a fraction, so noon ends in .5.
				dtArrivalTime1 = dtArrivalTime.ToOADate();//asnd new code added
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Arrvl Time1  : " + dtArrivalTime1);

				nFilters = m_nFiltertoApply;//asnd
			}
			catch (Exception ex)
			{
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "Exception in getmail info : " + ex.ToString());
			}
			finally
			{
				// The finally logging reads m_mailItem and Sender/From again without a guard. With
				// a null mail item it throws out of the method even though the try already caught
				// the first failure.
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Mail Info : ");
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Orig Domain : " + m_mailItem.OriginatingDomain);
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Sender IP   : " + m_szIPAddress);
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Subject     : " + m_mailItem.Message.Subject);
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Sender Addr : " + (m_mailItem.Message.Sender ?? m_mailItem.Message.From).SmtpAddress);
				foreach (EnvelopeRecipient rcpt in m_mailItem.Recipients)
				{
					ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Rcpt Addr   : " + rcpt.Address.ToString());
				}
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Arrvl Time  : " + m_mailItem.DateTimeReceived);
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "From Addr   : " + m_mailItem.FromAddress);
				ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Filter      : " + nFilters);
			}
		}

		/// <summary>
		/// Creates the Exchange SCL header or overwrites it, using the decimal text of the score (7
		/// becomes "7"). Nothing happens when there is no mail item.
		/// </summary>
		void IMcProxyCallback.SetSCLScore(Int16 nSCLScore)//ASnD + Integ (2)
		{
			Header header = null;
			if (m_mailItem != null)
			{
				header = m_mailItem.Message.RootPart.Headers.FindFirst("X-MS-Exchange-Organization-SCL");
				if (header == null)
				{
					TextHeader scl = new TextHeader("X-MS-Exchange-Organization-SCL", nSCLScore.ToString());
					m_mailItem.Message.MimeDocument.RootPart.Headers.AppendChild(scl);
				}
				else
				{
					header.Value = nSCLScore.ToString();
				}
			}
		}

        /// <summary>
        /// The same create-or-overwrite pattern, for TIEHeader. GetTIEStatusFromHeader reads the
        /// value back.
        /// </summary>
        void IMcProxyCallback.SetTIEStatusInHeader(Int16 scannedForTIE)
        {
            Header header = null;
            if (m_mailItem != null)
            {
                header = m_mailItem.Message.RootPart.Headers.FindFirst(TIEHeader);
                if (header == null)
                {
                    TextHeader tie = new TextHeader(TIEHeader, scannedForTIE.ToString());
                    m_mailItem.Message.MimeDocument.RootPart.Headers.AppendChild(tie);
                }
                else
                {
                    header.Value = scannedForTIE.ToString();
                }
            }
        }

        /// <summary>
        /// Returns 0 when there is no mail item, no TIE header, or a value Int16 cannot parse. For
        /// example, "1" yields 1 and "yes" yields 0. The out parameter is assigned on every path.
        /// </summary>
        void IMcProxyCallback.GetTIEStatusFromHeader(out Int16 scannedForTIE)
        {
            Header header = null;
            if (m_mailItem != null)
            {
                header = m_mailItem.Message.RootPart.Headers.FindFirst(TIEHeader);
                if (header == null)
                {
                    scannedForTIE = 0;
                    ZenleRenDebugClass.LogMessage("Failed to find TIE Header for this mail item. Hence the mail item will be considered not scanned for TIE..");
                }
                else
                {
                    if (!Int16.TryParse(header.Value, out scannedForTIE))
                    {
                        scannedForTIE = 0;
                        ZenleRenDebugClass.LogMessage("Couldn't parse information on whether this mail item was scanned for TIE. Hence the mail item will be considered not scanned for TIE..");
                    }
                }
            }
            else
            {
                scannedForTIE = 0;
                ZenleRenDebugClass.LogMessage("No associated mail item was found. Hence the mail item will be considered not scanned for TIE..");
            }
        }

		#region IStream members
		/// <summary>
		/// Only Read, Seek, Stat, CopyTo and Write are implemented. Clone, Commit, LockRegion,
		/// Revert, SetSize and UnlockRegion throw NotSupportedException.
		/// </summary>
		void
		System.Runtime.InteropServices.ComTypes.IStream.Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm)
		{
			throw new System.NotSupportedException();
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.Commit(Int32 grfCommitFlags)
		{
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Copies up to cb bytes from the current read position into pstm in chunks of at most
		/// copyBlockSize. For example, cb = 40000 reads 16384, 16384 and 7232 bytes, and it stops
		/// early at end of stream. The total copied is reported as both bytes read and bytes
		/// written.
		/// </summary>
		unsafe void
		System.Runtime.InteropServices.ComTypes.IStream.CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm,
				Int64 cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, ">>> IStream.CopyTo called");

			if (pstm == null)
			{
				// This check is outside the try, so a null target is rejected without the release
				// in the finally block.
				throw new System.ArgumentException();
			}
			try
			{
				if (m_mailItem == null)
				{
					throw new System.InvalidOperationException();
				}
				// The buffer is capped at 16384 bytes. A smaller cb gets a buffer of exactly cb
				// bytes.
				int nToRead = (cb > copyBlockSize) ? (int)copyBlockSize : (int)cb;
				byte[] data = new byte[nToRead];


				Int32 nRead = 0;
				Int64 nTotalCopied = 0;

				uint ncbWritten = 0;
				// ncbWritten is a stack local, so its address stays fixed. pstm.Write reports its
				// byte count through this pointer, and that requires the unsafe modifier on the
				// method.
				IntPtr pWritten = new IntPtr(&ncbWritten);

				while (nTotalCopied < cb)
				{
					// Min keeps the last read from going past cb, so the copy never overshoots the
					// requested length.
					nRead = m_mimeStream.Read(data, 0, (int)Math.Min(nToRead, cb - nTotalCopied));
					if (nRead == 0)
					{
						break;
					}
					pstm.Write(data, nRead, pWritten);
					// Any short write aborts the copy with ApplicationException. Nothing is
					// written to pcbRead or pcbWritten in that case.
					if (ncbWritten != nRead)
					{
						throw new System.ApplicationException();
					}
					nTotalCopied += nRead;
				}
				if (pcbRead != IntPtr.Zero)
				{
					Marshal.WriteInt64(pcbRead, nTotalCopied);
				}
				if (pcbWritten != IntPtr.Zero)
				{
					Marshal.WriteInt64(pcbWritten, nTotalCopied);
				}
			}
			finally
			{
				// The runtime wrapper for pstm is released on every path, including failures, so
				// the managed side holds no reference after returning.
				Marshal.ReleaseComObject(pstm);
			}
			ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "<<< IStream.CopyTo called");
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.LockRegion(Int64 libOffset, Int64 cb, Int32 dwLockType)
		{
			throw new System.NotSupportedException();
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.Read([Out] byte[] pv, Int32 cb, IntPtr pcbRead)
		{
			// Reads continue from wherever Seek or CopyTo left the stream. The count written to
			// pcbRead can be less than cb near the end, and 0 at the end.
			if (m_mailItem == null)
			{
				throw new System.InvalidOperationException();
			}
			if (pcbRead == IntPtr.Zero)
			{
				m_mimeStream.Read(pv, 0, cb);
			}
			else
			{
				Marshal.WriteInt32(pcbRead, m_mimeStream.Read(pv, 0, cb));
			}
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.Revert()
		{
			throw new System.NotSupportedException();
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.Seek(Int64 dlibMove, Int32 dwOrigin, IntPtr plibNewPosition)
		{
			if (m_mailItem == null)
			{
				throw new System.InvalidOperationException();
			}
			// The COM origin values 0, 1 and 2 (set, current, end) line up with SeekOrigin Begin,
			// Current and End, so a plain cast is enough.
			if (plibNewPosition == IntPtr.Zero)
			{
				m_mimeStream.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin);
			}
			else
			{
				Marshal.WriteInt64(plibNewPosition, m_mimeStream.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin));
			}
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.SetSize(Int64 libNewSize)
		{
			throw new System.NotSupportedException();
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, Int32 grfStatFlag)
		{
			if (m_mailItem == null)
			{
				throw new System.InvalidOperationException();
			}
			// Only the type and size are filled in. grfStatFlag is ignored, and the name and times
			// stay at their defaults.
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
			pstatstg.type = (int)System.Runtime.InteropServices.ComTypes.STGTY.STGTY_STREAM;
			pstatstg.cbSize = m_mimeStream.Length;
			pstatstg.grfMode = 0;
		}

		void
		System.Runtime.InteropServices.ComTypes.IStream.UnlockRegion(Int64 libOffset, Int64 cb, Int32 dwLockType)
		{
			throw new System.NotSupportedException();
		}

        /// <summary>
        /// The write stream is opened on the first call and reused, so the chunks of one
        /// replacement message are appended in call order. Exceptions are logged and rethrown so
        /// the native caller sees the failure. A null m_mailItem fails here as a rethrown
        /// NullReferenceException.
        /// </summary>
        void
        System.Runtime.InteropServices.ComTypes.IStream.Write(byte[] pv, Int32 cb, IntPtr pcbWritten)
        {
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, ">>> IStream write is called");

            try
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Get the mime stream via");
                // One stream takes every chunk; AsyncCompletion closes it.
                Stream writer = m_mimeWriteStream ?? (m_mimeWriteStream = m_mailItem.GetMimeWriteStream());
                if (writer == null)
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "Get the NULL mime stream for writing");
                }
                else
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Got the mime stream, so write the stream");

                    writer.Write(pv, 0, cb);

                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Stream written");
                }
            }
            catch (NullReferenceException ix)
            {
                string msg = String.Format("{0} exception #1 in IStream.Write", ix);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, msg);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "NullReferenceException in IStream.Write");
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, ix.Message);
                throw;
            }
            catch (Exception ex)
            {
                string msg = String.Format("{0} exception #2 in IStream.Write", ex);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, msg);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, "Exception in IStream.Write");
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.ERROR_MSG_ERROR, ex.Message);
                throw;
            }
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Stream operation done");

            if(pcbWritten != IntPtr.Zero)
            {
                // Reports cb on a successful write, and 0 when no write stream could be obtained.
                // In that case the data is discarded without an exception.
                int ncbLenToWrite = (m_mimeWriteStream == null) ? 0 : cb;
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "Write length");
                Marshal.WriteInt32(pcbWritten, ncbLenToWrite);
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "length written");
            }

            ZenleRenDebugClass.LogMessage(ZenleRenLogType.DEBUG_MSG_INFO, "<<< IStream write is called");
        }
		#endregion IStream members

		// Data members
		private short m_nFiltertoApply;
		/// <summary>
		/// Opened by the mail-stage constructors, read by the IStream members, and closed in
		/// AsyncCompletion. It stays null for connect-stage contexts.
		/// </summary>
		private Stream m_mimeStream = null;
		/// <summary>
		/// Stays null until the first IStream.Write, and is closed in AsyncCompletion.
		/// </summary>
		private Stream m_mimeWriteStream = null;

		/// <summary>
		/// Null for connect-stage contexts. Every mail-based callback depends on it.
		/// </summary>
		private MailItem m_mailItem;

        /// <summary>
        /// Set by every constructor and cleared after the first AsyncCompletion.
        /// </summary>
        private ComProxy.AsyncCompletionCallback m_asyncComplete;
		/// <summary>
		/// Set by the receive and connect constructors. It keeps this "" default in the categorized
		/// stage.
		/// </summary>
		private string m_szIPAddress = ""; //IPRep
		/// <summary>
		/// Set only by the categorized-message constructor, and used by DeleteMail.
		/// </summary>
		private CategorizedMessageEventSource m_RoutedEventSource;//ASnD
		/// <summary>
		/// Set only by the receive-stage constructor, and used by RejectMail and DropConnection.
		/// </summary>
		private ReceiveMessageEventSource m_EventSource;//ASnD
		/// <summary>
		/// Set only by the connect-stage constructor, and used by RejectIP and DropIP.
		/// </summary>
		private ConnectEventSource m_ConnectEventSource;//IPRep

		// Constants
		private const long copyBlockSize = 16384;
		private const string szConnectionDroppedText = "421 5.1.0 Dropping connection due to an error on this server\r\n";
		/// <summary>
		/// Passed as the message text of the SmtpResponse built in RejectMail.
		/// </summary>
		private const string szMsgRejectedText = "550 5.7.1 Requested action not taken: message refused\r\n";
		private const string szIPRejectedText = "550 5.7.1 IP address refused. To find the reputation of this IP address, visit www.trustedsource.org.\r\n";//ASnD
		/// <summary>
		/// Added with value "1" by AcceptAndDelete.
		/// </summary>
		private const string szHdrAcceptDelete = "X-MS-Exchange-Organization-McASDelete";//ASnD
        /// <summary>
        /// Its presence sets nSelf to 1 in GetMailInfo.
        /// </summary>
        private const string szHdrMsme = "X-NAI-MSME";
        /// <summary>
        /// Holds the Int16 status written by SetTIEStatusInHeader and parsed by
        /// GetTIEStatusFromHeader.
        /// </summary>
        private const string TIEHeader = "X-MSME-TIE";

        /// <summary>
        /// Maps resolver result strings to the numeric codes returned through SPFCheckHost. "abort"
        /// is used only for an unusable sender IP. A string missing from the table throws
        /// KeyNotFoundException, which SPFCheckHost catches, leaving its -2 default.
        /// </summary>
        private readonly Dictionary<string, long> SPFReturnCodes = new Dictionary<string, long> {
            {"abort", -1},
            {"pass", 0},
            {"none", 1},
            {"neutral", 2},
            {"fail", 3},
            {"softfail", 4},
            {"temperror", 5},
            {"permerror", 6}
        };

    }
}
