/*
 * Accepts a logging section without reading any of it; Validate always returns true.
 */
using System.Xml;

namespace Quariza.AccountManagement
{
    public class LoggingConfig
    {
        public LoggingConfig( XmlNode section )
        {
        }

        public static bool Validate( XmlNode section )
        {
            return true;
        }
    }
}
