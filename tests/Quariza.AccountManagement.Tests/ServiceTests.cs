using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Xml;
using Quariza.Remoting.Security.SSPI;
using Xunit;

namespace Quariza.AccountManagement.Tests
{
    // The service as its start code sets it up, each test with its own copy of the service's App.config,
    // called over remoting through the SSPI stand-in as the example client calls it.
    public class ServiceTests
    {
        private AccountDatabase m_Database = new AccountDatabase();
        private String m_TraceFile = Path.GetTempFileName();

        /// <summary>
        /// The client channel is registered once per process. A second channel with the same name
        /// would be refused. The SSPI client sink follows the binary formatter, so it adds the
        /// caller header to the serialized request.
        /// </summary>
        static ServiceTests()
        {
            BinaryClientFormatterSinkProvider formatter = new BinaryClientFormatterSinkProvider();
            formatter.Next = new ClientChannelSinkProvider();
            ChannelServices.RegisterChannel( new TcpClientChannel( "tcp client", formatter ), false );
        }

        private AccountManagerController StartService( Action<XmlDocument> configure )
        {
            XmlDocument config = new XmlDocument();
            config.Load( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "AccountManagementService.exe.config" ) );
            // This authorizes the account running the tests, which is the name the client sink
            // sends.
            Set( config, "//AuthorizedUser", "name", @".\" + Environment.UserName );
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            String port = ( (IPEndPoint)listener.LocalEndpoint ).Port.ToString();
            // The port is released again so that the service's channel can bind it.
            listener.Stop();
            Set( config, "//channel", "port", port );
            // Each test traces to its own file.
            Set( config, "//Destination", "fileName", m_TraceFile );
            // The test's changes run after these defaults, so they can override them.
            configure( config );
            String configFile = Path.GetTempFileName();
            config.Save( configFile );

            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = configFile;
            // A separate AppDomain is needed because a domain's configuration file is fixed when
            // the domain is created. Each service keeps its own port.
            AppDomain.CreateDomain( "AccountManagementService:" + port, null, setup ).DoCallBack( AccountManagementService.Start );
            // GetObject only builds a proxy; the service is first contacted by the first call.
            return (AccountManagerController)Activator.GetObject( typeof( AccountManagerController ), "tcp://127.0.0.1:" + port + "/AccountManagerController.rem" );
        }

        private static void Set( XmlDocument config, String xpath, String attribute, String value )
        {
            ( (XmlElement)config.SelectSingleNode( xpath ) ).SetAttribute( attribute, value );
        }

