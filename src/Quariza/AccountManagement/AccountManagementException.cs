/*
 * Carries an ErrorCode for a failed account operation, plus optional Win32 and NetAPI error codes,
 * a secondary NetAPI code, a minimum password length and an account status that callers fill in
 * after construction. All six values survive serialization, such as a trip across remoting:
 * GetObjectData writes them under fixed keys and the protected constructor reads the same keys
 * back. GetLastWin32Error captures the thread's last Win32 error, and FireOnError writes one trace
 * line when the AccountManagement switch allows errors.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Quariza.AccountManagement
{
    [Serializable]
    public class AccountManagementException : Exception
    {
        private ErrorCode m_ErrorCode;
        private int m_Win32ErrorCode;
        private NetAPIErrorCode m_NetApiErrorCode;
        private SecondaryErrorCode m_NetApiSecondaryErrorCode;
        private int m_MinPasswordLength;
        private int m_AccountStatus;

        /// <summary>
        /// Static, so one switch governs every instance; its level comes from the configuration
        /// entry named AccountManagement, and FireOnError writes only when that level is Error or
        /// higher.
        /// </summary>
        private static TraceSwitch sm_TraceLevel = new TraceSwitch( "AccountManagement", "Tracing switch for all account management entities" );

        public AccountManagementException( ErrorCode errorCode ) : this( errorCode, null )
        {
        }

        /// <summary>
        /// The base message is the error name, but the Message override rebuilds the text from the
        /// fields, so a NetApiErrorCode set later still shows.
        /// </summary>
        public AccountManagementException( ErrorCode errorCode, Exception innerException ) : base( errorCode.ToString(), innerException )
        {
            m_ErrorCode = errorCode;
        }

        /// <summary>
        /// Each key must match one written by GetObjectData, and GetInt32 throws if a key is
        /// absent, so adding a field means changing both methods.
        /// </summary>
        protected AccountManagementException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
            m_ErrorCode = (ErrorCode)info.GetInt32( "ErrorCode" );
            m_Win32ErrorCode = info.GetInt32( "Win32ErrorCode" );
            m_NetApiErrorCode = (NetAPIErrorCode)info.GetInt32( "NetApiErrorCode" );
            m_NetApiSecondaryErrorCode = (SecondaryErrorCode)info.GetInt32( "NetApiSecondaryErrorCode" );
            m_MinPasswordLength = info.GetInt32( "MinPasswordLength" );
            m_AccountStatus = info.GetInt32( "AccountStatus" );
        }

        [SecurityPermission( SecurityAction.Demand, SerializationFormatter = true )]
        public override void GetObjectData( SerializationInfo info, StreamingContext context )
        {
            base.GetObjectData( info, context );
            info.AddValue( "ErrorCode", (int)m_ErrorCode );
            info.AddValue( "Win32ErrorCode", m_Win32ErrorCode );
            info.AddValue( "NetApiErrorCode", (int)m_NetApiErrorCode );
            info.AddValue( "NetApiSecondaryErrorCode", (int)m_NetApiSecondaryErrorCode );
            info.AddValue( "MinPasswordLength", m_MinPasswordLength );
            info.AddValue( "AccountStatus", m_AccountStatus );
        }

        public ErrorCode ErrorCode
        {
            get
            {
                return m_ErrorCode;
            }
        }

        /// <summary>
        /// Read-only: the value is set only by GetLastWin32Error or by deserialization.
        /// </summary>
        public int Win32ErrorCode
        {
            get
            {
                return m_Win32ErrorCode;
            }
        }

        public NetAPIErrorCode NetApiErrorCode
        {
            get
            {
                return m_NetApiErrorCode;
            }
            set
            {
                m_NetApiErrorCode = value;
            }
        }

        public SecondaryErrorCode NetApiSecondaryErrorCode
        {
            get
            {
                return m_NetApiSecondaryErrorCode;
            }
            set
            {
                m_NetApiSecondaryErrorCode = value;
            }
        }

        public int MinPasswordLength
        {
            get
            {
                return m_MinPasswordLength;
            }
            set
            {
                m_MinPasswordLength = value;
            }
        }

        public int AccountStatus
        {
            get
            {
                return m_AccountStatus;
            }
            set
            {
                m_AccountStatus = value;
            }
        }

        public override String Message
        {
            get
            {
                // Zero means no NetAPI code was set, so only the error name is shown; otherwise
                // both enum values appear, as names or as numbers when a value is not a named
                // member.
                if ( m_NetApiErrorCode == 0 )
                {
                    return m_ErrorCode.ToString();
                }
                return m_ErrorCode + " (NetAPI " + m_NetApiErrorCode + ")";
            }
        }

        /// <summary>
        /// Must run straight after the failing P/Invoke call, before any other call that sets the
        /// last error; it is meaningful only for imports declared with SetLastError, such as
        /// LogonUser.
        /// </summary>
        public void GetLastWin32Error()
        {
            m_Win32ErrorCode = Marshal.GetLastWin32Error();
        }

        public void FireOnError()
        {
            // A zero Win32 code and a null inner exception are left out of the line.
            Trace.WriteLineIf( sm_TraceLevel.TraceError, "AccountManagementException: " + Message + ( m_Win32ErrorCode != 0 ? " Win32 error " + m_Win32ErrorCode : "" ) + ( InnerException != null ? " " + InnerException : "" ) );
        }
    }
}
