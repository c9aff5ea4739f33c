/*
 * Allows only HTTPS requests on the default port with no user info. POST is allowed to the login
 * URL, or to the account URL only with an empty body. GET is allowed to the two news URLs. Every
 * other request is refused.
 */
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.Core.Services;

public static class ConnectedPreviewPolicy
{
    public static bool Allows(Uri uri, HttpMethod method, string bodyJson)
    {
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        // GetLeftPart removes the query and fragment, so "…/news?page=2" is still compared as its
        // base URL.
        var path = uri.GetLeftPart(UriPartial.Path);
        if (method == HttpMethod.Post)
        {
            return string.Equals(path, RespawnBrand.LauncherLoginUrl, StringComparison.OrdinalIgnoreCase)
                || (string.Equals(path, RespawnBrand.LauncherAccountUrl, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(bodyJson));
        }

        return method == HttpMethod.Get
            && (string.Equals(path, RespawnBrand.NewsApiUrl, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, RespawnBrand.LauncherNewsUrl, StringComparison.OrdinalIgnoreCase));
    }
}
