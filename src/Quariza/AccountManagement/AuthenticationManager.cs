/*
 * Implements IWindowsAuthentication with a hook that always hands back a null principal, whatever
 * identity is passed.
 */
using System;

using System.Security.Principal;
using Quariza.Remoting.Security.SSPI;

namespace Quariza.AccountManagement
{
    public class AuthenticationManager : IWindowsAuthentication
    {
        public AuthenticationManager()
        {
        }

        public void OnAuthenticate( IIdentity identity, out IPrincipal user )
        {
            user = null;
        }
    }
}
