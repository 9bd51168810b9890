// Example of a customer's COM account manager, for HostType.COM: an account is locked when it is
// listed, as DOMAIN\user, in LockedAccounts.txt in the program's folder. Under Mono its [ProgId]
// is found in the program's folder in place of the COM registry: copy ExampleAccountManager.dll there.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Quariza.AccountManagement.Examples
{
    [ComVisible( true )]
    [ProgId( "Example.AccountManager" )]
    public class ExampleAccountManager
    {
        public Boolean IsAccountLocked( String domainName, String userName )
        {
            String lockedAccounts = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "LockedAccounts.txt" );
            if ( File.Exists( lockedAccounts ) )
            {
                foreach ( String account in File.ReadAllLines( lockedAccounts ) )
                {
                    if ( string.Compare( account.Trim(), domainName + "\\" + userName, true ) == 0 )
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
