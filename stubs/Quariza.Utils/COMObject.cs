// Stand-in for COMObject and COMMethodParameters of the maker's Quariza.Utils library, which is not
// available: a late-bound COM object created from its ProgID. Where the runtime cannot activate COM
// (Mono), the public class that carries [ProgId(progId)] in the assemblies of the program's folder
// stands in for the COM registry.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Quariza.Utils.COM
{
    public class COMObject
    {
        private Object m_Object;

        public COMObject( String progId )
        {
            Type type;
            try
            {
                type = Type.GetTypeFromProgID( progId, true );
            }
            catch ( NotImplementedException )
            {
                type = FindProgId( progId );
            }
            m_Object = Activator.CreateInstance( type );
        }

        public Object InvokeMethod( String methodName, COMMethodParameters parameters )
        {
            return m_Object.GetType().InvokeMember( methodName, BindingFlags.InvokeMethod, null, m_Object, parameters.Values );
        }

        private static Type FindProgId( String progId )
        {
            foreach ( String file in Directory.GetFiles( AppDomain.CurrentDomain.BaseDirectory, "*.dll" ) )
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom( file ).GetExportedTypes();
                }
                catch ( Exception )
                {
                    continue;
                }
                foreach ( Type type in types )
                {
                    ProgIdAttribute attribute = (ProgIdAttribute)Attribute.GetCustomAttribute( type, typeof( ProgIdAttribute ) );
                    if ( attribute != null && string.Compare( attribute.Value, progId, true ) == 0 )
                    {
                        return type;
                    }
                }
            }
            // REGDB_E_CLASSNOTREG
            throw new COMException( "Class not registered: " + progId, unchecked( (int)0x80040154 ) );
        }
    }

    public class COMMethodParameters
    {
        private Object[] m_Values;

        public Object[] Values
        {
            get
            {
                return m_Values;
            }
        }

        public COMMethodParameters( int count )
        {
            m_Values = new Object[ count ];
        }

        public void SetValue( int index, Object value )
        {
            m_Values[ index ] = value;
        }
    }
}
