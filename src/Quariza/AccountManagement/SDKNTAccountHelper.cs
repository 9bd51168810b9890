/*
 * Declares P/Invoke signatures for Windows logon, NetAPI user, server and domain controller
 * queries, account SID lookup and LSA policy rights, plus the structs and constants they take. The
 * struct names follow NetAPI information levels, so UserInfo1003 goes with NetUserSetInfo level
 * 1003, UserInfo1008 with level 1008 and ServerInfo100 with NetServerGetInfo level 100. Results
 * come back owned by the caller: NetAPI out buffers go to NetApiBufferFree, LogonUser tokens to
 * CloseHandle and policy handles to LsaClose.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Quariza.AccountManagement
{
    #region Definitions
    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
    public struct UserInfo1003
    {
        /// New password of the user
        [MarshalAs( UnmanagedType.LPTStr )]
        public string Password;
    }

    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
    public struct UserInfo1008
    {
        /// Account control
        [MarshalAs( UnmanagedType.U4 )]
        public int Flags;
    }

    [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
    public struct ServerInfo100
    {
        /// Information level platform (PLATFORM_ID_NT = 500)
        [MarshalAs( UnmanagedType.U4 )]
        public int PlatformId;

        /// Name of the server
        [MarshalAs( UnmanagedType.LPTStr )]
        public string ServerName;
    }

    /// <summary>
    /// Length and MaximumLength count bytes, not characters, and Buffer need not end in a null: a
    /// five-character name gives Length 10.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    public struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    [StructLayout( LayoutKind.Sequential )]
    public struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public int Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }
    #endregion

    public class SDKNTAccountHelper
    {
        public enum LogonType
        {
            LOGON32_LOGON_NETWORK = 3,
        }

        public enum LogonProvider
        {
            LOGON32_PROVIDER_DEFAULT = 0,
        }

        /// <summary>
        /// Bit flags tested with a mask against UserInfo1008.Flags; for example 0x12 has both
        /// UF_ACCOUNTDISABLE (0x02) and UF_LOCKOUT (0x10) set.
        /// </summary>
        [Flags]
        public enum UserInfo1Flags
        {
            UF_ACCOUNTDISABLE = 0x00000002,
            UF_LOCKOUT = 0x00000010,
            UF_PASSWD_CANT_CHANGE = 0x00000040,
        }

        public enum LSAPolicyAccessRights
        {
            /// <summary>
            /// The two parts combine to 0x000F0FFF.
            /// </summary>
            POLICY_ALL_ACCESS = 0x00000FFF | 0x000F0000,
        }

        /// <summary>
        /// Returns nonzero on success; on failure the Win32 error is kept for
        /// Marshal.GetLastWin32Error because SetLastError is set.
        /// </summary>
        [DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        public static extern int LogonUser( string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken );

        [DllImport( "kernel32.dll", SetLastError = true )]
        public static extern bool CloseHandle( IntPtr hObject );

        /// <summary>
        /// The NetAPI imports return their status directly, zero on success, and are declared
        /// without SetLastError, so the returned status is what to report.
        /// </summary>
        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern uint NetUserGetInfo( string servername, string username, int level, out IntPtr bufptr );

        /// <summary>
        /// When a parameter is rejected, parm_err receives the index of the offending field in the
        /// buffer passed at the given level.
        /// </summary>
        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern uint NetUserSetInfo( string servername, string username, int level, IntPtr buf, out int parm_err );

        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern uint NetUserChangePassword( string domainname, string username, string oldpassword, string newpassword );

        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern uint NetUserModalsGet( string servername, int level, out IntPtr bufptr );

        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern uint NetServerGetInfo( string servername, int level, out IntPtr bufptr );

        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern uint NetGetDCName( string servername, string domainname, out IntPtr bufptr );

        [DllImport( "netapi32.dll" )]
        public static extern uint NetApiBufferFree( IntPtr Buffer );

        [DllImport( "netapi32.dll", CharSet = CharSet.Unicode )]
        public static extern int DsGetDcName( string ComputerName, string DomainName, int DomainGuid, string SiteName, uint Flags, out IntPtr pDOMAIN_CONTROLLER_INFO );

        /// <summary>
        /// Usually called twice: a first call with cbSid and cchReferencedDomainName at zero fails
        /// and writes the sizes needed, which the second call then uses.
        /// </summary>
        [DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        public static extern int LookupAccountName( string lpSystemName, string lpAccountName, IntPtr Sid, ref int cbSid, StringBuilder ReferencedDomainName, ref int cchReferencedDomainName, ref int peUse );

        [DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        public static extern int ConvertSidToStringSid( IntPtr pSID, [MarshalAs( UnmanagedType.LPWStr )] ref string pStringSid );

        /// <summary>
        /// The LSA imports return an NTSTATUS rather than a Win32 code; LsaNtStatusToWinError turns
        /// it into one.
        /// </summary>
        [DllImport( "advapi32.dll" )]
        public static extern uint LsaOpenPolicy( ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, uint DesiredAccess, out IntPtr PolicyHandle );

        /// <summary>
        /// CountOfRights must equal the number of strings in UserRights.
        /// </summary>
        [DllImport( "advapi32.dll" )]
        public static extern uint LsaAddAccountRights( IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, uint CountOfRights );

        [DllImport( "advapi32.dll" )]
        public static extern uint LsaClose( IntPtr ObjectHandle );

        [DllImport( "advapi32.dll" )]
        public static extern uint LsaNtStatusToWinError( uint Status );

        [DllImport( "advapi32.dll" )]
        public static extern IntPtr FreeSid( IntPtr pSid );
    }
}
