using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Quariza.AccountManagement.Tests
{
    // A copy of the sample account database of stubs/winapi for one test, named by SECURITY_ACCOUNTS_DB.
    public class AccountDatabase
    {
        /// <summary>
        /// GetTempFileName has already created this file, so the copy below has to overwrite it.
        /// </summary>
        public readonly String Path = System.IO.Path.GetTempFileName();

        public AccountDatabase()
        {
            File.Copy( System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "accounts.txt" ), Path, true );
            // The variable is process-wide, so the assembly turns test parallelization off and the
            // last AccountDatabase created is the one in use.
            Environment.SetEnvironmentVariable( "SECURITY_ACCOUNTS_DB", Path );
        }

        // The fields of an account's line: account DOMAIN USER PASSWORD FLAGS RID EXPIRED BAD FULL-NAME RIGHTS
        public String[] Account( String userName )
        {
            // Single throws if the user has no account line or has more than one.
            return File.ReadAllLines( Path ).Select( line => line.Split( '\t' ) ).Single( fields => fields[ 0 ] == "account" && fields[ 2 ] == userName );
        }

        public int Flags( String userName )
        {
            // FLAGS is stored in hexadecimal, so "201" gives 0x201 (513).
            return Convert.ToInt32( Account( userName )[ 4 ], 16 );
        }
    }
}
