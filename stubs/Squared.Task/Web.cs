// Stand-in for Squared.Task's Web helpers (HTTP requests as tasks, form encoding).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Squared.Task {
    public static class Web {
        public class Response {
            public HttpStatusCode StatusCode;
            public string Body;
        }

        // A task whose result is the Response; the request runs on a pool thread. A reply with an
        // error status is still a Response; only a failure to get any reply fails the task.
        public static IEnumerator<object> IssueRequest (HttpWebRequest request) {
            var f = Future.RunInThread(() => GetResponse(request));
            yield return f;
            yield return new Result(f.Result);
        }

        static Response GetResponse (HttpWebRequest request) {
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException ex) {
                response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Response {
                    StatusCode = response.StatusCode,
                    Body = reader.ReadToEnd()
                };
        }

        // application/x-www-form-urlencoded: spaces become '+', other reserved bytes %XX (UTF-8).
        public static string FormEncode (string text) {
            if (text == null)
                return "";
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(text)) {
                char c = (char)b;
                if (((c >= 'a') && (c <= 'z')) || ((c >= 'A') && (c <= 'Z')) || ((c >= '0') && (c <= '9')) || ("-_.*".IndexOf(c) >= 0))
                    sb.Append(c);
                else if (c == ' ')
                    sb.Append('+');
                else
                    sb.AppendFormat("%{0:X2}", b);
            }
            return sb.ToString();
        }

        // Alternating names and values, joined as name=value&name=value, both form-encoded.
        public static string BuildPostText (params string[] namesAndValues) {
            var parts = new List<string>();
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                parts.Add(FormEncode(namesAndValues[i]) + "=" + FormEncode(namesAndValues[i + 1]));
            return String.Join("&", parts.ToArray());
        }
    }
}
