/*
 * Sends requests through WebRequest and returns the response body as UTF-8 text. Post puts the
 * encoded parameters in a form body and Get puts them in the query string. Both add each header
 * string as given and then share GetResponse, which rejects any status other than 200.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace FlexAnalytics
{
    public class HttpPostGet
    {
        private static string GetResponse(WebRequest Request)
        {
            using (var HttpResponse = (HttpWebResponse)Request.GetResponse())
            {
                // HttpWebRequest itself raises WebException for error statuses, and this check
                // rejects any other status that is not 200, such as 204.
                if (HttpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException(HttpResponse.StatusDescription);
                }

                using (var ResponseStream = HttpResponse.GetResponseStream())
                {     
                    using (var reader = new StreamReader(ResponseStream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        public static string Post(string uri, HttpParameterList parameters, string[] headers)
        {
            var Request = WebRequest.Create(uri);

            if (headers != null) foreach (var header in headers) Request.Headers.Add(header);
            Request.Method = "POST";
            if (parameters != null)
            {
                var ParamBytes = Encoding.UTF8.GetBytes(parameters.ToString());
                Request.ContentType = "application/x-www-form-urlencoded";
                // The length is set from the encoded bytes before the request stream is opened,
                // because the body size must be known before writing.
                Request.ContentLength = ParamBytes.Length;
                using (var RequestStream = Request.GetRequestStream())
                {
                    RequestStream.Write(ParamBytes, 0, ParamBytes.Length);
                }
            }

            return GetResponse(Request);
        }

        public static string Get(string uri, HttpParameterList parameters, string[] headers)
        {
            string FinalUri = uri;            
            // An empty list still appends a bare '?'.
            if (parameters != null) FinalUri = FinalUri + "?" + parameters.ToString();

            var Request = WebRequest.Create(FinalUri);
            if (headers != null) foreach (var header in headers) Request.Headers.Add(header);            
            Request.Method = "GET";

            return GetResponse(Request);
        }

    }
}
