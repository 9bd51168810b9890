/*
 * Shared account-management types: distinct bit values for account status, integer codes for the
 * outcome of an authentication, and a sequential Unicode struct that a domain controller lookup
 * result is marshaled into.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Quariza.AccountManagement
{
	/// <summary>
	/// Each member is a distinct single bit, so several can be combined or tested with bitwise
	/// operators.
	/// </summary>
	public enum AccountStatusMask
    {
		AccountLockedOut = 0x00000010,
		AccountDisabled = 0x00000002,
		CanNotChangePassword = 0x00000040,
		PasswordExpired = 0x00800000
	}

	public enum AuthenticationResult
	{
		Success = 0,
		NotAuthorized = 1,
		NotAuthenticated = 2
	}

    #region Domain data structures
    /// <summary>
    /// Field order and types must stay as they are, because Marshal.PtrToStructure fills them in
    /// this sequence from the native buffer.
    /// </summary>
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
        internal struct DOMAIN_CONTROLLER_INFO
    {
        [MarshalAs( UnmanagedType.LPTStr )]
        public string DomainControllerName;
        [MarshalAs( UnmanagedType.LPTStr )]
        public string DomainControllerAddress;
        public uint DomainControllerAddressType;
        public Guid DomainGuid;
        [MarshalAs( UnmanagedType.LPTStr )]
        public string DomainName;
        [MarshalAs( UnmanagedType.LPTStr )]
        public string DnsForestName;
        public uint Flags;
        [MarshalAs( UnmanagedType.LPTStr )]
        public string DcSiteName;
        [MarshalAs( UnmanagedType.LPTStr )]
        public string ClientSiteName;
    }
    #endregion
}
