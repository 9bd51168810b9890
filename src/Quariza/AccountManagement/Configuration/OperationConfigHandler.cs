/*
 * Configuration section handler that runs OperationConfig.Validate and returns an OperationConfig
 * parsed from the section, ignoring parent and context.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class OperationConfigHandler : IConfigurationSectionHandler
    {
        public OperationConfigHandler()
        {
        }

        public Object Create( Object parent, Object configContext, XmlNode section )
        {
            OperationConfig.Validate( section );
            OperationConfig operationConfig = new OperationConfig( section );

            return operationConfig;
        }
    }
}
