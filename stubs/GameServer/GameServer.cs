// Stand-in for the game server that GameAgentService activates with and NDwebuser calls (not the real server):
// an HttpListener on 127.0.0.1 that answers each call from what it is sent. Heartbeat commands are queued by
// typing a line at its console (stop_game, start_game, udp_server NAME IP, windows_updates 0, restart, ...).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GameServerStub
{
    public class GameServer
    {
        public string AgentVersion, GameVersion, SiteId, TimeZone, UserId, Password, FilesFolder, BaseUri;
        public int HasRouter;
        public readonly List<string> Received = new List<string>();
        private readonly List<JObject> commands = new List<JObject>();
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly HttpListener listener = new HttpListener();

        public GameServer(int port, string agentVersion, string gameVersion, string siteId, string timeZone, int hasRouter,
            string userId, string password, string filesFolder)
        {
            AgentVersion = agentVersion; GameVersion = gameVersion; SiteId = siteId; TimeZone = timeZone; HasRouter = hasRouter;
            UserId = userId; Password = password; FilesFolder = filesFolder;
            BaseUri = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUri + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 9)
            {
                Console.WriteLine("usage: GameServer.exe PORT AGENT_VERSION GAME_VERSION SITE_ID TIMEZONE HAS_ROUTER USERID PASSWORD FILES_FOLDER");
                Environment.Exit(2);
            }
            var server = new GameServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], int.Parse(args[5]), args[6], args[7], args[8]);
            server.Start();
            Console.WriteLine("Game server stand-in on " + server.BaseUri);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() != "") server.QueueCommand(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(FilesFolder);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception e) { if (listener.IsListening) Console.WriteLine("error: " + e.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        /// <summary>Queues a command for the next heartbeat: NAME, udp_server NAME IP, or NAME VALUE</summary>
        public void QueueCommand(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var command = new JObject { ["command"] = parts[0] };
            if (parts[0] == "udp_server" && parts.Length > 2)
            {
                command["udp_server"] = parts[1];
                command["udp_server_ip"] = parts[2];
            }
            else if (parts.Length > 1)
            {
                command["value"] = parts[1];
            }
            lock (commands) commands.Add(command);
            Console.WriteLine("queued " + command.ToString(Formatting.None));
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.Trim('/');
            byte[] body;
            using (var ms = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string text = Encoding.UTF8.GetString(body);
            lock (Received) Received.Add(path + " " + text);
            Console.WriteLine("{0} /{1} {2}", ctx.Request.HttpMethod, path, text.Length > 300 ? text.Substring(0, 300) + "..." : text);

            string[] parts = path.Split('/');
            if (parts[0] == "files" && parts.Length == 2)
            {
                string file = Path.Combine(FilesFolder, Path.GetFileName(parts[1]));
                if (File.Exists(file)) Reply(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
                else Reply(ctx, 404, Error("File not found."));
                return;
            }
            if (path == "game_agent/activate")
            {
                Reply(ctx, 200, Activate(JObject.Parse(text)));
                return;
            }
            if (path == "web/nd/login" || path == "web/nd/app_login")
            {
                JObject login = JObject.Parse(text);
                if ((string)login["userid"] != UserId || (string)login["password"] != Password)
                {
                    Reply(ctx, 200, Error("Invalid login."));
                    return;
                }
                string key = path == "web/nd/login" ? "session_token" : "tournament_session_token";
                Reply(ctx, 200, Ok(new JObject { [key] = NewSession() }));
                return;
            }

            string route = parts.Length >= 2 ? parts[0] + "/" + parts[1] : path;
            string token = parts.Length == 3 ? parts[2] : null;
            var sessionRoutes = new[] { "game_agent/heartbeat", "template/save_tournament_template", "report/get_report", "player/upload_avatar" };
            if (!sessionRoutes.Contains(route))
            {
                Reply(ctx, 404, Error("Unknown function " + path + "."));
                return;
            }
            bool known;
            lock (sessions) known = token != null && sessions.Contains(token);
            if (!known)
            {
                Reply(ctx, 200, Error("Invalid session."));
                return;
            }

            if (route == "game_agent/heartbeat")
            {
                JObject[] queued;
                lock (commands) { queued = commands.ToArray(); commands.Clear(); }
                Reply(ctx, 200, Ok(queued));
            }
            else if (route == "template/save_tournament_template")
            {
                Reply(ctx, 200, Ok(JObject.Parse(text)));
            }
            else if (route == "report/get_report")
            {
                string requestData = Uri.UnescapeDataString(text.Substring(text.IndexOf("requestData=") + "requestData=".Length));
                JObject request = JObject.Parse(requestData);
                var parameters = request["params"].Select(p => (string)p["name"]).ToList();
                string csv = "report," + string.Join(",", parameters) + "\r\n"
                    + (string)request["name"] + "," + string.Join(",", request["params"].Select(p => (string)p["value"])) + "\r\n";
                Reply(ctx, 200, "text/csv", Encoding.UTF8.GetBytes(csv));
            }
            else
            {
                // multipart/form-data: the part named file, read byte for byte through Latin-1
                string boundary = "--" + ctx.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
                string raw = Encoding.GetEncoding("ISO-8859-1").GetString(body);
                int part = raw.IndexOf("name=\"file\"");
                if (part < 0)
                {
                    Reply(ctx, 200, Error("No file."));
                    return;
                }
                int nameStart = raw.IndexOf("filename=\"", part) + "filename=\"".Length;
                string name = Path.GetFileName(raw.Substring(nameStart, raw.IndexOf('"', nameStart) - nameStart));
                int dataStart = raw.IndexOf("\r\n\r\n", part) + 4;
                int dataEnd = raw.IndexOf("\r\n" + boundary, dataStart);
                byte[] data = body.Skip(dataStart).Take(dataEnd - dataStart).ToArray();
                File.WriteAllBytes(Path.Combine(FilesFolder, name), data);
                Reply(ctx, 200, Ok(new JObject { ["name"] = name, ["size"] = data.Length }));
            }
        }

        private JObject Activate(JObject data)
        {
            if ((string)data["agent_version"] != AgentVersion)
                return Upgrade("Invalid agent version.", AgentVersion, "GameAgent_" + AgentVersion + ".zip");
            if ((string)data["version"] != GameVersion)
                return Upgrade("Invalid version.", GameVersion, "Cabinet_" + GameVersion + ".zip");
            return Ok(new JObject { ["session_token"] = NewSession(), ["id_site"] = SiteId, ["timezone"] = TimeZone, ["has_router"] = HasRouter });
        }

        private JObject Upgrade(string message, string version, string file)
        {
            JObject error = Error(message);
            error["requested_version"] = version;
            error["upgrade_file"] = BaseUri + "/files/" + file;
            return error;
        }

        private string NewSession()
        {
            string token = Guid.NewGuid().ToString("N");
            lock (sessions) sessions.Add(token);
            return token;
        }

        private static JObject Ok(params JObject[] answer)
        {
            return new JObject { ["status"] = "ok", ["answer"] = new JArray(answer) };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["status"] = "error", ["message"] = message };
        }

        private static void Reply(HttpListenerContext ctx, int status, JObject json)
        {
            Reply(ctx, status, "application/json", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