        [Fact]
        public void AuthorizedCallerGetsTheAccountsAnswers()
        {
            AccountManagerController controller = StartService( config => { } );
            Assert.Equal( 0, controller.AuthenticateUser( "QUARIZA", "jsmith", "Welcome#2026" ) );
            Assert.True( controller.IsAccountLocked( "QUARIZA", "mlocked" ) );
            controller.UnlockAccount( "QUARIZA", "mlocked" );
            Assert.False( controller.IsAccountLocked( "QUARIZA", "mlocked" ) );
            controller.ResetPassword( "QUARIZA", "jsmith", "Changed#2026" );
            Assert.Equal( 0, controller.AuthenticateUser( "QUARIZA", "jsmith", "Changed#2026" ) );
            Assert.Equal( "S-1-5-21-1004336348-1177238915-682003330-1105", controller.GetUserSID( "QUARIZA", "jsmith" ) );
            Assert.Equal( "John Smith", controller.GetUserFullName( "QUARIZA", "jsmith" ) );
            Assert.Equal( Environment.UserName, controller.GetDomainName() );

            String subject = "Password reset " + Guid.NewGuid();
            controller.SendEMailNotification( "jsmith@quariza.local", subject, "Your password was reset." );
            // The Mail folder is shared by all tests, so the subject is made unique with a Guid
            // and Single demands exactly one match.
            String mail = Directory.GetFiles( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Mail" ) ).Select( File.ReadAllText ).Single( text => text.Contains( subject ) );
            Assert.Contains( "To: jsmith@quariza.local", mail );
            Assert.Contains( "Your password was reset.", mail );
        }

        [Fact]
        public void AccountManagementExceptionReachesTheCaller()
        {
            AccountManagerController controller = StartService( config => { } );
            AccountManagementException e = Assert.Throws<AccountManagementException>( () => controller.UnlockAccount( "QUARIZA", "jsmith" ) );
            Assert.Equal( ErrorCode.CannotUnlockPassword, e.ErrorCode );
            Assert.Equal( 0x201, e.AccountStatus );
            e = Assert.Throws<AccountManagementException>( () => controller.ResetPassword( "QUARIZA", "jsmith", "short" ) );
            Assert.Equal( NetAPIErrorCode.NERR_PasswordTooShort, e.NetApiErrorCode );
            Assert.Equal( "PasswordViolatesPolicy (NetAPI NERR_PasswordTooShort)", e.Message );
        }

        [Fact]
        public void CallerNotInAuthorizedUsersIsUnauthorized()
        {
            AccountManagerController controller = StartService( config =>
            {
                Set( config, "//AuthorizedUser", "name", @".\someoneelse" );
                // Pointing the authorized group at the deny group removes the caller's group
                // authorization as well as its name.
                Set( config, "//AuthorizedLocalGroup", "name", "Track-It! Password Reset Deny" );
            } );
            AccountManagementException e = Assert.Throws<AccountManagementException>( () => controller.IsAccountLocked( "QUARIZA", "mlocked" ) );
            Assert.Equal( ErrorCode.Unauthorized, e.ErrorCode );
            // Sending mail is checked for authorization like the account calls.
            e = Assert.Throws<AccountManagementException>( () => controller.SendEMailNotification( "jsmith@quariza.local", "Subject", "Body" ) );
            Assert.Equal( ErrorCode.Unauthorized, e.ErrorCode );
        }

        // Needs the caller in the group <machine>\Track-It! Password Reset Operators (.ci/run adds it).
        [Fact]
        public void MemberOfTheAuthorizedGroupIsAuthorized()
        {
            AccountManagerController controller = StartService( config => Set( config, "//AuthorizedUser", "name", @".\someoneelse" ) );
            Assert.Equal( "John Smith", controller.GetUserFullName( "QUARIZA", "jsmith" ) );
        }

        [Fact]
        public void CallsPastTheMaximumAreBusyUntilTheIntervalResetsTheCount()
        {
            AccountManagerController controller = StartService( config =>
            {
                // This allows at most 3 calls per 1000 ms.
                Set( config, "//ControllerSettings", "timeInterval", "1000" );
                Set( config, "//ControllerSettings", "maxNumberOfRequestsDuringInterval", "3" );
            } );
            AccountManagementException busy = null;
            for ( int call = 0; call < 10 && busy == null; call++ )
            {
                // Record.Exception gives null when no exception is thrown, and "as" gives null for
                // any other exception type, so only an AccountManagementException stops the loop.
                busy = Record.Exception( () => controller.GetUserFullName( "QUARIZA", "jsmith" ) ) as AccountManagementException;
            }
            // busy stays null if none of the ten calls was refused, which fails the test here.
            Assert.Equal( ErrorCode.Busy, busy.ErrorCode );
            // This waits well past the 1000 ms interval, so the count is reset before the next
            // call.
            Thread.Sleep( 3500 );
            Assert.Equal( "John Smith", controller.GetUserFullName( "QUARIZA", "jsmith" ) );
        }

        [Fact]
        public void ActiveComAccountManagerAnswersIsAccountLocked()
        {
            // The database also has mlocked locked, yet the answer for it is false, so the active
            // COM manager answers from this list.
            File.WriteAllText( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "LockedAccounts.txt" ), @"QUARIZA\jsmith" );
            AccountManagerController controller = StartService( config => Set( config, "//AccountManager", "active", "yes" ) );
            Assert.True( controller.IsAccountLocked( "QUARIZA", "jsmith" ) );
            Assert.False( controller.IsAccountLocked( "QUARIZA", "mlocked" ) );
        }

        [Fact]
        public void ActiveDotNetAccountManagerAnswers()
        {
            AccountManagerController controller = StartService( config =>
            {
                Set( config, "//AccountManager", "system", "DotNet" );
                // The assembly and type name the class that the service creates as its account
                // manager.
                Set( config, "//AccountManager", "assembly", "Quariza.AccountManagement" );
                Set( config, "//AccountManager", "type", "Quariza.AccountManagement.AccountManager" );
                Set( config, "//AccountManager", "active", "yes" );
            } );
            Assert.Equal( "John Smith", controller.GetUserFullName( "QUARIZA", "jsmith" ) );
        }

        [Fact]
        public void ActiveFileDestinationReceivesTheTrace()
        {
            AccountManagerController controller = StartService( config => { } );
            controller.GetUserFullName( "QUARIZA", "jsmith" );
            // The file is shared for writing because the running service may still hold it open.
            using ( StreamReader reader = new StreamReader( new FileStream( m_TraceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) )
            {
                String trace = reader.ReadToEnd();
                Assert.Contains( "Quariza.AccountManagement.AccountManagerController.GetUserFullName: Domain: QUARIZA User: jsmith", trace );
                // Trace lines read "type.method: message". Here NetGetDCName returned 0.
                Assert.Contains( "Quariza.AccountManagement.AccountManager.GetServer: NetGetDCName: 0", trace );
            }
        }
    }
}
