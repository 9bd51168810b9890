/*
 * Builds security settings from one of three sections, selected by element name compared
 * case-insensitively. AuthorizedLocalGroup gives the group name. AuthorizedUsers gives a
 * normalized account list. ControllerSettings gives the throttle interval and the request maximum
 * per interval. Each instance fills only the members of its own section; the others stay null or
 * 0.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace Quariza.AccountManagement
{
    public class SecurityConfig
    {
        private String m_AuthorizedLocalGroup;
        private int m_TimeInterval;
        private int m_MaxNumberOfRequests;
        private StringCollection m_AuthorizedUsers;

        public String AuthorizedLocalGroup
        {
            get
            {
                return m_AuthorizedLocalGroup;
            }
        }
        public StringCollection AuthorizedUsers
        {
            get
            {
                return m_AuthorizedUsers;
            }
        }
        public int TimeInterval
        {
            get
            {
                return m_TimeInterval;
            }
        }
        public int MaximumNumberOfRequests
        {
            get
            {
                return m_MaxNumberOfRequests;
            }
        }

        public SecurityConfig( XmlNode section )
        {
            if( string.Compare( section.Name, "AuthorizedLocalGroup", true )  == 0 )
            {
                m_AuthorizedLocalGroup = section.Attributes[ "name" ].Value;
            }
            else
            {
                if( string.Compare( section.Name, "AuthorizedUsers", true )  == 0 )
                {
                    string strServerName = "";
                    uint status = 0;
                    IntPtr serverInfo;
                    // Level 100 server info supplies the local server name used to expand ".\"
                    // account prefixes; if the call fails, the name stays empty.
                    status = SDKNTAccountHelper.NetServerGetInfo( null, 100, out serverInfo );
                    if( status == 0 ) // NERR_Success
                    {
                        // The structure is copied out before NetApiBufferFree releases the buffer,
                        // so its fields are read while the memory is still valid.
                        ServerInfo100 info = (ServerInfo100)Marshal.PtrToStructure( serverInfo, typeof( ServerInfo100 ) );
                        status = SDKNTAccountHelper.NetApiBufferFree( serverInfo );
                        strServerName = info.ServerName;
                    }
                    m_AuthorizedUsers = new StringCollection();
                    string strAccountName;
                    foreach ( XmlNode userNode in section.SelectNodes( "AuthorizedUser" ) )
                    {
                        strAccountName = userNode.Attributes[ "name" ].Value;
                        strAccountName = strAccountName.Trim();
                        // Replace acts on every occurrence. With server name HOST1, ".\admin"
                        // becomes "HOST1\admin" and the helper then normalizes and lowercases it.
                        // If the server lookup failed, it becomes "\admin", which the helper only
                        // lowercases because the backslash is at index 0.
                        strAccountName = strAccountName.Replace( ".\\", strServerName + '\\' );

                        AccountManagementHelper accessHelper = new AccountManagementHelper();
                        accessHelper.GetShortDomainName( ref strAccountName );
                        m_AuthorizedUsers.Add( strAccountName );
                    }
                }
                else
                {
                    if( string.Compare( section.Name, "ControllerSettings", true ) == 0 )
                    {
                        string timeInterval = section.Attributes[ "timeInterval" ].Value;
                        string maxNumberOfRequests = section.Attributes[ "maxNumberOfRequestsDuringInterval" ].Value;
                        // Both values are required integers, and malformed text throws
                        // FormatException; they set the interval and the request maximum for the
                        // throttle.
                        m_TimeInterval = int.Parse( timeInterval );
                        m_MaxNumberOfRequests = int.Parse( maxNumberOfRequests );
                    }
                }
            }
        }

        public static bool Validate( XmlNode section )
        {
            return true;
        }
    }
}
