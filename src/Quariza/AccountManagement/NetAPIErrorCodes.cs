/*
 * Defines fixed numeric codes for network account-management results and a small struct that pairs
 * a secondary error code with a minimum password length; the file has no logic, only values for
 * other code to compare or carry.
 */
using Microsoft.Win32;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace Quariza.AccountManagement
{
    #region Definitions

    public enum NetAPIErrorCode
    {
        NERR_BASE = 2100,
        ERROR_ACCESS_DENIED = 0x005,
        ERROR_INVALID_PARAMETER = 0x0057,
        NotEnoughPrivileges = 0x00000041,
        PasswordPolicyViolation = 0x0000051f,
        ERROR_INVALID_PASSWORD = 0x00056,
        /// <summary>
        /// These codes are offsets from NERR_BASE, so NERR_UserNotFound works out to 2100 + 121 =
        /// 2221.
        /// </summary>
        NERR_InvalidComputer = NERR_BASE + 251,
        NERR_NotPrimary = NERR_BASE + 126,
        NERR_SpeGroupOp = NERR_BASE + 134,
        NERR_LastAdmin = NERR_BASE + 352,
        NERR_BadPassword = NERR_BASE + 103,
        NERR_PasswordTooShort = NERR_BASE + 145,
        NERR_UserNotFound = NERR_BASE + 121,
        NERR_DCNotFound = NERR_BASE + 353
    }

    public enum SecondaryErrorCode
    {
        Unknown = 1000, // base
        PasswordTooShort = 1001,
    }

    /// <summary>
    /// Carries a SecondaryErrorCode together with a minimum password length as one value.
    /// </summary>
    public struct PasswordPolicyInfo
    {
        public SecondaryErrorCode ErrorCode;
        public int MinPasswordLength;
    }

    #endregion
}
