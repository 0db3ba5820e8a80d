// Stand-in: sign-in to the content server (not rebuilt). The user is the one named by the setting
// CONTENT_SERVER_USER; anonymous when it is unset.
using System;
using CCServerProxies.Security;

public class SignInUtil
{
    public SecurityContext SecurityContext => GetSecurityContext();

    public SecurityContext GetSecurityContext()
    {
        return IsSignedInAsAnonymous_Quiet() ? GetAnonymousSecurityContext() : new SecurityContext { UserName = Environment.GetEnvironmentVariable("CONTENT_SERVER_USER") };
    }

    public SecurityContext GetAnonymousSecurityContext()
    {
        return new SecurityContext { UserName = "", IsAnonymous = true };
    }

    public bool IsSignedInAsAnonymous_Quiet()
    {
        return string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CONTENT_SERVER_USER"));
    }
}
