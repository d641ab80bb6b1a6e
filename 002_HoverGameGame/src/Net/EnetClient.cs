/*
 * Wraps a Godot ENet client peer as a byte-packet transport. Connect opens the connection, and
 * Poll must then be called regularly to service the peer and move arriving packets into a local
 * queue. TryReceive drains that queue in arrival order, and Send always addresses the server peer.
 */
using Godot;
using HoverGame.Core.Ports;

namespace HoverGame.Game.Net;

/// <summary>INetTransport adapter over Godot's C# ENet multiplayer peer (client side).</summary>
public sealed class EnetClient : INetTransport, IDisposable
{
    private readonly ENetMultiplayerPeer _peer = new();
    private readonly Queue<byte[]> _inbox = new();

    public Error Connect(string host, int port)
    {
        Error err = _peer.CreateClient(host, port);
        _peer.TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable;
        return err;
    }

    public MultiplayerPeer.ConnectionStatus Status => _peer.GetConnectionStatus();
    public bool IsConnected => Status == MultiplayerPeer.ConnectionStatus.Connected;

    public void Poll()
    {
        _peer.Poll();
        while (_peer.GetAvailablePacketCount() > 0)
        {
            var packet = _peer.GetPacket();
            // Empty packets are dropped here, so TryReceive never hands out a zero-length payload.
            if (packet.Length > 0) _inbox.Enqueue(packet);
        }
    }

    public void Send(ReadOnlySpan<byte> payload)
    {
        _peer.SetTargetPeer(1); // server peer id is always 1 on the client side
        _peer.PutPacket(payload.ToArray());
    }

    public bool TryReceive(out byte[] payload)
    {
        if (_inbox.Count > 0) { payload = _inbox.Dequeue(); return true; }
        payload = Array.Empty<byte>();
        return false;
    }

    public void Dispose() => _peer.Close();
}
