/*
 * Runs AccountManager against a fresh copy of the sample account database for each test. xUnit
 * builds a new instance of the class per test, so each test starts from the same accounts,
 * whatever earlier tests changed. Return codes seen here: 0 when sign-in succeeds, 2 for an
 * unknown user or domain, a disabled account, a wrong password or a locked account, and 1 for
 * members of the password-reset deny group. Failures are checked through the error fields of
 * AccountManagementException.
 */
using System;
using Xunit;

namespace Quariza.AccountManagement.Tests
{
    // AccountManager as the controller creates it, against the Windows account API stand-in.
    public class AccountManagerTests
    {
        /// <summary>
        /// Fields are initialised in declaration order, so SECURITY_ACCOUNTS_DB already names this
        /// test's copy when the AccountManager below is created.
        /// </summary>
        private AccountDatabase m_Database = new AccountDatabase();
        private AccountManager m_AccountManager = new AccountManager();

        [Fact]
        public void AuthenticateUserChecksPasswordAndLocksAfterRepeatedFailures()
        {
            Assert.Equal( 0, m_AccountManager.AuthenticateUser( "QUARIZA", "jsmith", "Welcome#2026" ) );
            // A local account is addressed with the machine name as its domain.
            Assert.Equal( 0, m_AccountManager.AuthenticateUser( Environment.MachineName, "helpdesk", "Desk#2026" ) );
            Assert.Equal( 2, m_AccountManager.AuthenticateUser( "QUARIZA", "nobodyhere", "Welcome#2026" ) );
            Assert.Equal( 2, m_AccountManager.AuthenticateUser( "NODOMAIN", "jsmith", "Welcome#2026" ) );
            Assert.Equal( 2, m_AccountManager.AuthenticateUser( "QUARIZA", "pdisabled", "Disabled#2026" ) );
            // Three wrong passwords in a row lock the account. It is still unlocked before each of
            // the three attempts and locked after the third, and then even the correct password
            // gives 2.
            for ( int attempt = 0; attempt < 3; attempt++ )
            {
                Assert.False( m_AccountManager.IsAccountLocked( "QUARIZA", "jsmith" ) );
                Assert.Equal( 2, m_AccountManager.AuthenticateUser( "QUARIZA", "jsmith", "wrong" ) );
            }
            Assert.True( m_AccountManager.IsAccountLocked( "QUARIZA", "jsmith" ) );
            Assert.Equal( 2, m_AccountManager.AuthenticateUser( "QUARIZA", "jsmith", "Welcome#2026" ) );
        }

        // Needs the group "<machine>\Track-It! Password Reset Deny" with the member nobody
        // (uid 65534, the RID of rdenied) in the system group database: .ci/run adds it.
        [Fact]
        public void AuthenticateUserGivesOneToMembersOfThePasswordResetDenyGroup()
        {
            Assert.Equal( 1, m_AccountManager.AuthenticateUser( "QUARIZA", "rdenied", "Denied#2026" ) );
        }

        [Fact]
        public void UnlockAccountUnlocksOnlyLockedEnabledAccounts()
        {
            Assert.True( m_AccountManager.IsAccountLocked( "QUARIZA", "mlocked" ) );
            m_AccountManager.UnlockAccount( "QUARIZA", "mlocked" );
            Assert.False( m_AccountManager.IsAccountLocked( "QUARIZA", "mlocked" ) );
            // Field 7 is the bad-password count; unlocking resets it to "0".
            Assert.Equal( "0", m_Database.Account( "mlocked" )[ 7 ] );
            Assert.Equal( 0, m_AccountManager.AuthenticateUser( "QUARIZA", "mlocked", "Locked#2026" ) );

            // jsmith is not locked, so unlocking fails. AccountStatus carries the account's flags,
            // 0x201 for jsmith.
            AccountManagementException e = Assert.Throws<AccountManagementException>( () => m_AccountManager.UnlockAccount( "QUARIZA", "jsmith" ) );
            Assert.Equal( ErrorCode.CannotUnlockPassword, e.ErrorCode );
            Assert.Equal( 0x201, e.AccountStatus );

            // pdisabled reports as locked, but because it is disabled the unlock is refused.
            Assert.True( m_AccountManager.IsAccountLocked( "QUARIZA", "pdisabled" ) );
            Assert.Throws<AccountManagementException>( () => m_AccountManager.UnlockAccount( "QUARIZA", "pdisabled" ) );
        }

