/*
 * Returns the organization id from the signed-in user's access token. It yields null when no one
 * is logged in or the session is offline, and throws when the token is missing or cannot be
 * parsed.
 */
using System;
using System.Threading.Tasks;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>
    /// Resolves the organization of the signed-in user from the valid access token.
    /// </summary>
    public static class RunPublishAccountContext
    {
        public static async Task<string> OrganizationAsync(IxlaZo.Shared.ApiClient api)
        {
            if (!IxlaZo.Shared.Global.IsLoggedIn || IxlaZo.Shared.Global.IsOfflineSession)
                return null;
            string token = await api.GetValidAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Sign in to load organization choices.");
            if (!JwtMetadata.TryParse(token, out JwtMetadata tokenMetadata))
                throw new InvalidOperationException("The sign-in response could not be read. Sign in again to load organization choices.");
            // An empty string, not null, means the token was read but names no organization, which
            // callers can tell apart from the signed-out null.
            return tokenMetadata.OrganizationId ?? "";
        }
    }
}
