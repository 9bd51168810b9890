using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Quariza.Utils.Diagnostics;
using Quariza.Utils;

namespace Quariza.AccountManagement
{
    public class AccountManagementHelper
    {
        private static TraceSwitch sm_TraceLevel = new TraceSwitch( "AccountManagement", "Tracing switch for all account management entities" );

        public void GetShortDomainName(ref string strFullyQualifiedName)
        {
            // The tracer exists only when the switch enables error tracing; otherwise it is null,
            // which is why every trace call below is guarded.
            using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
            {
                string tmpString = strFullyQualifiedName;
                try
                {
                    string strClearName = strFullyQualifiedName;
                    int index = strClearName.IndexOf( "\\" );
                    // A name with no backslash, or one that starts with a backslash (index 0),
                    // skips the lookup and is only lowercased.
                    if ( index > 0 )
                    {
                        int nLength = strClearName.Length - index;
                        if ( nLength > 0 )
                        {
                            strClearName = strClearName.Remove( index, nLength );
                        }
                        IntPtr info = IntPtr.Zero;
                        int status = SDKNTAccountHelper.DsGetDcName( null, strClearName, 0, null, 0x80000000 | 0x00000080, out info );

                        if ( Tracer != null )
                        {
                            Tracer.TraceVerbose( "DsGetDcName: " + status.ToString() );
                        }
                        if ( status == 0 )
                        {
                            DOMAIN_CONTROLLER_INFO domainInfo = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure( info, typeof( DOMAIN_CONTROLLER_INFO ) );
                            strClearName = domainInfo.DomainName;
                        }
                        strFullyQualifiedName = strFullyQualifiedName.Remove( 0, index );
                        strFullyQualifiedName = strClearName + strFullyQualifiedName;
                    }
                }
                catch
                {
                    // Any exception during the lookup restores the caller's original string, which
                    // is still lowercased below.
                    strFullyQualifiedName = tmpString;
                }
                strFullyQualifiedName = strFullyQualifiedName.ToLower();
            }
        }
    }
}
