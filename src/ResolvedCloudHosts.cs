/*
 * The cloud hosts read from the bootstrap PTR record (CloudAndIptvManager.ParsePtrRecord), and
 * the base URLs derived from them in the record's host notation: "s--" before a host asks for
 * https, "--pNNNN" after it gives the port; a bare host name is an https site.
 */
using System.Text.RegularExpressions;

namespace SolneVo
{
    public class ResolvedCloudHosts
    {
        public string apiHost, storageHost, webHost, fallbackHost, cdnHost, source;

        public string ApiBaseUrl => HostUrl(apiHost);
        public string WebPortalUrl => HostUrl(webHost) ?? HostUrl(apiHost);

        private static string HostUrl(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            host = host.Trim();
            bool secure = host.StartsWith("s--");
            if (secure) host = host.Substring(3);
            var pm = Regex.Match(host, @"--p(\d{2,5})$", RegexOptions.IgnoreCase);
            if (!pm.Success) return "https://" + host;
            return (secure ? "https://" : "http://") + host.Substring(0, pm.Index) + ":" + pm.Groups[1].Value;
        }
    }

    public static class ApiUrlHelpers
    {
        /// <summary>An absolute http(s) base without a trailing slash or a trailing "/api"; null when the text is none.</summary>
        public static string NormalizeApiBase(string u)
        {
            if (string.IsNullOrWhiteSpace(u)) return null;
            u = u.Trim().TrimEnd('/');
            if (!u.StartsWith("http://") && !u.StartsWith("https://")) u = "https://" + u;
            if (u.EndsWith("/api")) u = u.Substring(0, u.Length - 4);
            return u;
        }
    }
}
