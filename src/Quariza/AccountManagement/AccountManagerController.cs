/*
 * Remotable front end for account operations. The constructor picks an IAccountManager
 * implementation from the host type and construction string; each public account operation then
 * throttles, authorizes and delegates to it. Throttling uses one static counter shared by every
 * instance, which is bumped atomically on each gated call and zeroed by a timer every reset
 * interval. Authorization accepts a caller whose normalized name is in the authorized-user list,
 * or a current principal in the configured local group. Every failure leaves as an
 * AccountManagementException that has already raised FireOnError; unexpected exceptions are
 * wrapped under ErrorCode.Unexpected.
 */
using System;
using System.Threading;

using System.Diagnostics;
using System.Collections.Specialized;

using Quariza.Remoting.Security.SSPI;
using System.Runtime.Remoting.Messaging;
using Quariza.Utils.Diagnostics;
using Quariza.Utils;

namespace Quariza.AccountManagement
{
    public class AccountManagerController : MarshalByRefObject
    {
        /// <summary>
        /// Static, so all controller instances in the process share one budget; each gated call
        /// increments it and ResetRequestCount zeroes it.
        /// </summary>
        private static int sm_RequestCount;
        private IAccountManager m_AccountManager;
        private String m_AuthorizedGroup;
        private int m_MaxNumberOfRequests;
        /// <summary>
        /// Period, in milliseconds, of the timer that zeroes the request counter.
        /// </summary>
        private int m_ResetInterval;
        /// <summary>
        /// Held in a field so the timer stays referenced; an unreferenced System.Threading.Timer
        /// can be garbage collected and stop firing.
        /// </summary>
        private Timer m_Timer;
        /// <summary>
        /// Compared against the caller's lowercased, domain-flattened name in IsAuthorized, so
        /// entries must already be in that form to match.
        /// </summary>
        private StringCollection m_AuthorizedUsers;
        /// <summary>
        /// Forwarded unchanged to the account manager's ResetPassword; what it enforces is decided
        /// by that implementation.
        /// </summary>
        private Boolean m_RespectPasswordPolicy;

        private static TraceSwitch sm_TraceLevel = new TraceSwitch( "AccountManagement", "Tracing switch for all account management entities" );

        public AccountManagerController( HostType hostType, String constructionString, String authorizedGroup, StringCollection authorizedUsers, int interval, int maxNumberOfRequests, Boolean respectPasswordPolicyFlag )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                try
                {
                    m_AuthorizedGroup = authorizedGroup;
                    m_AuthorizedUsers = authorizedUsers;
                    // Constructing any instance resets the shared counter, including the budget
                    // used by instances already serving calls.
                    sm_RequestCount = 0;
                    m_ResetInterval = interval;
                    m_MaxNumberOfRequests = maxNumberOfRequests;
                    m_RespectPasswordPolicy = respectPasswordPolicyFlag;
                    // COM treats the construction string as a program id. DotNET uses the built-in
                    // AccountManager when the string is empty; otherwise the string is a type name
                    // for Type.GetType. A host type matching neither case leaves m_AccountManager
                    // null, and later calls then fail with a NullReferenceException wrapped as
                    // Unexpected.
                    switch ( hostType )
                    {
                        case HostType.COM:
                            if ( Tracer != null )
                            {
                                Tracer.TraceVerbose( "Using custom Account Manager: " + constructionString );
                            }
                            m_AccountManager = new CustomAccountManager( constructionString );
                            break;
                        case HostType.DotNET:
                            if ( constructionString.Length == 0 )
                            {
                                if ( Tracer != null )
                                {
                                    Tracer.TraceVerbose( "Using built-in Account Manager" );
                                }
                                m_AccountManager = new AccountManager();
                            }
                            else
                            {
                                if ( Tracer != null )
                                {
                                    Tracer.TraceVerbose( "Using .NET Account Manager: " + constructionString );
                                }
                                // With throwOnError true, an unknown type fails here. A type that
                                // does not implement IAccountManager fails the cast with
                                // InvalidCastException. Both surface as Unexpected.
                                m_AccountManager = (IAccountManager)Activator.CreateInstance( Type.GetType( constructionString, true ) );
                            }
                            break;
                    }
                    TimerCallback timerDelegate = new TimerCallback( ResetRequestCount );
                    // The first reset comes after 2000 ms and then one every m_ResetInterval ms.
                    // An interval of 0 or -1 gives a single reset, after which the counter only
                    // grows. Any other negative interval throws and surfaces as Unexpected.
                    m_Timer = new Timer( timerDelegate, null, 2000, m_ResetInterval );
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        public int AuthenticateUser( String domainName, String userName, String password )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                int nADStatus = (int)AuthenticationResult.NotAuthenticated;
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Domain: " + domainName + " User: " + userName );
                }
                try
                {
                    // Interlocked.Increment returns the new count, and only counts below the
                    // maximum pass. With m_MaxNumberOfRequests 5, the first four calls in an
                    // interval run and the fifth, seeing 5, gets Busy. Rejected and unauthorized
                    // calls still use up the budget, and a maximum of 0 or 1 rejects every call.
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        // Authorization is checked after throttling, so the budget is spent before
                        // the caller's identity is examined.
                        if ( this.IsAuthorized() )
                        {
                            nADStatus = m_AccountManager.AuthenticateUser( domainName, userName, password );
                        }
                        else
                        {
                            // Thrown inside the try, so the first catch below reports it once
                            // through FireOnError before it propagates.
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }

                return nADStatus;
            }
        }

