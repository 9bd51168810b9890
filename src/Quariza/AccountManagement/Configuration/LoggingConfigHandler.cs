/*
 * Configuration section handler that runs LoggingConfig.Validate and returns a LoggingConfig for
 * the section; parent and context are not used.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class LoggingConfigHandler : IConfigurationSectionHandler
    {
        public LoggingConfigHandler()
        {
        }

        public Object Create( Object parent, Object configContext, XmlNode section )
        {
            LoggingConfig.Validate( section );
            LoggingConfig loggingConfig = new LoggingConfig( section );

            return loggingConfig;
        }
    }
}
