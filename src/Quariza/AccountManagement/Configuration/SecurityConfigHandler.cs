/*
 * Configuration section handler that runs SecurityConfig.Validate and returns a SecurityConfig
 * parsed from the section, ignoring parent and context.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class SecurityConfigHandler : IConfigurationSectionHandler
    {
        public SecurityConfigHandler()
        {
        }

        public Object Create( Object parent, Object configContext, XmlNode section )
        {
            SecurityConfig.Validate( section );
            SecurityConfig securityConfig = new SecurityConfig( section );

            return securityConfig;
        }
    }
}
