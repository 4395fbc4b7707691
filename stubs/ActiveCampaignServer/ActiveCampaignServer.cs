// A stand-in for the ActiveCampaign v3 API, for tests and local runs. It serves only the calls that
// the upload makes, for one account held in memory. It is reached as an HTTPS proxy: it answers
// CONNECT, then speaks TLS with a self-signed certificate for *.api-us1.com that it makes at start.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
namespace Stubs {
  public class ActiveCampaignServer : IDisposable {
    public List<JObject> Fields = new List<JObject>();
    public List<JObject> Contacts = new List<JObject>();
    public string ApiToken;
    public X509Certificate2 Certificate;
    public int Port;
    private TcpListener mListener;
    private int mNextId;

    /// <summary>
    /// Makes the certificate and starts listening on 127.0.0.1 at the port (0 for any free one).
    /// </summary>
    public ActiveCampaignServer(string pApiToken, int pPort = 0) {
      ApiToken = pApiToken;
      CertificateRequest request = new CertificateRequest("CN=*.api-us1.com", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
      names.AddDnsName("*.api-us1.com");
      request.CertificateExtensions.Add(names.Build());
      Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
      mListener = new TcpListener(IPAddress.Loopback, pPort);
      mListener.Start();
      Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
      new Thread(() => {
        try {
          while (true) {
            TcpClient client = mListener.AcceptTcpClient();
            new Thread(() => serve(client)) { IsBackground = true }.Start();
          }
        } catch (SocketException) {
          // The listener was stopped.
        }
      }) { IsBackground = true }.Start();
    }

    public static void Main(string[] pArgs) {
      ActiveCampaignServer server = new ActiveCampaignServer(pArgs[1], int.Parse(pArgs[0]));
      File.WriteAllText(pArgs[2], server.Certificate.ExportCertificatePem());
      Console.WriteLine("Listening on 127.0.0.1:" + server.Port);
      Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() {
      mListener.Stop();
    }

    /// <summary>
    /// Answers one CONNECT, then serves HTTP/1.1 requests over TLS until the client closes.
    /// </summary>
    private void serve(TcpClient pClient) {
      try {
        using (pClient) {
          Stream stream = pClient.GetStream();
          if (!readLine(stream).StartsWith("CONNECT ")) {
            return;
          }
          while (!string.IsNullOrEmpty(readLine(stream))) { }
          write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
          SslStream ssl = new SslStream(stream);
          ssl.AuthenticateAsServer(Certificate);
          string line;
          while (!string.IsNullOrEmpty(line = readLine(ssl))) {
            string[] parts = line.Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string header;
            while ((header = readLine(ssl)) != "") {
              int colon = header.IndexOf(':');
              headers[header.Substring(0, colon)] = header.Substring(colon + 1).Trim();
            }
            byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            if (body.Length > 0 && headers.ContainsKey("Expect")) {
              write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            ssl.ReadExactly(body);
            headers.TryGetValue("Api-Token", out string token);
            int status;
            JObject answer;
            lock (this) {
              answer = handle(parts[0], parts[1], token, Encoding.UTF8.GetString(body), out status);
            }
            string json = answer.ToString();
            write(ssl, "HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\n\r\n" + json);
          }
        }
      } catch (Exception) {
        // The client went away or sent what this stand-in does not read.
      }
    }

    /// <summary>
    /// Serves one API call and sets the HTTP status of its answer.
    /// </summary>
    private JObject handle(string pMethod, string pTarget, string pToken, string pBody, out int pStatus) {
      string[] target = pTarget.Split('?');
      string path = target[0];
      NameValueCollection query = HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : "");
      pStatus = 403;
      if (pToken != ApiToken) {
        return new JObject { ["message"] = "The Api-Token header does not match this account" };
      }
      pStatus = 200;
      if (pMethod == "GET" && path == "/api/3/fields") {
        int offset = int.Parse(query["offset"] ?? "0");
        int limit = int.Parse(query["limit"] ?? "20");
        return new JObject { ["fields"] = new JArray(Fields.Skip(offset).Take(limit)), ["meta"] = new JObject { ["total"] = Fields.Count.ToString() } };
      }
      if (pMethod == "GET" && path == "/api/3/contacts") {
        JObject[] found = Contacts.Where(c => (string)c["email"] == query["email"]).ToArray();
        return new JObject { ["contacts"] = new JArray(found), ["meta"] = new JObject { ["total"] = found.Length.ToString() } };
      }
      JObject body = pBody.StartsWith("{") ? JObject.Parse(pBody) : new JObject();
      string error;
      if (pMethod == "POST" && path == "/api/3/fields") {
        JObject field = body["field"] as JObject;
        if (string.IsNullOrEmpty((string)field?["title"])) {
          return refuse("Field title is required", out pStatus);
        }
        field["id"] = (++mNextId).ToString();
        Fields.Add(field);
        pStatus = 201;
        return new JObject { ["field"] = field };
      }
      JObject contact = body["contact"] as JObject ?? new JObject();
      if (pMethod == "POST" && path == "/api/3/contacts") {
        string email = (string)contact["email"] ?? "";
        if ((error = !email.Contains("@") ? "Email address is not valid" : Contacts.Any(c => (string)c["email"] == email) ? "Email address already exists in the system" : checkFields(contact)) != null) {
          return refuse(error, out pStatus);
        }
        contact["id"] = (++mNextId).ToString();
        Contacts.Add(contact);
        pStatus = 201;
        return new JObject { ["contact"] = contact };
      }
      int index = pMethod == "PUT" ? Contacts.FindIndex(c => path == "/api/3/contacts/" + c["id"]) : -1;
      if (index < 0) {
        pStatus = 404;
        return new JObject { ["message"] = "Nothing is served at " + pMethod + " " + path };
      }
      if ((error = checkFields(contact)) != null) {
        return refuse(error, out pStatus);
      }
      contact["id"] = Contacts[index]["id"];
      Contacts[index] = contact;
      return new JObject { ["contact"] = contact };
    }

    /// <summary>
    /// Names the first field value whose "field" is no field title of the account, or gives null.
    /// </summary>
    private string checkFields(JObject pContact) {
      foreach (JToken value in pContact["fieldValues"] ?? new JArray()) {
        if (!Fields.Any(f => (string)f["title"] == (string)value["field"])) {
          return "Custom field " + value["field"] + " does not exist";
        }
      }
      return null;
    }

    /// <summary>
    /// A 422 answer with one error.
    /// </summary>
    private static JObject refuse(string pTitle, out int pStatus) {
      pStatus = 422;
      return new JObject { ["errors"] = new JArray { new JObject { ["title"] = pTitle } } };
    }

    /// <summary>
    /// Reads one line up to CRLF as ASCII, or null at the end of the stream.
    /// </summary>
    private static string readLine(Stream pStream) {
      StringBuilder line = new StringBuilder();
      int b;
      while ((b = pStream.ReadByte()) != '\n') {
        if (b < 0) {
          return null;
        }
        if (b != '\r') {
          line.Append((char)b);
        }
      }
      return line.ToString();
    }

    private static void write(Stream pStream, string pText) {
      pStream.Write(Encoding.UTF8.GetBytes(pText));
    }
  }
}
