/*
 * Reads the PasswordResetting section's RespectWindowsPasswordPolicy attribute into a flag; any
 * other section name leaves the flag false.
 */
using System;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class OperationConfig
    {
        private Boolean m_RespectPasswordPolicy;
        public Boolean RespectPasswordPolicy
        {
            get
            {
                return m_RespectPasswordPolicy;
            }
        }

        public OperationConfig( XmlNode section )
        {
            if( string.Compare( section.Name, "PasswordResetting", true ) == 0 )
            {
                // The attribute is required; only "yes", in any letter case, turns the flag on, so
                // "true" leaves it off.
                String respectPolicyStr = section.Attributes[ "RespectWindowsPasswordPolicy" ].Value;
                m_RespectPasswordPolicy = false;
                if( string.Compare( respectPolicyStr, "yes", true ) == 0 )
                {
                    m_RespectPasswordPolicy = true;
                }
            }
        }

        public static bool Validate( XmlNode section )
        {
            return true;
        }
    }
}
