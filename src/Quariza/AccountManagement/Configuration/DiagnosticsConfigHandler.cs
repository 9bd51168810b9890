/*
 * Configuration section handler that runs DiagnosticsConfig.Validate and returns a
 * DiagnosticsConfig built from the section; parent and context are ignored, so nothing inherited
 * is merged.
 */
using System;
using System.Configuration;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class DiagnosticsConfigHandler : IConfigurationSectionHandler
    {
        public DiagnosticsConfigHandler()
        {
        }

        public Object Create( Object parent, Object configContext, XmlNode section )
        {
            DiagnosticsConfig.Validate( section );
            DiagnosticsConfig diagnosticsConfig = new DiagnosticsConfig( section );

            return diagnosticsConfig;
        }
    }
}