        [Fact]
        public void ResetPasswordRespectingPolicyChangesThePasswordAndClearsTheForcedChange()
        {
            // Field 6 is the expired flag; a reset that respects policy clears it while leaving
            // the flags at 0x201.
            m_AccountManager.ResetPassword( "QUARIZA", "jsmith", "Changed#2026", true );
            Assert.Equal( 0, m_AccountManager.AuthenticateUser( "QUARIZA", "jsmith", "Changed#2026" ) );
            Assert.Equal( "0", m_Database.Account( "jsmith" )[ 6 ] );
            Assert.Equal( 0x201, m_Database.Flags( "jsmith" ) );

            // "short" has 5 characters against a minimum of 8. The rejected reset leaves the
            // expired flag as it was.
            AccountManagementException e = Assert.Throws<AccountManagementException>( () => m_AccountManager.ResetPassword( "QUARIZA", "jsmith", "short", true ) );
            Assert.Equal( ErrorCode.PasswordViolatesPolicy, e.ErrorCode );
            Assert.Equal( NetAPIErrorCode.NERR_PasswordTooShort, e.NetApiErrorCode );
            Assert.Equal( SecondaryErrorCode.PasswordTooShort, e.NetApiSecondaryErrorCode );
            Assert.Equal( 8, e.MinPasswordLength );
            Assert.Equal( "0", m_Database.Account( "jsmith" )[ 6 ] );

            // kfixed's account forbids password changes, so even a password that meets the policy
            // is refused.
            e = Assert.Throws<AccountManagementException>( () => m_AccountManager.ResetPassword( "QUARIZA", "kfixed", "Changed#2026", true ) );
            Assert.Equal( ErrorCode.CannotResetPassword, e.ErrorCode );
        }

        [Fact]
        public void ResetPasswordWithoutPolicySetsThePasswordUnlessTheAccountForbidsIt()
        {
            m_AccountManager.ResetPassword( "QUARIZA", "jsmith", "Other#2026", false );
            Assert.Equal( 0, m_AccountManager.AuthenticateUser( "QUARIZA", "jsmith", "Other#2026" ) );

            // The minimum length of 8 is enforced even when policy is not respected.
            AccountManagementException e = Assert.Throws<AccountManagementException>( () => m_AccountManager.ResetPassword( "QUARIZA", "jsmith", "short", false ) );
            Assert.Equal( ErrorCode.PasswordViolatesPolicy, e.ErrorCode );
            Assert.Equal( 8, e.MinPasswordLength );

            // Disabled, locked and fixed-password accounts all refuse the reset. Each exception
            // reports the flags read back from the database.
            foreach ( String userName in new String[] { "pdisabled", "mlocked", "kfixed" } )
            {
                e = Assert.Throws<AccountManagementException>( () => m_AccountManager.ResetPassword( "QUARIZA", userName, "Other#2026", false ) );
                Assert.Equal( ErrorCode.CannotResetPassword, e.ErrorCode );
                Assert.Equal( m_Database.Flags( userName ), e.AccountStatus );
            }
        }

