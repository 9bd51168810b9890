/*
 * Starts the account-management server. It turns each active "File" tracing destination into a
 * Trace listener, reads the security, password and extension sections of the configuration, and
 * picks the account manager host from the active AccountManagers entries. It then builds one
 * AccountManagerController and publishes it over .NET Remoting under
 * "AccountManagerController.rem". Main calls Start and then blocks, so the process stays up to
 * serve remote calls. The listeners are added before anything else in Start so that Trace output
 * written during the rest of it reaches them.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using Quariza.Utils.Diagnostics;

namespace Quariza.AccountManagement
{
    public class AccountManagementService
    {
        private static TraceSwitch sm_TraceLevel = new TraceSwitch( "AccountManagement", "Tracing switch for all account management entities" );

        public static void Main()
        {
            Start();
            Console.WriteLine( "AccountManagementService is running; press Ctrl+C to stop it." );
            // Nothing ever wakes this thread; the published controller serves calls until the
            // process is stopped.
            Thread.Sleep( Timeout.Infinite );
        }

        public static void Start()
        {
            DiagnosticsConfig generalSettings = (DiagnosticsConfig)ConfigurationManager.GetSection( "AccountManagement/GeneralSettings" );
            DiagnosticsConfig tracingDestinations = (DiagnosticsConfig)ConfigurationManager.GetSection( "AccountManagement/TracingDestinations" );
            // GetSection gives null when the section is missing from the configuration, so a
            // missing TracingDestinations section ends Start here with a NullReferenceException.
            foreach ( DestinationConfig destination in tracingDestinations.Destinations )
            {
                // The destination type is compared ignoring case, so "file" also matches; inactive
                // entries and other types are skipped.
                if ( destination.Active && string.Compare( destination.Type, "File", true ) == 0 )
                {
                    // The log is opened for appending, so a restart adds to the existing file
                    // rather than replacing it.
                    Trace.Listeners.Add( new TextWriterTraceListener( new StreamWriter( destination.LogName, true, Encoding.UTF8, generalSettings.BufferSize ) ) );
                }
            }

            // When the switch is off, Tracer is null; a using block accepts null and then skips
            // Dispose, which is why each trace call below checks for null.
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( typeof( AccountManagementService ), new StackFrame() ) : null )
            {
                SecurityConfig authorizedLocalGroup = (SecurityConfig)ConfigurationManager.GetSection( "AccountManagement/AuthorizedLocalGroup" );
                SecurityConfig authorizedUsers = (SecurityConfig)ConfigurationManager.GetSection( "AccountManagement/AuthorizedUsers" );
                SecurityConfig controllerSettings = (SecurityConfig)ConfigurationManager.GetSection( "AccountManagement/ControllerSettings" );
                OperationConfig passwordResetting = (OperationConfig)ConfigurationManager.GetSection( "AccountManagement/PasswordResetting" );
                ExtensionsConfig accountManagers = (ExtensionsConfig)ConfigurationManager.GetSection( "AccountManagement/AccountManagers" );

                HostType hostType = HostType.DotNET;
                String constructionString = "";
                // Later active entries override earlier ones: an active COM entry followed by an
                // active DotNet entry ends as DotNET. With no active entry, the host stays DotNET
                // with an empty construction string. System is compared case-sensitively, unlike
                // the destination type above.
                foreach ( AccountManagerConfig accountManager in accountManagers.AccountManagers )
                {
                    if ( accountManager.Active && string.Compare( accountManager.System, "COM" ) == 0 )
                    {
                        hostType = HostType.COM;
                        constructionString = accountManager.ProgId;
                    }
                    if ( accountManager.Active && string.Compare( accountManager.System, "DotNet" ) == 0 )
                    {
                        hostType = HostType.DotNET;
                        // For example, Type "X.Manager" and Assembly "X" give "X.Manager, X".
                        constructionString = accountManager.Type + ", " + accountManager.Assembly;
                    }
                }
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Account manager: " + hostType + " " + constructionString );
                }

                AccountManagerController controller = new AccountManagerController( hostType, constructionString, authorizedLocalGroup.AuthorizedLocalGroup, authorizedUsers.AuthorizedUsers, controllerSettings.TimeInterval, controllerSettings.MaximumNumberOfRequests, passwordResetting.RespectPasswordPolicy );

                // Registers the channels and sink providers described in the program's own
                // configuration file.
                RemotingConfiguration.Configure( AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false );
                // One instance serves every caller, so any state the controller keeps is shared
                // between all of them.
                RemotingServices.Marshal( controller, "AccountManagerController.rem" );
            }
        }
    }
}
