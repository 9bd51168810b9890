// Stand-in for MethodTracer of the maker's Quariza.Utils library, which is not available: it writes
// the entry, exit, verbose and error lines of the traced method through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Quariza.Utils.Diagnostics
{
    public class MethodTracer : IDisposable
    {
        private String m_MethodName;

        public MethodTracer( Type type, StackFrame stackFrame )
        {
            m_MethodName = type.FullName + "." + stackFrame.GetMethod().Name;
            Trace.WriteLine( m_MethodName + ": enter" );
        }

        public void TraceVerbose( String message )
        {
            Trace.WriteLine( m_MethodName + ": " + message );
        }

        public void TraceError( Exception exception )
        {
            Trace.WriteLine( m_MethodName + ": error: " + exception );
        }

        public void Dispose()
        {
            Trace.WriteLine( m_MethodName + ": exit" );
        }
    }
}