        [Fact]
        public void AccountInformationComesFromTheAccountDatabase()
        {
            Assert.Equal( "S-1-5-21-1004336348-1177238915-682003330-1105", m_AccountManager.GetUserAccountSID( "QUARIZA", "jsmith" ) );
            // An empty domain finds the local helpdesk account, whose SID has a different prefix
            // from the domain account's.
            Assert.Equal( "S-1-5-21-3623811015-3361044348-30300820-1001", m_AccountManager.GetUserAccountSID( "", "helpdesk" ) );
            Assert.Equal( "John Smith", m_AccountManager.GetUserFullName( "QUARIZA", "jsmith" ) );

            AccountManagementException e = Assert.Throws<AccountManagementException>( () => m_AccountManager.GetUserFullName( "QUARIZA", "nobodyhere" ) );
            Assert.Equal( ErrorCode.NetUserGetInfo, e.ErrorCode );
            Assert.Equal( NetAPIErrorCode.NERR_UserNotFound, e.NetApiErrorCode );

            e = Assert.Throws<AccountManagementException>( () => m_AccountManager.GetUserAccountSID( "QUARIZA", "nobodyhere" ) );
            Assert.Equal( 1332, e.Win32ErrorCode );

            // An unknown domain already fails at the domain-controller lookup, before the user is
            // considered.
            e = Assert.Throws<AccountManagementException>( () => m_AccountManager.IsAccountLocked( "NODOMAIN", "jsmith" ) );
            Assert.Equal( ErrorCode.NetGetDCName, e.ErrorCode );
            Assert.Equal( NetAPIErrorCode.NERR_DCNotFound, e.NetApiErrorCode );
        }

        [Fact]
        public void AddUserAccountRightRecordsTheRightOnTheAccount()
        {
            // Adding a right the account already has changes nothing. Field 9 keeps the rights
            // comma-separated, in the order they were first added.
            m_AccountManager.AddUserAccountRight( "QUARIZA", "jsmith", "SeServiceLogonRight" );
            m_AccountManager.AddUserAccountRight( "QUARIZA", "jsmith", "SeBatchLogonRight" );
            m_AccountManager.AddUserAccountRight( "QUARIZA", "jsmith", "SeServiceLogonRight" );
            Assert.Equal( "SeServiceLogonRight,SeBatchLogonRight", m_Database.Account( "jsmith" )[ 9 ] );

            Assert.Throws<AccountManagementException>( () => m_AccountManager.AddUserAccountRight( "QUARIZA", "nobodyhere", "SeServiceLogonRight" ) );
        }

        [Fact]
        public void PasswordPolicyAndUserNames()
        {
            // The domain's minimum is 8, so "short" is reported as too short. The machine's
            // minimum is 6, so "Desk#1", with exactly 6 characters, yields Unknown as its error
            // code.
            PasswordPolicyInfo policy = m_AccountManager.GetPasswordPolicyInfo( "QUARIZA", "jsmith", "short" );
            Assert.Equal( 8, policy.MinPasswordLength );
            Assert.Equal( SecondaryErrorCode.PasswordTooShort, policy.ErrorCode );
            policy = m_AccountManager.GetPasswordPolicyInfo( Environment.MachineName, "helpdesk", "Desk#1" );
            Assert.Equal( 6, policy.MinPasswordLength );
            Assert.Equal( SecondaryErrorCode.Unknown, policy.ErrorCode );

            String domain = null, user = null;
            m_AccountManager.SplitUpUsername( @"QUARIZA\jsmith", ref domain, ref user );
            Assert.Equal( "QUARIZA", domain );
            Assert.Equal( "jsmith", user );
            // Without a backslash, the domain comes back as an empty string and the whole input is
            // the user name.
            m_AccountManager.SplitUpUsername( "jsmith", ref domain, ref user );
            Assert.Equal( "", domain );
            Assert.Equal( "jsmith", user );

            // The whole name is lowercased. A known DNS domain such as quariza.local is cut to its
            // short name quariza, while an unknown one is only lowercased.
            String name = @"quariza.local\JSmith";
            new AccountManagementHelper().GetShortDomainName( ref name );
            Assert.Equal( @"quariza\jsmith", name );
            name = @"unknown.local\JSmith";
            new AccountManagementHelper().GetShortDomainName( ref name );
            Assert.Equal( @"unknown.local\jsmith", name );
        }
    }
}
