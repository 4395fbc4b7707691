using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
namespace SBase.Utils {
  /// <summary>
  /// Sends HTTP requests through the platform's default proxy and returns their bodies as text.
  /// </summary>
  public static class WebRequests {
    public struct RequestStruct {
      public string URL, Method, Data, ContentType;
      public LogType LogType;
      public List<ExtraHeader> ExtraHeaders;
    }

    /// <summary>
    /// A header sent with the request as given.
    /// </summary>
    public class ExtraHeader {
      public string Name, Value;
      public ExtraHeader(string pName, string pValue) {
        Name = pName;
        Value = pValue;
      }
    }

    /// <summary>
    /// Sends the request and returns the response body, also for an HTTP error status. Returns
    /// null, after writing the failure to the trace under the request's log type, when no
    /// response came at all.
    /// </summary>
    public static string DoWebRequest(RequestStruct pRequest) {
      try {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pRequest.URL);
        request.Method = pRequest.Method;
        if (!string.IsNullOrEmpty(pRequest.ContentType)) {
          request.ContentType = pRequest.ContentType;
        }
        if (pRequest.ExtraHeaders != null) {
          foreach (ExtraHeader header in pRequest.ExtraHeaders) {
            request.Headers[header.Name] = header.Value;
          }
        }
        if (!string.IsNullOrEmpty(pRequest.Data)) {
          byte[] data = Encoding.UTF8.GetBytes(pRequest.Data);
          using (Stream stream = request.GetRequestStream()) {
            stream.Write(data, 0, data.Length);
          }
        }
        using (WebResponse response = request.GetResponse()) {
          return readBody(response);
        }
      } catch (WebException e) {
        if (e.Response != null) {
          using (WebResponse response = e.Response) {
            return readBody(response);
          }
        }
        Trace.WriteLine(pRequest.Method + " " + pRequest.URL + " failed: " + e.Message, pRequest.LogType.ToString());
        return null;
      }
    }

    /// <summary>
    /// Reads a response body as text.
    /// </summary>
    private static string readBody(WebResponse pResponse) {
      using (StreamReader reader = new StreamReader(pResponse.GetResponseStream())) {
        return reader.ReadToEnd();
      }
    }
  }
}
