/*
 * Links two processes over a loopback TCP socket, one JSON object per line. BridgeServer, inside
 * AutoCAD, listens on a port the OS picks, makes a random token and serves each connection on its
 * own thread, running the handler only for requests whose token matches. BridgeClient must be
 * given that port and token; it opens its connection on the first Call, sends {token, tool, args},
 * and turns the {ok, result | error} reply into a return value or a ToolFailed. A dropped
 * connection is reopened and the request resent once, only for tools that do not draw.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Tag = System.Collections.Generic.Dictionary<string, object>;

namespace Elvabex.Core {

    // Inside AutoCAD: JSON-lines tool calls on a loopback port. Every request must carry the token.
    public sealed class BridgeServer : IDisposable {
        readonly System.Net.Sockets.TcpListener listener;
        readonly Func<string, Tag, object> handler;
        volatile bool stopped;

        public string Token { get; }
        public int Port { get; }

        public BridgeServer(Func<string, Tag, object> handler) {
            this.handler = handler;
            byte[] bytes = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // The 24 random bytes become 48 lowercase hex characters: BitConverter gives pairs
            // such as "0A-FF", then the dashes are removed and the letters lowered, and clients
            // must send exactly this text.
            Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            // Port 0 lets the OS choose a free loopback port, which can only be read back after
            // Start() has bound the endpoint.
            listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // A background thread never keeps the process alive, and the constructor returns at
            // once.
            new Thread(Accept) { IsBackground = true, Name = "elvabex-bridge" }.Start();
        }

        void Accept() {
            while (!stopped) {
                System.Net.Sockets.TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { break; }   // Stop(): done
                // Each connection gets its own thread, so handler calls from different connections
                // can run at the same time.
                Thread t = new Thread(() => Serve(client)) { IsBackground = true, Name = "elvabex-bridge-conn" };
                t.Start();
            }
        }

        void Serve(System.Net.Sockets.TcpClient client) {
            // Both sides use UTF-8 without a byte-order mark and "\n" line endings, and AutoFlush
            // sends each reply as soon as it is written; the client reads exactly one line per
            // request.
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) {
                NewLine = "\n", AutoFlush = true
            }) {
                try {
                    string line;
                    while (!stopped && (line = reader.ReadLine()) != null) {
                        Tag answer = Answer(line);
                        writer.WriteLine(Json.Write(answer));
                        // After a wrong token the reply is sent and the connection is closed, so
                        // that client cannot keep sending on it; a bad request leaves the
                        // connection open.
                        if (Json.Str(answer, "error") == "bad token") return;        // close
                    }
                } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }

        public Tag Answer(string line) {
            // The line must first parse as an object, then the token must match, and only then is
            // the tool name read and the handler run; any handler exception becomes ok:false with
            // a message rather than a dropped connection.
            if (!Json.TryParse(line, out object parsed) || !(parsed is Tag req))
                return Json.Obj("ok", false, "error", "bad request");
            string token = Json.Str(req, "token") ?? "";
            if (!SameToken(token, Token)) return Json.Obj("ok", false, "error", "bad token");
            string tool = Json.Str(req, "tool");
            if (string.IsNullOrEmpty(tool)) return Json.Obj("ok", false, "error", "bad request");
            Tag args = Json.Get(req, "args") as Tag ?? new Tag();
            try {
                return Json.Obj("ok", true, "result", handler(tool, args));
            } catch (ToolFailed ex) {
                return Json.Obj("ok", false, "error", ex.Message);
            } catch (Exception ex) {
                return Json.Obj("ok", false, "error", ex.GetType().Name + ": " + ex.Message);
            }
        }

        // No timing side channel.
        public static bool SameToken(string a, string b) {
            // Differing lengths return at once; for equal lengths every character pair is XORed
            // and ORed into d, so the loop always runs to the end whatever the first difference:
            // "ab" against "ac" leaves d = 1 and returns false. Both arguments must be non-null,
            // and Answer passes "" for a missing token.
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        /// <summary>
        /// Setting stopped first ends the accept loop and each Serve loop at its next check, and
        /// Stop() makes a pending AcceptTcpClient throw, which breaks the accept loop.
        /// </summary>
        public void Dispose() { stopped = true; try { listener.Stop(); } catch { } }
    }

    // The other side: every tool that asks AutoCAD for something goes through one connection.
    public sealed class BridgeClient : IDisposable {
        readonly string token;
        readonly int port;
        System.Net.Sockets.TcpClient tcp;
        StreamReader reader;
        StreamWriter writer;

        public BridgeClient(string hostPort, string token) {
            // Only the text after the last colon is the port, so "localhost:5123" gives host
            // localhost and port 5123; the host must be one of the two loopback names, and Open()
            // connects to the loopback address in either case.
            int c = (hostPort ?? "").LastIndexOf(':');
            if (c <= 0 || !int.TryParse(hostPort.Substring(c + 1), out port))
                throw new ArgumentException("--connect needs host:port");
            string host = hostPort.Substring(0, c);
            if (host != "127.0.0.1" && host != "localhost")
                throw new ArgumentException("--connect is for this computer only (127.0.0.1)");
            this.token = token;
        }

        void Open() {
            tcp = new System.Net.Sockets.TcpClient();
            tcp.Connect(System.Net.IPAddress.Loopback, port);
            NetworkStream stream = tcp.GetStream();
            reader = new StreamReader(stream, new UTF8Encoding(false));
            writer = new StreamWriter(stream, new UTF8Encoding(false)) {
                NewLine = "\n", AutoFlush = true
            };
        }

        public object Call(string tool, Tag args) {
            // Retried once after a dropped connection, except for tools that draw.
            for (int attempt = 0; ; attempt++) {
                try {
                    if (tcp == null) Open();
                    writer.WriteLine(Json.Write(Json.Obj("token", token, "tool", tool, "args", args)));
                    string line = reader.ReadLine();
                    // End of stream means the server closed the connection, as it does after a bad
                    // token; raising an IOException sends this case into the retry path.
                    if (line == null) throw new IOException("closed");
                    object answer = Json.Parse(line);
                    if (Json.Bool(answer, "ok")) return Json.Get(answer, "result");
                    throw new ToolFailed(Json.Str(answer, "error") ?? "error");
                } catch (Exception ex) when (ex is IOException || ex is SocketException) {
                    Dispose();
                    if (attempt > 0 || Elvabex.Core.LocalAi.Draws(tool))
                        throw new ToolFailed("AutoCAD is not reachable (is the drawing still open, and the ELVABEX AI palette?): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Setting tcp to null makes the next Call open a fresh connection, and Open() replaces the
        /// reader and writer too.
        /// </summary>
        public void Dispose() { try { tcp?.Close(); } catch { } tcp = null; }
    }
}
