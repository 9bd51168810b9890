using System.Linq;
using System.DirectoryServices;

namespace Quariza.AccountManagement
{
    #region Definitions

    /// <summary>
    /// Every member has an explicit number from 1000 up, so adding or reordering members leaves the
    /// existing values unchanged; a new code should take the next free number, 1013.
    /// </summary>
    public enum ErrorCode
    {
        AuthenticateUser = 1000,
        IsAccountLocked = 1001,
        ResetPassword = 1002,
        UnlockAccount = 1003,
        Unauthorized = 1004,
        Busy = 1005,
        Unexpected = 1006,
        NetUserGetInfo = 1007,
        NetUserSetInfo = 1008,
        NetGetDCName = 1009,
        CannotResetPassword = 1010,
        CannotUnlockPassword = 1011,
        PasswordViolatesPolicy = 1012,
    }

    /// <summary>
    /// DotNET is 0, so a HostType field that was never assigned reads as DotNET.
    /// </summary>
    public enum HostType
    {
        DotNET = 0,
        COM = 1,
    }

    /// <summary>
    /// Every member except GetDomainName identifies the account by a separate domain name and user
    /// name rather than one combined string.
    /// </summary>
    public interface IAccountManager
    {
        /// <summary>
        /// Validates the username/password combination (including the domain name)
        /// </summary>
        int AuthenticateUser(string domainName, string userName, string password);

        /// <summary>
        /// Checks if the account is locked.
        /// </summary>
        /// <returns>True if account is locked, false otherwise</returns>
        bool IsAccountLocked(string domainName, string userName);

        /// <summary>
        /// Updates the users password
        /// </summary>
        /// <param name="newPassword">new password follows the password policy specified by the caller</param>
        void ResetPassword(string domainName, string userName, string newPassword, bool respectPasswordPolicy);

        /// <summary>
        /// Unlocks the BadPassword policy account.
        /// </summary>
        void UnlockAccount(string domainName, string userName);

        /// <summary>
        /// Gets the account security identifier
        /// </summary>
        /// <returns>The account security identifier (SID)</returns>
        string GetUserAccountSID(string domainName, string userName);

        /// <summary>
        /// Gets the Domain name
        /// </summary>
        string GetDomainName();

        /// <summary>
        /// Gets the UserFullname string back from the system.
        /// </summary>
        /// <returns>The account's full name</returns>
        string GetUserFullName(string domainName, string userName);
    }

    #endregion
}
