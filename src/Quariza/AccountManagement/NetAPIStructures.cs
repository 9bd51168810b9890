using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;


namespace Quariza.AccountManagement
{
    #region Definitions
    /// <summary>
    /// Sequential layout follows declaration order, so these fields must keep this order, count and
    /// type to match the native structure; moving or dropping one shifts every later offset. With
    /// CharSet.Unicode, each LPTStr field is a pointer to a UTF-16 string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct UserInfo1
    {
        /// Name of the user
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Name;

        /// Password of the user
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Password;

        /// password age
        [MarshalAs(UnmanagedType.U4)]
        public int PasswordAge;

        /// If this member is USER_PRIV_GUEST, an account with Guest privileges. 
        /// If this member is USER_PRIV_USER, an account with User privileges. 
        /// If this member is USER_PRIV_ADMIN, an account with Administrator privileges.
        [MarshalAs(UnmanagedType.U4)]
        public int Private;

        /// Path to the home directory of the user 
        [MarshalAs(UnmanagedType.LPTStr)]
        public string HomeDir;

        /// Comment associated with the account
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Comment;

        /// Account control
        [MarshalAs(UnmanagedType.U4)]
        public int Flags;

        /// Script path for logon
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ScriptPath;
    }

    /// <summary>
    /// Same layout rule as UserInfo1: field order and types fix the offsets the marshaller reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct UserInfo20
    {
        /// <summary>
        /// No length is given for the LPTStr strings, so each is read up to its terminating null
        /// character.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Name;

        /// The full name of the user.
        [MarshalAs(UnmanagedType.LPTStr)]
        public string FullName;

        /// Comment associated with the account
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Comment;

        /// Account control
        [MarshalAs(UnmanagedType.U4)]
        public int Flags;

        /// <summary>
        /// Kept as a raw IntPtr, so only the address is copied out; the SID it points to must be
        /// converted while that memory is still valid.
        /// </summary>
        public IntPtr pSID;
    }

    /// <summary>
    /// The first eight fields repeat UserInfo1 in the same order and types, so both structs read
    /// the same leading offsets from the native buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct UserInfo3
    {
        /// Name of the user
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Name;

        /// Password of the user
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Password;

        /// password age
        [MarshalAs(UnmanagedType.U4)] 
        public int PasswordAge;

        /// If this member is USER_PRIV_GUEST, an account with Guest privileges. 
        /// If this member is USER_PRIV_USER, an account with User privileges. 
        /// If this member is USER_PRIV_ADMIN, an account with Administrator privileges.
        [MarshalAs(UnmanagedType.U4)] 
        public int Private;

        /// Path to the home directory of the user 
        [MarshalAs(UnmanagedType.LPTStr)]
        public string HomeDir;

        /// Comment associated with the account
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Comment;

        /// Account control
        [MarshalAs(UnmanagedType.U4)] 
        public int Flags;

        /// Script path for logon
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ScriptPath;

        /// Operator privilege flags
        [MarshalAs(UnmanagedType.U4)]
        public int AuthFlags;

        /// Full name of the user
        [MarshalAs(UnmanagedType.LPTStr)]
        public string FullName;

        /// Comment describing the user
        [MarshalAs(UnmanagedType.LPTStr)]
        public string UserComment;

        /// Parameter string reserved for use by applications
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Parms;

        /// Names of the workstations from which the user can log on 
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Workstations;

        /// Date and time the user last logged onto the server 
        [MarshalAs(UnmanagedType.U4)]
        public int LastLogon;

        /// Date and time the user last logged off the server 
        [MarshalAs(UnmanagedType.U4)]
        public int LastLogoff;

        /// Date and time the account is set to expire 
        [MarshalAs(UnmanagedType.U4)]
        public int AcctExpires;

        /// Maximum amount of disk space the user can occupy 
        [MarshalAs(UnmanagedType.U4)]
        public int MaxStorage;

        /// Number of equal-length time units into which the week is divided
        /// 
        /// For example, if UnitsPerWeek is 168, the logon hours are given 
        /// for every hour, every day of the week. 
        [MarshalAs(UnmanagedType.U4)]
        public int UnitsPerWeek;

        /// Pointer to logon hour information 
        public IntPtr LogonHours;

        /// Number of times the user tried to log on to the account using an incorrect user name
        /// or password.
        [MarshalAs(UnmanagedType.U4)]
        public int BadPwdCount;

        /// Number of times the user has logged on to the account
        [MarshalAs(UnmanagedType.U4)]
        public int NumLogons;

        /// Name of the server the user logged on to 
        [MarshalAs(UnmanagedType.LPTStr)]
        public string LogonServer;

        /// Country code for user's language of choice 
        [MarshalAs(UnmanagedType.U4)]
        public int CountryCode;

        /// Code page for user's language of choice 
        [MarshalAs(UnmanagedType.U4)]
        public int CodePage;

        /// User ID of the account 
        [MarshalAs(UnmanagedType.U4)]
        public int UserID;

        /// Relative ID of the primary global group for the user 
        [MarshalAs(UnmanagedType.U4)]
        public int PrimaryGroupID;

        /// Pointer to path name of the user's profile 
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Profile;

        /// Pointer to drive letter assigned to the user's home directory for logon
        [MarshalAs(UnmanagedType.LPTStr)]
        public string HomeDirDrive;

        /// <summary>
        /// Every U4 field in these structs is declared int, so a native value above 2,147,483,647
        /// reads back as a negative number.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public int PasswordExpired;
    }

    /// <summary>
    /// ForceLogoff's TIMEQ_FOREVER, 0xFFFFFFFF, arrives in this int field as -1, so a check for
    /// never logging off must compare with -1 or cast to uint first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct UserModalsInfo0
    {
        /// Minimum password length 
        [MarshalAs(UnmanagedType.U4)]
        public int MinPasswordLen;

        /// Maximum password age, in seconds.
        [MarshalAs(UnmanagedType.U4)]
        public int MaxPasswordAge;

        /// Minimum password age, in seconds.
        [MarshalAs(UnmanagedType.U4)]
        public int MinPasswordAge;

        /// Forced logoff time, in seconds. If this value is TIMEQ_FOREVER (0xffffffff), 
        /// the users are never logged off.
        [MarshalAs(UnmanagedType.U4)]
        public int ForceLogoff;

        /// Length of the password history queue
        [MarshalAs(UnmanagedType.U4)]
        public int PasswordHistoryLength;
    }
    #endregion
}
