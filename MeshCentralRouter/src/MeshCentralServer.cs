using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ElneNia.Bacnet;

namespace MeshCentralRouter
{
    /// <summary>
    /// Client of the Mesh server's control.ashx WebSocket: signs in, keeps the user's groups and
    /// agents current and answers the BACnet requests of the Router. Messages are JSON text; every
    /// request carries a reqid that its answer echoes, so concurrent answers are never mixed up.
    /// </summary>
    public sealed class MeshCentralServer : IDisposable
    {
        public Uri wsurl;
        public string userid;
        public Dictionary<string, MeshClass> meshes;
        public Dictionary<string, NodeClass> nodes;
        /// <summary>Raised on the receive thread when groups or agents change.</summary>
        public event EventHandler Changed;
        /// <summary>Raised on the receive thread once the connection has closed.</summary>
        public event EventHandler Disconnected;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private int lastRequest;
        private volatile bool closed;

        /// <summary>
        /// Completes once the server accepted the sign-in and sent the groups and agents; a
        /// refused sign-in throws UnauthorizedAccessException with the server's reason.
        /// </summary>
        public async Task ConnectAsync(string server, string user, string password)
        {
            wsurl = new Uri("wss://" + server.Trim().TrimEnd('/') + "/control.ashx");
            using (var timeout = new CancellationTokenSource(15000))
                await socket.ConnectAsync(wsurl, timeout.Token).ConfigureAwait(false);
            _ = Task.Run(Receive);
            await Send(new Dictionary<string, object> { { "action", "signin" }, { "username", user }, { "password", password } }).ConfigureAwait(false);
            if (await Task.WhenAny(loaded.Task, Task.Delay(15000)).ConfigureAwait(false) != loaded.Task)
                throw new TimeoutException("The server did not answer the sign-in.");
            await loaded.Task.ConfigureAwait(false);
        }

        public async Task<List<SharedBacnetProfile>> GetSharedBacnetCatalogAsync()
        {
            var answer = await Request("bacnetcatalog", new Dictionary<string, object>()).ConfigureAwait(false);
            return new JavaScriptSerializer().ConvertToType<List<SharedBacnetProfile>>(answer["profiles"]);
        }

        public async Task<SharedBacnetProfile> GetSharedBacnetProfileAsync(string nodeId, string profileId)
        {
            var answer = await Request("bacnetprofile", new Dictionary<string, object> { { "nodeid", nodeId }, { "profileid", profileId } }).ConfigureAwait(false);
            return new JavaScriptSerializer().ConvertToType<SharedBacnetProfile>(answer["profile"]);
        }

        /// <summary>
        /// A probe only asks whether the agent can take this site; otherwise a granted answer
        /// carries a single-use ticket bound to exactly this site.
        /// </summary>
        public async Task<BacnetAuthorization> AuthorizeBacnetAsync(SiteConfiguration site, bool probe, string traceId = null)
        {
            var request = new Dictionary<string, object>
            {
                { "probe", probe }, { "traceid", traceId },
                { "site", new Dictionary<string, object> { { "meshid", site.BuildingId }, { "nodeid", site.MeshNodeId }, { "bbmd", site.BbmdIp }, { "port", site.BbmdPort },
                    { "mode", site.ConnectionMode ?? "bbmd" }, { "prefix", site.SubnetPrefixLength }, { "network", site.SiteNetworkNumber } } }
            };
            return new JavaScriptSerializer().ConvertToType<BacnetAuthorization>(await Request("bacnetauthorize", request).ConfigureAwait(false));
        }

        public async Task<BacnetAgentInterface[]> GetBacnetInterfacesAsync(string nodeId)
        {
            return BacnetAgentInterface.Parse(await Request("interfaces", new Dictionary<string, object> { { "nodeid", nodeId } }).ConfigureAwait(false));
        }

