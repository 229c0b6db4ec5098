/*
 * Declares the ole32.dll COM object-creation entry point for callers inside this assembly.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ZenleRen.E12Agents.McTxAgent
{
	/// <summary>
	/// Helper class to prevent display of SuppressUnmanagedCodeSecurityAttribute warning (FxCop)
	/// </summary>
	[
	ComVisible(false),
	SuppressUnmanagedCodeSecurity
	]
	internal sealed class UnsafeNativeMethods
	{
		/// <summary>
		/// With PreserveSig false, a failing HRESULT is thrown as an exception and the created
		/// interface becomes the return value.
		/// </summary>
		[ DllImport("ole32.dll", PreserveSig=false) ]
		[ return: MarshalAs(UnmanagedType.IUnknown) ]
		internal extern static object CoCreateInstance(
			[MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
			[MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
			uint dwClsContext,
			[MarshalAs(UnmanagedType.LPStruct)] Guid riid);
	}
}
