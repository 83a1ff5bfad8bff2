/*
 * Sends the launcher's requests to the service and turns the JSON replies into objects. Each
 * public method hands a lambda to Call. Call builds a new WebClient on Endpoint.Url with a UTF-8
 * JSON content type, runs the lambda and disposes the client. One shared serializer reads
 * manifests and dictionary replies. When the service answers with an HTTP error status, Call
 * throws a new WebException. Its message is the reply's "error" field, and the original exception
 * is kept as the inner one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace AlnoRel
{
    public sealed class ManifestEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    public sealed class Manifest
    {
        public string Version;
        public ManifestEntry[] Files;
        public ManifestEntry Launcher;
    }

    /// <summary>Calls to the update and account service.</summary>
    internal static class Api
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static Manifest GetManifest()
        {
            return Json.Deserialize<Manifest>(Call(c => c.DownloadString("manifest")));
        }

        public static string Register(string user, string pw)
        {
            string body = Json.Serialize(new { username = user, password = pw });
            // A reply without a "username" key makes the indexer throw KeyNotFoundException.
            return Json.Deserialize<Dictionary<string, string>>(Call(c => c.UploadString("register", body)))["username"];
        }

        public static void Download(string path, string dest, Action<long> received)
        {
            Call(c =>
            {
                byte[] buf = new byte[65536];
                // The callback gets the running total after each 64 KiB chunk, not the chunk size:
                // a 150000-byte body reports 65536, 131072, then 150000.
                using (Stream body = c.OpenRead(path))
                using (FileStream f = File.Create(dest))
                    for (int n; (n = body.Read(buf, 0, buf.Length)) > 0; received(f.Position))
                        f.Write(buf, 0, n);
                // Call needs a string result; a download has none to give.
                return null;
            });
        }

        private static string Call(Func<WebClient, string> request)
        {
            try
            {
                using (var c = new WebClient { BaseAddress = Endpoint.Url, Encoding = Encoding.UTF8 })
                {
                    c.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return request(c);
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error status carries the service's own explanation.
                string reply = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                // A reply that is not JSON, or has no "error" key, throws from here instead of
                // this WebException.
                throw new WebException(Json.Deserialize<Dictionary<string, string>>(reply)["error"], ex);
            }
        }
    }
}