        private async Task<Dictionary<string, object>> Request(string action, Dictionary<string, object> request)
        {
            int id = Interlocked.Increment(ref lastRequest);
            var answer = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = answer;
            // Checked after the answer is registered, so a close that happens in between still
            // fails this request.
            if (closed) Fail(new IOException("Not connected to the server."));
            request["action"] = action; request["reqid"] = id;
            try
            {
                if (!answer.Task.IsCompleted) await Send(request).ConfigureAwait(false);
                if (await Task.WhenAny(answer.Task, Task.Delay(30000)).ConfigureAwait(false) != answer.Task)
                    throw new TimeoutException("The server did not answer in time.");
            }
            finally { pending.TryRemove(id, out _); }
            var message = await answer.Task.ConfigureAwait(false);
            if (message.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(message["error"]));
            return message;
        }

        private async Task Send(Dictionary<string, object> message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message));
            // WebSocket allows one send at a time.
            await sendGate.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sendGate.Release(); }
        }

        private async Task Receive()
        {
            Exception reason = new IOException("The server closed the connection.");
            try
            {
                var buffer = new byte[65536];
                var text = new MemoryStream();
                while (true)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count);
                    if (text.Length > 4 * 1048576) throw new InvalidDataException("Oversize server message.");
                    if (!part.EndOfMessage) continue;
                    var message = new JavaScriptSerializer { MaxJsonLength = 4 * 1048576 }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                    Dispatch(message);
                }
            }
            catch (Exception error) { if (!closed) reason = new IOException("Connection to the server failed: " + error.Message, error); }
            closed = true;
            loaded.TrySetException(reason);
            Fail(reason);
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void Dispatch(Dictionary<string, object> message)
        {
            object value;
            if (message.TryGetValue("reqid", out value))
            {
                TaskCompletionSource<Dictionary<string, object>> answer;
                if (pending.TryRemove(Convert.ToInt32(value), out answer)) answer.TrySetResult(message);
                return;
            }
            var serializer = new JavaScriptSerializer();
            switch (Convert.ToString(message["action"]))
            {
                case "signin":
                    if (Convert.ToString(message["result"]) != "ok") { loaded.TrySetException(new UnauthorizedAccessException(Convert.ToString(message["message"]))); return; }
                    userid = Convert.ToString(message["userid"]);
                    return;
                // Each list is replaced whole, so readers on the UI thread see either the old or
                // the new one.
                case "meshes":
                    meshes = serializer.ConvertToType<List<MeshClass>>(message["meshes"]).ToDictionary(m => m.meshid);
                    break;
                case "nodes":
                    nodes = serializer.ConvertToType<List<NodeClass>>(message["nodes"]).ToDictionary(n => n.nodeid);
                    // Sign-in is complete once the agents are known.
                    if (meshes != null) loaded.TrySetResult(true);
                    break;
                default: return;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Fail(Exception reason)
        {
            foreach (var id in pending.Keys.ToArray())
            {
                TaskCompletionSource<Dictionary<string, object>> answer;
                if (pending.TryRemove(id, out answer)) answer.TrySetException(reason);
            }
        }

        public void Dispose()
        {
            closed = true;
            socket.Abort();
            socket.Dispose();
        }
    }

    /// <summary>The server's answer to a BACnet authorization; names match its JSON fields.</summary>
    public sealed class BacnetAuthorization
    {
        public string code { get; set; }
        public int version { get; set; }
        public string ticket { get; set; }
    }

    /// <summary>A device group; the combo boxes display its name.</summary>
    public sealed class MeshClass
    {
        public string meshid { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// An agent. agentid is -1 for a device without an agent; bit 1 of conn means online; icon is
    /// its device icon, 1..9.
    /// </summary>
    public sealed class NodeClass
    {
        public string nodeid { get; set; }
        public string name { get; set; }
        public string meshid { get; set; }
        public int agentid { get; set; }
        public int conn { get; set; }
        public int icon { get; set; }
    }
}
