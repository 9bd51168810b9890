/*
 * Configuration section handler that runs ExtensionsConfig.Validate and returns an
 * ExtensionsConfig parsed from the section, ignoring parent and context.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class ExtensionsConfigHandler : IConfigurationSectionHandler
    {
        public ExtensionsConfigHandler()
        {
        }

        public Object Create( Object parent, Object configContext, XmlNode section )
        {
            ExtensionsConfig.Validate( section );
            ExtensionsConfig extensionsConfig = new ExtensionsConfig( section );

            return extensionsConfig;
        }
    }
}
