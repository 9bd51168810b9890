/*
 * Reads an AccountManagers section into a list of AccountManagerConfig entries, one per child
 * AccountManager element, reading whichever attributes that entry's system value calls for.
 * Sections under any other name leave AccountManagers null.
 */
using System;
using System.Collections;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class ExtensionsConfig
    {
        private ArrayList m_AccountManagers;

        private static string sm_AccountManagersXPath = "AccountManager";

        public ArrayList AccountManagers
        {
            get
            {
                return m_AccountManagers;
            }
        }

        public ExtensionsConfig( XmlNode section )
        {
            // The section name is matched ignoring case, unlike the system value below.
            if( string.Compare( section.Name, "AccountManagers", true ) == 0 )
            {
                m_AccountManagers = new ArrayList();
                string system, active, programId, assembly, type;
                foreach ( XmlNode accountManagerNode in section.SelectNodes( sm_AccountManagersXPath ) )
                {
                    system = accountManagerNode.Attributes[ "system" ].Value;
                    // system and active are required on every element; if either is missing,
                    // reading Value throws NullReferenceException.
                    active = accountManagerNode.Attributes[ "active" ].Value;
                    programId = "";
                    assembly = "";
                    type = "";
                    // string.Compare without ignoreCase is case-sensitive. "COM" reads programId
                    // and "DotNet" reads assembly and type; "com", "DOTNET" or any other value
                    // keeps all three empty.
                    if( string.Compare( system, "COM" ) == 0 )
                    {
                        programId = accountManagerNode.Attributes[ "programId" ].Value;
                    }
                    else
                    {
                        if( string.Compare( system, "DotNet" ) == 0 )
                        {
                            assembly = accountManagerNode.Attributes[ "assembly" ].Value;
                            type = accountManagerNode.Attributes[ "type" ].Value;
                        }
                    }

                    m_AccountManagers.Add( new AccountManagerConfig( system, active, programId, assembly, type ) );
                }
            }
        }

        public static bool Validate( XmlNode section )
        {
            return true;
        }
    }

    public class AccountManagerConfig
    {
		private string m_System;
		private Boolean m_Active;
		private string m_ProgId;
		private string m_Assembly;
		private string m_Type;

        public string System
        {
            get
            {
                return m_System;
            }
        }
        public Boolean Active
        {
            get
            {
                return m_Active;
            }
        }
        public string ProgId
        {
            get
            {
                return m_ProgId;
            }
        }
        public string Assembly
        {
            get
            {
                return m_Assembly;
            }
        }
        public string Type
        {
            get
            {
                return m_Type;
            }
        }

        public AccountManagerConfig( string system, string active, string progId, string assembly, string type )
        {
			m_System = system;
			m_ProgId = progId;
			m_Assembly = assembly;
			m_Type = type;
			m_Active = false;
			// Active is true only for "yes" in any letter case; any other text, including "true",
			// leaves it false.
			if ( string.Compare( active, "yes", true ) == 0 )
				m_Active = true;
		}
    }
}
