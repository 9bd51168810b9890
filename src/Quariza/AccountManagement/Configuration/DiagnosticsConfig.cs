/*
 * Parses diagnostics configuration sections into a DiagnosticsConfig, choosing what to read by the
 * section's element name, compared case-insensitively. A GeneralSettings section yields
 * BufferSize. A TracingDestinations section yields Destinations, with one DestinationConfig per
 * child Destination element. Any other name leaves BufferSize at 0 and Destinations null.
 */
using System;
using System.Collections;
using System.Xml;

namespace Quariza.AccountManagement
{
    public class DiagnosticsConfig
    {
        private int m_BufferSize;
		private ArrayList m_Destinations;

		private static string sm_DestinationsXPath = "Destination";

		public int BufferSize
        {
            get
            {
                return m_BufferSize;
            }
            set
            {
                m_BufferSize = value;
            }
        }

		public ArrayList Destinations
        {
            get
            {
                return m_Destinations;
            }
        }

        public DiagnosticsConfig( XmlNode section )
        {
            if ( string.Compare( section.Name, "GeneralSettings", true ) == 0 )
            {
                // int.Parse throws FormatException for non-numeric text, and a missing attribute
                // throws NullReferenceException; either fails the section load.
                m_BufferSize = int.Parse( section.Attributes[ "tracingBufferSize" ].Value );
            }
            else
            {
                if ( string.Compare( section.Name, "TracingDestinations", true ) == 0 )
                {
                    m_Destinations = new ArrayList();
					string type, active, filename;
					foreach ( XmlNode destinationNode in section.SelectNodes( sm_DestinationsXPath ) )
					{
						type = destinationNode.Attributes[ "type" ].Value;
						active = destinationNode.Attributes[ "active" ].Value;
						filename = "";
						// fileName is optional; without it, the log goes to
						// AccountManagementService.trace directly under the application base
						// directory.
						if( destinationNode.Attributes[ "fileName" ] != null )
						{
							filename = destinationNode.Attributes[ "fileName" ].Value;
						}
						else
						{
							filename = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "AccountManagementService.trace";
						}

						m_Destinations.Add( new DestinationConfig( type, active, filename ) );
					}
                }
            }
        }

        public static bool Validate( XmlNode section )
        {
            return true;
        }
    }

    public class DestinationConfig
    {
		private string m_Type;
		private Boolean m_Active;
		private String m_LogName;

        public string Type
        {
            get
            {
                return m_Type;
            }
        }
		public Boolean Active
        {
            get
            {
                return m_Active;
            }
        }
        public string LogName
        {
            get
            {
                return m_LogName;
            }
        }

		public DestinationConfig( string type, string active, string logName )
        {
			m_Type = type;
			m_Active = false;
			// Only "yes", in any letter case, activates the destination; "true", "1" or anything
			// else leaves it inactive.
			if ( string.Compare( active, "yes", true ) == 0 )
				m_Active = true;
			m_LogName = logName;
		}
    }
}
