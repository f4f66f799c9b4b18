using System;
using System.IO;
using System.Net;
using System.Text;

namespace Quavonix
{
    // The companion's local interface, as the tray speaks it: one GET and one POST on 127.0.0.1. Both calls carry
    // the bearer token and return what came back; a `null` or a 0 means the companion is not there.
    internal static class Companion
    {
        /// <summary>
        /// The port is read once, when the class first loads. An unset or empty QUAVONIX_PORT means
        /// 47820.
        /// </summary>
        static readonly string Base = "http://127.0.0.1:" + Port();

        static string Port()
        {
            string set = Environment.GetEnvironmentVariable("QUAVONIX_PORT");
            return string.IsNullOrEmpty(set) ? "47820" : set;
        }

        public static System.Collections.Generic.Dictionary<string, object> Get(string path)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)Request("GET", path).GetResponse())
                {
                    // GetResponse throws on error codes, so only another 2xx reaches here.
                    // Anything but 200 still reads as absent.
                    if (response.StatusCode != HttpStatusCode.OK)
                        return null;
                    using (StreamReader body = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        return Json.Obj(Json.TryParse(body.ReadToEnd()));
                }
            }
            catch (Exception x) { (x as WebException)?.Response?.Dispose(); return null; }
        }

        // 202s, 409s and 503s are answers rather than failures, so they come back as the code they were.
        public static int Post(string path)
        {
            try
            {
                HttpWebRequest request = Request("POST", path);
                request.ContentLength = 0;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode;
            }
            catch (WebException x) when (x.Response is HttpWebResponse failed)
            {
                using (failed)
                    return (int)failed.StatusCode;
            }
            catch (Exception) { return 0; }
        }

        static HttpWebRequest Request(string method, string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Base + path);
            request.Method = method;
            // There is no proxy, so a loopback call is never sent through a system proxy.
            request.Proxy = null;
            // The 4 s limit applies to connecting and to reading, so a hung companion holds a
            // background call for seconds, not forever.
            request.Timeout = request.ReadWriteTimeout = 4000;
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            // The token is read on every request, so a new one is used without a restart. With
            // none, no Authorization header is sent.
            string token = Places.ReadToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            return request;
        }
    }
}
