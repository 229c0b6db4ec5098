/*
 * Binds by GUID to an IUnknown-based COM interface whose one method receives an IMcProxyCallback
 * and returns an Int32.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ZenleRen.E12Agents.McTxAgent
{
    [ComImport]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("56681ea5-27fd-4261-8f60-82a893d726da")]
    [SuppressUnmanagedCodeSecurity]
    public interface IMcComInvoke
    {
        Int32 ComAsyncInvoke(IMcProxyCallback callback);
    }
}
