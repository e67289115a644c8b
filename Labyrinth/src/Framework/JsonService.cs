/*
 * Wraps one JSON HTTP endpoint for the Squared.Task scheduler. Get and Post build a request, issue
 * it asynchronously, and yield a Result that holds the response body deserialized into T.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Squared.Task;
using System.Web.Script.Serialization;

namespace Labyrinth.Framework {
    public class JsonService {
        public readonly string       Url;

        protected JavaScriptSerializer _Serializer;

        public JsonService (string url) {
            Url = url;
            _Serializer = new JavaScriptSerializer();
        }

        protected HttpWebRequest CreateRequest (string method, Dictionary<string, string> parameters) {
            var url = Url;

            // Parameters become form-encoded key=value pairs joined by &, so Url with {a:1, b:2}
            // gives Url?a=1&b=2. Null parameters leave the URL unchanged.
            if (parameters != null)
                url = string.Format("{0}?{1}", url, string.Join("&", (from kvp in parameters select string.Format("{0}={1}", Web.FormEncode(kvp.Key), Web.FormEncode(kvp.Value))).ToArray()));

            var request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = method;
            request.UserAgent = "Mozilla/4.0 (Compatible; Windows) Inferus";
            return request;
        }

        protected void WriteJSONBody (HttpWebRequest request, object data) {
            var text = _Serializer.Serialize(data);
            var bytes = Encoding.UTF8.GetBytes(text);

            request.ContentType = "application/json";
            // ContentLength counts UTF-8 bytes rather than characters, since a character such as é
            // encodes to two bytes.
            request.ContentLength = bytes.LongLength;
            using (var stream = request.GetRequestStream()) {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Both a failed future and any status other than 200 surface as a JsonRequestException
        /// carrying the URL. Only a 200 body is deserialized.
        /// </summary>
        protected T DeserializeResponse<T> (Future<Web.Response> fResponse) {
            if (fResponse.Failed)
                throw new JsonRequestException(Url, fResponse.Error);
            
            var response = fResponse.Result;

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                return _Serializer.Deserialize<T>(response.Body);
            else
                throw new JsonRequestException(Url, new WebException(string.Format("Server returned code {0}", response.StatusCode), WebExceptionStatus.UnknownError));
        }

        public IEnumerator<object> Get<T> () {
            return Get<T>(null);
        }

        public IEnumerator<object> Get<T> (Dictionary<string, string> parameters) {
            Future<Web.Response> fResponse;

            var request = CreateRequest("GET", parameters);

            // Run hands the request to the scheduler and fills fResponse once it completes.
            // DeserializeResponse then either throws or produces the result.
            yield return Web.IssueRequest(request).Run(out fResponse);
            yield return new Result(DeserializeResponse<T>(fResponse));
        }

        public IEnumerator<object> Post<T> (object data) {
            Future<Web.Response> fResponse;

            var request = CreateRequest("POST", null);
            // The body is written synchronously, before the request is issued.
            WriteJSONBody(request, data);

            yield return Web.IssueRequest(request).Run(out fResponse);
            yield return new Result(DeserializeResponse<T>(fResponse));
        }
    }
}