        /// <summary>
        /// Uses the same throttle and authorization gate as AuthenticateUser. The configured
        /// password-policy flag is forwarded, so the remote caller has no say in it.
        /// </summary>
        public void ResetPassword( String domainName, String userName, String newPassword )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Domain: " + domainName + " User: " + userName );
                }
                try
                {
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        if ( this.IsAuthorized() )
                        {
                            m_AccountManager.ResetPassword( domainName, userName, newPassword, m_RespectPasswordPolicy );
                        }
                        else
                        {
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Gated like the other operations; all the actual work happens in the selected account
        /// manager.
        /// </summary>
        public void UnlockAccount( String domainName, String userName )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Domain: " + domainName + " User: " + userName );
                }
                try
                {
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        if ( this.IsAuthorized() )
                        {
                            m_AccountManager.UnlockAccount( domainName, userName );
                        }
                        else
                        {
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Returns straight from inside the try. With the COM host type this reaches
        /// CustomAccountManager, which forwards to the component's IsAccountLocked method.
        /// </summary>
        public Boolean IsAccountLocked( String domainName, String userName )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Domain: " + domainName + " User: " + userName );
                }
                try
                {
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        if ( this.IsAuthorized() )
                        {
                            return m_AccountManager.IsAccountLocked( domainName, userName );
                        }
                        else
                        {
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Public name differs from the manager method it forwards to, GetUserAccountSID; the
        /// string format is whatever that implementation returns.
        /// </summary>
        public String GetUserSID( String domainName, String userName )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Domain: " + domainName + " User: " + userName );
                }
                try
                {
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        if ( this.IsAuthorized() )
                        {
                            return m_AccountManager.GetUserAccountSID( domainName, userName );
                        }
                        else
                        {
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Gated and delegated like the others, with the manager's string returned unchanged.
        /// </summary>
        public String GetUserFullName( String domainName, String userName )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "Domain: " + domainName + " User: " + userName );
                }
                try
                {
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        if ( this.IsAuthorized() )
                        {
                            return m_AccountManager.GetUserFullName( domainName, userName );
                        }
                        else
                        {
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Takes no user arguments, so nothing is traced, but it still uses up one request from the
        /// shared budget.
        /// </summary>
        public String GetDomainName()
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                try
                {
                    if ( Interlocked.Increment( ref sm_RequestCount ) < m_MaxNumberOfRequests )
                    {
                        if ( this.IsAuthorized() )
                        {
                            return m_AccountManager.GetDomainName();
                        }
                        else
                        {
                            throw new AccountManagementException( ErrorCode.Unauthorized );
                        }
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Busy );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Unlike the account operations, this call is not counted against the request budget; only
        /// authorization gates it.
        /// </summary>
        public void SendEMailNotification( String Recipient, String Subject, String Body )
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                try
                {
                    if ( this.IsAuthorized() )
                    {
                        // No server is set on this MailSender, so serverType keeps its default of
                        // stMAPI and send takes the Extended MAPI path with the default profile.
                        MailSender _mailSender = new MailSender();
                        _mailSender.Recipient = Recipient;
                        _mailSender.Subject = Subject;
                        _mailSender.MessageText = Body;
                        // send reports a delivery failure by returning false, not by throwing, and
                        // the result is not inspected here, so this method returns normally in
                        // that case.
                        _mailSender.send();
                    }
                    else
                    {
                        throw new AccountManagementException( ErrorCode.Unauthorized );
                    }
                }
                catch ( AccountManagementException e )
                {
                    e.FireOnError();
                    throw e;
                }
                catch ( Exception e )
                {
                    AccountManagementException wrapper = new AccountManagementException( ErrorCode.Unexpected, e );
                    wrapper.FireOnError();
                    throw wrapper;
                }
            }
        }

        /// <summary>
        /// Returning null gives the remoted object an infinite lease, so remoting never disconnects
        /// it for inactivity.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
            return null;
        }
        }

        /// <summary>
        /// Reads the caller from the IServerSecurity stored in the call context under
        /// "SecurityCallContext". If none is stored, reading CallerName throws, and the calling
        /// operation reports Unexpected.
        /// </summary>
        private Boolean IsAuthorized()
        {
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                Boolean bIsAuthorized = false;
                IServerSecurity localSecurity = (IServerSecurity)CallContext.GetData( "SecurityCallContext" );
                String strCaller = localSecurity.CallerName.ToLower();
                string strNetCaller = strCaller;
                AccountManagementHelper accessHelper = new AccountManagementHelper();
                // Example: caller "DOM\Bob" is lowercased to "dom\bob"; the helper then may
                // replace "dom" with the name DsGetDcName reports, and lowercases the result
                // again.
                accessHelper.GetShortDomainName( ref strNetCaller );
                if ( Tracer != null )
                {
                    Tracer.TraceVerbose( "The caller is: " + strCaller );
                    Tracer.TraceVerbose( "The flat caller name is: " + strNetCaller );
                }
                // StringCollection.Contains compares case-sensitively, which is why both the
                // caller name and the configured entries are lowercased first.
                if ( m_AuthorizedUsers.Contains( strNetCaller ) )
                {
                    return true;
                }
                // Fallback check: is Thread.CurrentPrincipal in the machine-local group
                // MachineName\group? This tests the thread principal, not the name taken from the
                // call context.
                bIsAuthorized = Thread.CurrentPrincipal.IsInRole( Environment.MachineName + "\\" + m_AuthorizedGroup );

                return bIsAuthorized;
            }
        }
        /// <summary>
        /// Timer callback. It is static because the counter it clears is static, and
        /// Interlocked.Exchange keeps the write atomic against concurrent increments.
        /// </summary>
        private static void ResetRequestCount( Object state )
        {
            Interlocked.Exchange( ref sm_RequestCount, 0 );
        }
    }
}
