// Stand-in for the Feijian server https://feijian-drop.example, which these machines can't reach.
// It is an HTTP proxy on 127.0.0.1 that answers CONNECT feijian-drop.example:443, then speaks TLS as
// that host and serves one request a connection: the signed update notice built from an installer
// file, that installer, files from a folder as attachments, and a short page at "/".
// Arguments: port installer version build notes files-folder update-key.xml certificate.pfx
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FeijianDrop {
internal static class Program {
    private static string[] settings;
    private static X509Certificate2 certificate;

    private static void Main(string[] args) {
        settings = args;
        certificate = new X509Certificate2(args[7], "");
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("feijian-drop: http_proxy=http://127.0.0.1:" + args[0]);
        while (true) {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ => { try { Serve(client); } catch (Exception e) { Console.WriteLine(e.Message); } finally { client.Close(); } });
        }
    }

    private static string ReadHead(Stream stream) {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) {
            int b = stream.ReadByte();
            if (b < 0) { throw new IOException("connection closed"); }
            head.Append((char)b);
        }
        return head.ToString();
    }

    private static void Send(Stream stream, string status, string headers, byte[] body) {
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
    }

    private static void Serve(TcpClient client) {
        NetworkStream network = client.GetStream();
        if (!ReadHead(network).StartsWith("CONNECT feijian-drop.example:443 ")) { Send(network, "403 Forbidden", "", new byte[0]); return; }
        Send(network, "200 Connection established", "", new byte[0]);
        using (var tls = new SslStream(network)) {
            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            string path = ReadHead(tls).Split(' ')[1];
            Console.WriteLine("GET " + path);
            string installer = settings[1], version = settings[2], name = Path.GetFileName(Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1)));
            if (path == "/updates/windows.json") { Send(tls, "200 OK", "Content-Type: application/json\r\n", Notice(File.ReadAllBytes(installer), version)); }
            else if (path == "/updates/Feijian-" + version + ".msi") { Send(tls, "200 OK", "", File.ReadAllBytes(installer)); }
            else if (path.StartsWith("/files/") && File.Exists(Path.Combine(settings[5], name))) { Send(tls, "200 OK", "Content-Disposition: attachment; filename=\"" + name + "\"\r\n", File.ReadAllBytes(Path.Combine(settings[5], name))); }
            else if (path == "/") { Send(tls, "200 OK", "Content-Type: text/html; charset=utf-8\r\n", Encoding.UTF8.GetBytes("<!DOCTYPE html><title>飞笺</title><p>飞笺</p>")); }
            else { Send(tls, "404 Not Found", "", new byte[0]); }
        }
    }

    private static byte[] Notice(byte[] installer, string version) {
        var serializer = new JavaScriptSerializer();
        byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> {
            { "schema", 1 }, { "platform", "windows" }, { "version", version }, { "build", int.Parse(settings[3]) },
            { "path", "/updates/Feijian-" + version + ".msi" }, { "size", installer.LongLength },
            { "sha256", BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant() }, { "notes", settings[4] }
        }));
        using (var rsa = new RSACryptoServiceProvider()) {
            rsa.FromXmlString(File.ReadAllText(settings[6]));
            return Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(rsa.SignData(payload, "SHA256")) } }));
        }
    }
}
}
