/*
 * Defines, under a fixed GUID, the IUnknown-based callback passed to ComAsyncInvoke. Some methods
 * act on the current mail or connection, some return data through ref or out parameters, and some
 * set a score or header status. For an IUnknown interface the method order fixes the vtable
 * layout, so members must keep their order, and new ones go at the end to stay compatible with the
 * other side.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenleRen.E12Agents.McTxAgent
{
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    [Guid("5bf8a6c1-dcc9-4553-ae43-90faacb3d17d")]
    public interface IMcProxyCallback
    {
        void AsyncCompletion();
        void AddWarningAsAttachment();
        void RejectMail();
        void AcceptAndDelete();
        void DropConnection();
        void DeleteMail();
        void SetSystemJunkFolder(String strSysJunkFolder);
        void GetSenderAddr(ref String strAddress);
        void GetRecipientCount(ref Int32 nLength);
        void GetRecipientList(ref String[] strAddress);
        void GetArrivalTime(ref Int32 nYear, ref Int32 nMonth, ref Int32 nDay, ref Int32 nHour, ref Int32 nMin, ref Int32 nSec);
        void CheckFilters(ref Int16 nFilters);
        void GetMailInfo(ref Int32 nSelf, ref String strEhlo, ref String strSenderIP, ref String strSubject, ref String strSenderAddr, ref Int32 nRecipientCount, ref String[] strRecipientAddr, ref Double dtArrivalTime, ref Int16 nFilters);
        void SetSCLScore(Int16 nSCLScore);
        void SetTIEStatusInHeader(Int16 scannedForTIE);
        void GetTIEStatusFromHeader(out Int16 scannedForTIE);
        void GetSenderIPAddr(ref String strSenderIPAddress);
        void RejectIP();
        void DropIP();
        void SPFCheckHost(ref Int64 score);
    }
}
