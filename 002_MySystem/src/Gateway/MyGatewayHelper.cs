using System;

namespace Gateway
{
    class MyGatewayHelper
    {
        /// <summary>
        /// Only an absolute http or https URL is valid.
        /// </summary>
        public static bool IsValidUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
