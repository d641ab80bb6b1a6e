/*
 * Hosts an ENet server and splits its single peer into one PeerLink per connected client. Listen
 * creates the server and subscribes to the connect and disconnect signals. Poll then services the
 * peer: the connection callbacks add or remove links in a dictionary keyed by peer id and raise
 * the public events. Incoming packets are routed by sender id into each link's own queue, while
 * PeerLink.Send goes back through the server with that id as the target.
 */
using Godot;
using HoverGame.Core.Ports;

namespace HoverGame.Game.Net;

/// <summary>
/// Authoritative host: listens on a port, tracks peers, and exposes per-peer INetTransport.
/// Raises PeerConnected/PeerDisconnected so the game can spawn/remove craft.
/// </summary>
public sealed class EnetServer : IDisposable
{
    private readonly ENetMultiplayerPeer _peer = new();
    private readonly Dictionary<long, PeerLink> _links = new();

    public event Action<PeerLink>? PeerConnected;
    public event Action<PeerLink>? PeerDisconnected;

    public Error Listen(int port, int maxClients)
    {
        Error err = _peer.CreateServer(port, maxClients);
        // On failure the handlers are never attached, so no links are ever created.
        if (err != Error.Ok) return err;
        _peer.TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable;
        _peer.PeerConnected += OnPeerConnected;
        _peer.PeerDisconnected += OnPeerDisconnected;
        return Error.Ok;
    }

    /// <summary>Call every frame to service peers and pump packets into their inboxes.</summary>
    public void Poll()
    {
        _peer.Poll();
        while (_peer.GetAvailablePacketCount() > 0)
        {
            long sender = _peer.GetPacketPeer();
            var packet = _peer.GetPacket();
            if (packet.Length == 0) continue;
            // Packets whose sender has no link in the dictionary are discarded.
            if (_links.TryGetValue(sender, out var link)) link.Inbox.Enqueue(packet);
        }
    }

    private void OnPeerConnected(long id)
    {
        var link = new PeerLink(this, id);
        _links[id] = link;
        PeerConnected?.Invoke(link);
    }

    private void OnPeerDisconnected(long id)
    {
        // Remove reports whether the id had a link, so PeerDisconnected fires only for known peers
        // and an unknown id is ignored.
        if (_links.Remove(id, out var link)) PeerDisconnected?.Invoke(link);
    }

    private void SendTo(long peerId, byte[] bytes)
    {
        // The target is set before every packet because all links share this one peer; the cast
        // narrows the long id to int.
        _peer.SetTargetPeer((int)peerId);
        _peer.PutPacket(bytes);
    }

    public void Dispose() => _peer.Close();

    /// <summary>Per-client transport handle; the authoritative room holds one per connected client.</summary>
    public sealed class PeerLink : INetTransport
    {
        private readonly EnetServer _server;
        internal readonly long PeerId;
        internal readonly Queue<byte[]> Inbox = new();

        internal PeerLink(EnetServer server, long peerId)
        {
            _server = server;
            PeerId = peerId;
        }

        public bool IsConnected => true;
        public void Send(ReadOnlySpan<byte> payload) => _server.SendTo(PeerId, payload.ToArray());

        public bool TryReceive(out byte[] payload)
        {
            if (Inbox.Count > 0) { payload = Inbox.Dequeue(); return true; }
            payload = Array.Empty<byte>();
            return false;
        }
    }
}
