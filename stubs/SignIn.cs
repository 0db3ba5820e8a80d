// Stand-in: sign-in to the content server (not rebuilt). The user is the one named by the setting
// CONTENT_SERVER_USER; anonymous when it is unset.
using System;
using CCServerProxies.Security;

public class SignInUtil
{
    public SecurityContext SecurityContext => GetSecurityContext();

    public SecurityContext GetSecurityContext()
    {
        throw new NotImplementedException();
    }

    public SecurityContext GetAnonymousSecurityContext()
    {
        throw new NotImplementedException();
    }

    public bool IsSignedInAsAnonymous_Quiet()
    {
        throw new NotImplementedException();
    }
}
