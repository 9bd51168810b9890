/*
 * Adapts a COM component, named by a program id, to IAccountManager; the component is created once
 * in the constructor, and only IsAccountLocked calls into it.
 */
using System;

using Quariza.Utils.COM;

namespace Quariza.AccountManagement
{
    public class CustomAccountManager : IAccountManager
    {
        private String m_programId;
        private COMObject m_comObject;

        public CustomAccountManager( String programId )
        {
            m_programId = programId;
            InitializeState();
        }
        public int AuthenticateUser( String domainName, String userName, String password )
        {
            return 0;
        }
        public Boolean IsAccountLocked( String domainName, String userName )
        {
            // Parameters are positional: index 0 carries the domain and index 1 the user. The COM
            // method's return value is unboxed to Boolean, so any other return type throws
            // InvalidCastException.
            COMMethodParameters parameters = new COMMethodParameters( 2 );

            parameters.SetValue( 0, domainName );
            parameters.SetValue( 1, userName );
            return (Boolean)m_comObject.InvokeMethod( "IsAccountLocked", parameters );
        }
        public void ResetPassword( String domainName, String userName, String newPassword, Boolean respectPasswordPolicy )
        {
        }
        public void UnlockAccount( String domainName, String userName )
        {
        }
        public String GetUserAccountSID( String domainName, String userName )
        {
            return "" ;
        }
        public String GetDomainName()
        {
            return "";
        }
        public String GetUserFullName( String domainName, String userName )
        {
            return "" ;
        }

        #region helper methods
        private void InitializeState()
        {
            // An empty program id creates no object, which leaves m_comObject null when
            // IsAccountLocked runs.
            if( m_programId.Length > 0 )
            {
                m_comObject = new COMObject( m_programId );
            }
        }
        #endregion
    }
}
