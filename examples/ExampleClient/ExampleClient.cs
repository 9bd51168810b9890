// Example client: does the product server's part. It connects to the AccountManagementService with
// the SSPI stand-in's client sink and calls one AccountManagerController method.
// Usage: ExampleClient.exe URL METHOD [ARGUMENT ...]
//   e.g. ExampleClient.exe tcp://127.0.0.1:8765/AccountManagerController.rem IsAccountLocked QUARIZA jsmith
using System;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Quariza.AccountManagement;
using Quariza.Remoting.Security.SSPI;

namespace Quariza.AccountManagement.Examples
{
    public class ExampleClient
    {
        public static int Main( String[] args )
        {
            BinaryClientFormatterSinkProvider formatter = new BinaryClientFormatterSinkProvider();
            formatter.Next = new ClientChannelSinkProvider();
            ChannelServices.RegisterChannel( new TcpClientChannel( "tcp client", formatter ), false );

            AccountManagerController controller = (AccountManagerController)Activator.GetObject( typeof( AccountManagerController ), args[ 0 ] );
            Object[] parameters = new Object[ args.Length - 2 ];
            Array.Copy( args, 2, parameters, 0, parameters.Length );
            try
            {
                Object result = typeof( AccountManagerController ).InvokeMember( args[ 1 ], BindingFlags.InvokeMethod, null, controller, parameters );
                Console.WriteLine( result != null ? result : "done" );
                return 0;
            }
            catch ( TargetInvocationException e )
            {
                Console.WriteLine( e.InnerException is AccountManagementException ? "AccountManagementException: " + e.InnerException.Message : e.InnerException.ToString() );
                return 1;
            }
        }
    }
}
