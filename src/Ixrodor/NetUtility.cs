/*
 * Network helpers that parse host:port strings into endpoints, read and write big-endian integers
 * on streams, and fetch URLs either synchronously or with a callback. They also query two lobby
 * servers with fallback and find web links in text even when the leading h or ht is missing. The
 * static constructor makes every HttpWebRequest reload from the server by default. Lobby queries
 * go through ReadOfficialServer, which tries the first URI and then the second, and
 * QueryOfficialServer then decodes UTF-8 and strips the ixrodor:response wrapper. Most fetch
 * methods return null on failure instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrodor
{
    public static class NetUtility
    {
        private static readonly Regex reUrl1 = new Regex(@"(h?t)?(?<tps>tps?://[-_\.a-z0-9]+/[-=~_;%&\|\?\./\w]*)", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches from tp onward only, which is why FindUrl prefixes ht to each match.
        /// </summary>
        private static readonly Regex reUrl2 = new Regex(@"(?<tps>tps?://[-_\.a-z0-9]+/[-=~_;%&\|\?\./\w]*)", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        public static readonly string LobbyUri1 = "http://api.lobby.example/v2/";
        public static readonly string LobbyUri2 = "http://mirror.lobby.example/api/v2/";

        static NetUtility()
        {
            HttpWebRequest.DefaultCachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Reload);
        }

        /// <summary>
        /// Splits at the last colon, so "host:8080" gives port 8080. With no colon the default port
        /// is used, and a negative default means a port is required, so FormatException is raised.
        /// </summary>
        private static IPEndPoint GetEndPoint(string ep, bool querydns, int defaultport)
        {
            var colon = ep.LastIndexOf(':');
            if (colon < 0)
            {
                if (defaultport < 0)
                    throw new FormatException();
                return new IPEndPoint(GetIPAddress(ep, querydns), defaultport);
            }
            var host = ep.Substring(0, colon);
            return new IPEndPoint(GetIPAddress(host, querydns), int.Parse(ep.Substring(colon + 1)));
        }

        public static IPEndPoint GetEndPoint(string ep, int defaultport)
        {
            return GetEndPoint(ep, true, defaultport);
        }

        public static IPEndPoint GetEndPoint(string ep, bool querydns)
        {
            return GetEndPoint(ep, querydns, -1);
        }

        /// <summary>
        /// Literal addresses are parsed directly. Otherwise, when DNS is allowed, the first IPv4
        /// address from the lookup is returned, or null if none is IPv4.
        /// </summary>
        public static IPAddress GetIPAddress(string host, bool querydns)
        {
            IPAddress result;
            if (IPAddress.TryParse(host, out result))
                return result;

            if (!querydns)
                return null;

            return Dns.GetHostEntry(host)
                .AddressList
                .Where(e => e.AddressFamily == AddressFamily.InterNetwork)
                .Take(1)
                .SingleOrDefault();
        }

        public static string Serialize(IPEndPoint endpoint)
        {
            return endpoint.Address.ToString() + ":" + endpoint.Port;
        }

        public static void WriteIntAsNetworkOrder(this Stream stream, int value)
        {
            // Example: 1 is written as the bytes 00 00 00 01 whatever the machine byte order.
            Utility.WriteBytes(stream, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
        }

        public static int ReadIntAsNetworkOrder(this Stream stream)
        {
            var bytes = Utility.ReadBytes(stream, sizeof(int));
            if (bytes == null)
                throw new IOException();
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 0));
        }

        public static IAsyncResult QueryUrl<T>(string url, HttpWebContentsHandler<T> handler, T state)
        {
            try
            {
                var req = WebRequest.Create(url);
                return req.BeginGetResponse(ar =>
                {
                    try
                    {
                        using (var response = (HttpWebResponse)req.EndGetResponse(ar))
                        {
                            var stream = response.GetResponseStream();
                            // Reads ContentLength bytes; the checked cast throws for bodies beyond
                            // int range, and that exception goes only to the console, not the
                            // handler.
                            var contents = Utility.ReadBytes(stream, checked((int)response.ContentLength));
                            handler(response, contents, null, state);
                        }
                    }
                    catch (WebException e)
                    {
                        // Network and HTTP errors reach the handler with null response and
                        // contents; any other exception is only written to the console.
                        handler(null, null, e, state);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }, null);
            }
            catch (Exception e)
            {
                // If the request cannot even be started, the error is logged, null is returned and
                // the handler is never called.
                Console.WriteLine(e);
                return null;
            }
        }

        public static IAsyncResult QueryUrl(string url, HttpWebContentsHandler<object> handler)
        {
            return QueryUrl(url, handler, null);
        }

        public static byte[] QueryUrl(string url, RequestCachePolicy cachePolicy)
        {
            try
            {
                // Any failure in the download, including an HTTP error status, yields null.
                using (var client = new WebClient())
                {
                    if (cachePolicy != null)
                        client.CachePolicy = cachePolicy;
                    return client.DownloadData(url);
                }
            }
            catch
            {
                return null;
            }
        }

        public static byte[] QueryUrl(string url, RequestCacheLevel cacheLevel)
        {
            return QueryUrl(url, new RequestCachePolicy(cacheLevel));
        }

        public static byte[] QueryUrl(string url)
        {
            return QueryUrl(url, RequestCacheLevel.Reload);
        }

        private static byte[] ReadOfficialServer(string cginame, bool replicate, params string[] args)
        {
            try
            {
                // Example: cginame "getip.php" with args "a=1" and "b=2" becomes
                // "getip.php?a=1&b=2".
                cginame += (args.Length == 0) ? "" : "?" + string.Join("&", args);
                // With replicate set, both servers are always queried and the second result is
                // used when the first is null or empty. Otherwise the second is tried only when
                // the first returned null.
                if (replicate)
                {
                    var data1 = QueryUrl(LobbyUri1 + cginame);
                    var data2 = QueryUrl(LobbyUri2 + cginame);
                    return (data1 != null && data1.Length > 0) ? data1 : data2;
                }
                else
                {
                    var data1 = QueryUrl(LobbyUri1 + cginame);
                    if (data1 != null)
                        return data1;
                    return QueryUrl(LobbyUri2 + cginame);
                }
            }
            catch
            {
                return null;
            }
        }

        public static string QueryOfficialServer(string cginame, bool replicate, params string[] args)
        {
            try
            {
                var data = ReadOfficialServer(cginame, replicate, args);
                if (data == null)
                    return null;

                var text = Encoding.UTF8.GetString(data, 0, data.Length);
                var startmark = "<ixrodor:response>";
                var start = text.IndexOf(startmark);
                // When the start marker is present, only the text between it and the closing
                // marker is kept; a missing closing marker makes Substring throw, which becomes
                // null. Without a start marker the whole body is returned.
                if (start >= 0)
                {
                    start += startmark.Length;
                    var end = text.IndexOf("</ixrodor:response>", start);
                    text = text.Substring(start, end - start);
                }
                return text;
            }
            catch
            {
                return null;
            }
        }

        public static string GetPulicKey()
        {
            var content = ReadOfficialServer("public.key", false);
            if (content == null)
                return null;
            return Encoding.UTF8.GetString(content, 0, content.Length);
        }

        /// <summary>
        /// Returns null when the lobby reply is missing or does not parse as an IP address.
        /// </summary>
        public static IPAddress GetGlobalAddress()
        {
            var text = QueryOfficialServer("getip.php", false);
            if (text == null)
                return null;

            try
            {
                return IPAddress.Parse(text);
            }
            catch
            {
                return null;
            }
        }

        public static string GetLatestApplicationVersion()
        {
            return QueryOfficialServer("current/version.txt", false);
        }

        /// <summary>
        /// Two addresses count as connectable unless exactly one of them is the IPv4 loopback; an
        /// unknown address on either side is taken as connectable.
        /// </summary>
        public static bool AreConnectable(IPAddress a1, IPAddress a2)
        {
            if (a1 == null)
                return true;
            if (a2 == null)
                return true;
            return a1.Equals(IPAddress.Loopback) == a2.Equals(IPAddress.Loopback);
        }

        public static Match[] MatchUrl(string s)
        {
            return reUrl1.Matches(s).Cast<Match>().ToArray();
        }

        public static string[] FindUrl(string s)
        {
            return reUrl2.Matches(s).Cast<Match>().Select(m => "ht" + m.Value).ToArray();
        }

        public static string SupplyUrlScheme(string s)
        {
            var colon = s.IndexOf(':');
            if (colon < 0)
                return s;

            switch (s.Substring(0, colon).ToLower())
            {
                case "tp":
                case "ttp":
                    return "http" + s.Substring(colon);
                case "tps":
                case "ttps":
                    return "https" + s.Substring(colon);
            }

            return s;
        }
    }
}
