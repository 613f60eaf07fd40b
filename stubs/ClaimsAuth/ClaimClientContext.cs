/*
 * Stand-in for the claims sign-in sample, which no registry here serves. Sign-in is not rebuilt:
 * the context it returns carries no sign-in cookie, and AuthCookie stays null unless a caller sets it.
 */
using System.Net;
using Microsoft.SharePoint.Client;

namespace MSDN.Samples.ClaimsAuth
{
    public static class ClaimClientContext
    {
        public static Cookie AuthCookie { get; set; }

        public static ClientContext GetAuthenticatedContext(string targetSiteUrl)
        {
            return new ClientContext(targetSiteUrl);
        }
    }
}
