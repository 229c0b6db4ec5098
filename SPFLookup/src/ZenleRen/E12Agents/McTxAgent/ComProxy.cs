/*
 * Wraps a COM object created from a caller-supplied class id and hands it SMTP sessions or mail
 * items for address filtering, spam checks and virus checks. Each check goes through
 * ComAsyncInvoke with a CInvocationContext that carries the completion callback, the session or
 * item, the event source and the filter flag. The constructor creates the COM object once, and all
 * three Invoke overloads share it until Dispose releases it; after that every Invoke fails. Each
 * Invoke logs and swallows exceptions and returns -1 on any failure; otherwise it returns the
 * value from the COM call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using RenmeTix;

namespace ZenleRen.E12Agents.McTxAgent
{
    /// <summary>
    /// This is a proxy to MCOM Server 
    /// Used to send a mail to external server for scanning
    /// </summary>
    [ComVisible(false)]
    public sealed class ComProxy : IDisposable
    {
        /// <summary>
        /// delgate
        /// </summary>
        [ComVisible(false)]
        public delegate void AsyncCompletionCallback();
        
        /// <summary>
        /// Constructor
        /// </summary>
        public ComProxy(Guid clsid)
        {
            try
            {
                // If creation throws, the error is only logged and comObject stays null, so each
                // later Invoke throws at the COM call, logs it and returns -1.
                comObject = CreateComObject(clsid);
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "Exception [Com Proxy ] : " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~ComProxy()
        {
            Dispose();
        }
        /// <summary>
        /// Creates Com object to MCOMServer
        /// </summary>
        /// <param name="clsid">CLSID to MCOMServcer</param>
        private static IMcComInvoke CreateComObject(Guid clsid)
        {
            // Activates the class with no aggregating outer object and asks for the interface
            // identified by iid, then casts the result; an activation failure reaches the
            // constructor as an exception.
            return (IMcComInvoke)UnsafeNativeMethods.CoCreateInstance(clsid,null,1, iid);
        }

        /// <summary>
        /// Release Com object to MCOM Server
        /// </summary>
        private static void Release(IMcComInvoke comObject)
        {
            if (comObject != null)
            {
                // Drops this wrapper's reference on the COM object.
                Marshal.ReleaseComObject(comObject);
                comObject = null;
            }
        }


        /// <summary>
        /// Antispam processing
        /// </summary>
        public int Invoke(AsyncCompletionCallback asynccompletioncallback, MailItem mailItem, ReceiveMessageEventSource eventsource, String strIPAddress, Int16 nApplyFilter )
        {
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "Invoked AS : " + mailItem.EnvelopeId );
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "nApplyFilter : " + nApplyFilter);
            // -1 is the failure result; it stays unless ComAsyncInvoke is reached and returns.
            int result = -1;
            IMcProxyCallback callback = null;
            CInvocationContext invocationContext = null;
            try
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("ComProxy");
                }
                // The context keeps the client IP address and filter flag together with the mail
                // item, so all of them travel in the single object handed to the COM call.
                invocationContext = new CInvocationContext(asynccompletioncallback, mailItem, eventsource, strIPAddress, nApplyFilter);
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "OnEndofData -- invocationContext AS " + ex.ToString());

                result = -1;
            }

            // The steps sit in separate try blocks, and each one is skipped when the earlier one
            // left its variable null; a disposed proxy therefore returns -1 without ever touching
            // comObject.
            try
            {
                if (invocationContext != null)
                {
                    // The context itself serves as the callback object, since CInvocationContext
                    // is assignable to IMcProxyCallback.
                    callback = invocationContext;
                }
                else
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "callback is null");
                }
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "OnEndofData -- callback AS " + ex.ToString());
                result = -1;
            }

            try
            {
                if (callback != null)
                {
                    // The COM result is passed back to the caller unchanged.
                    result = comObject.ComAsyncInvoke(invocationContext);
                }
                else
                {
                    ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "callback is null");
                }
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "OnEndofData -- ComAsyncInvoke AS " + ex.ToString());
                result = -1;
            }

            return result;
        }



        /// <summary>
        /// Antivirus processing
        /// </summary>
        public int Invoke(AsyncCompletionCallback asynccompletioncallback, MailItem mailItem, CategorizedMessageEventSource eventsource, Int16 nApplyFilter )
        {
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "Invoked AV : " + mailItem.EnvelopeId );
            int result = -1;
            try
            {
                // A disposed proxy throws here, so the catch below logs it and returns -1 instead
                // of calling a released object.
                if (disposed)
                {
                    throw new ObjectDisposedException("ComProxy");
                }
               // Unlike the spam overload, this one passes no IP address; it stores the
               // categorized event source instead.
               CInvocationContext invocationContext =  new CInvocationContext(asynccompletioncallback, mailItem, eventsource, nApplyFilter);

               if (invocationContext != null)
               {
                   result = comObject.ComAsyncInvoke(invocationContext);
               }
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "OnCategorizedMessage -- Invoke AV " + ex.ToString());
                result = -1;
            }

            return result;
        }
        /// <summary>
        /// Callback of IP Filtering
        /// </summary>
        public int Invoke(AsyncCompletionCallback asynccompletioncallback, SmtpSession smtpSession, ConnectEventSource eventsource, String strIPAddress, Int16 nApplyFilter )
        {
            ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "Invoked IP : " + smtpSession.SessionId );
            int result = -1;
            try
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("ComProxy");
                }
                // Carries the SMTP session rather than a mail item, matching the connect-stage
                // event source.
                CInvocationContext invocationContext = new CInvocationContext(asynccompletioncallback, smtpSession, eventsource, strIPAddress, nApplyFilter);
                if (invocationContext != null)
                {
                    result = comObject.ComAsyncInvoke(invocationContext);
                }
            }
            catch (Exception ex)
            {
                ZenleRenDebugClass.LogMessage(ZenleRenLogType.Error, "OnConnect -- Invoke IP " + ex.ToString() + "Stack Trace : " + ex.StackTrace.ToString());
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Release Com object to MCOM Server
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // Release receives a copy of the reference, so the field is cleared here
                // separately.
                Release(comObject);
                comObject = null;
                // Set only after the release, so a second Dispose, including the one from the
                // finalizer, does nothing.
                disposed = true;
                // The COM object is already released, so the finalizer is not needed.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// varaibles
        /// </summary>
        static Guid iid = new Guid("56681ea5-27fd-4261-8f60-82a893d726da");
        /// <summary>
        /// Every Invoke checks this flag; once it is true the proxy cannot be reused.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// All Invoke overloads share this object; it is null when creation failed and after
        /// Dispose.
        /// </summary>
        private IMcComInvoke comObject = null;

    }
}
