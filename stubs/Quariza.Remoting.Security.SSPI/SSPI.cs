// Stand-in for the maker's Quariza.Remoting.Security.SSPI library, which is not available, and for
// SSPI sign-in itself: the client sink sends the caller's account name as "DOMAIN\user"; the server
// sink refuses a call without it, hands the caller's Windows identity (under Mono, the account of
// that name on this machine) to the configured IWindowsAuthentication, makes it the thread's
// principal and puts the caller's IServerSecurity in the call context under "SecurityCallContext".
// No credentials are checked.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;

namespace Quariza.Remoting.Security.SSPI
{
    public interface IWindowsAuthentication
    {
        void OnAuthenticate( IIdentity identity, out IPrincipal user );
    }

    public interface IServerSecurity
    {
        String CallerName { get; }
    }

    public class ClientChannelSinkProvider : IClientChannelSinkProvider
    {
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink( IChannelSender channel, String url, Object remoteChannelData )
        {
            return new ClientChannelSink( Next.CreateSink( channel, url, remoteChannelData ) );
        }
    }

    public class ServerChannelSinkProvider : IServerChannelSinkProvider
    {
        private IWindowsAuthentication m_Authentication;

        public IServerChannelSinkProvider Next { get; set; }

        // The "authentication" property of the provider names the IWindowsAuthentication type.
        public ServerChannelSinkProvider( IDictionary properties, ICollection providerData )
        {
            m_Authentication = (IWindowsAuthentication)Activator.CreateInstance( Type.GetType( (String)properties[ "authentication" ], true ) );
        }

        public void GetChannelData( IChannelDataStore channelData )
        {
        }

        public IServerChannelSink CreateSink( IChannelReceiver channel )
        {
            return new ServerChannelSink( Next.CreateSink( channel ), m_Authentication );
        }
    }

    internal class ServerSecurity : IServerSecurity
    {
        private String m_CallerName;

        public String CallerName
        {
            get
            {
                return m_CallerName;
            }
        }

        public ServerSecurity( String callerName )
        {
            m_CallerName = callerName;
        }
    }

    internal class ClientChannelSink : IClientChannelSink
    {
        internal const String CallerHeader = "SSPICaller";

        private IClientChannelSink m_Next;

        public IClientChannelSink NextChannelSink
        {
            get
            {
                return m_Next;
            }
        }

        public IDictionary Properties
        {
            get
            {
                return m_Next.Properties;
            }
        }

        public ClientChannelSink( IClientChannelSink next )
        {
            m_Next = next;
        }

        public void ProcessMessage( IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream )
        {
            requestHeaders[ CallerHeader ] = CallerName();
            m_Next.ProcessMessage( msg, requestHeaders, requestStream, out responseHeaders, out responseStream );
        }

        public void AsyncProcessRequest( IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream )
        {
            headers[ CallerHeader ] = CallerName();
            m_Next.AsyncProcessRequest( sinkStack, msg, headers, stream );
        }

        public void AsyncProcessResponse( IClientResponseChannelSinkStack sinkStack, Object state, ITransportHeaders headers, Stream stream )
        {
            sinkStack.AsyncProcessResponse( headers, stream );
        }

        public Stream GetRequestStream( IMessage msg, ITransportHeaders headers )
        {
            return null;
        }

        // Under Mono the identity's name has no domain: the user's domain is taken from the environment.
        private static String CallerName()
        {
            String name = WindowsIdentity.GetCurrent().Name;
            return name.IndexOf( '\\' ) < 0 ? Environment.UserDomainName + "\\" + name : name;
        }
    }

    internal class ServerChannelSink : IServerChannelSink
    {
        private IServerChannelSink m_Next;
        private IWindowsAuthentication m_Authentication;

        public IServerChannelSink NextChannelSink
        {
            get
            {
                return m_Next;
            }
        }

        public IDictionary Properties
        {
            get
            {
                return m_Next.Properties;
            }
        }

        public ServerChannelSink( IServerChannelSink next, IWindowsAuthentication authentication )
        {
            m_Next = next;
            m_Authentication = authentication;
        }

        public ServerProcessing ProcessMessage( IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream )
        {
            String caller = (String)requestHeaders[ ClientChannelSink.CallerHeader ];
            if ( String.IsNullOrEmpty( caller ) )
            {
                throw new RemotingException( "The call was not authenticated" );
            }
            WindowsIdentity identity = new WindowsIdentity( caller.Substring( caller.IndexOf( '\\' ) + 1 ) );
            IPrincipal user;
            m_Authentication.OnAuthenticate( identity, out user );
            Thread.CurrentPrincipal = user != null ? user : new WindowsPrincipal( identity );
            CallContext.SetData( "SecurityCallContext", new ServerSecurity( caller ) );
            return m_Next.ProcessMessage( sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream );
        }

        public void AsyncProcessResponse( IServerResponseChannelSinkStack sinkStack, Object state, IMessage msg, ITransportHeaders headers, Stream stream )
        {
            sinkStack.AsyncProcessResponse( msg, headers, stream );
        }

        public Stream GetResponseStream( IServerResponseChannelSinkStack sinkStack, Object state, IMessage msg, ITransportHeaders headers )
        {
            return null;
        }
    }
}
