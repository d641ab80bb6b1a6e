namespace HoverGame.Core.Ports;

/// Byte transport for a netcode peer. Connection establishment lives behind
/// this on the host so the netcode core stays pure and testable.
public interface INetTransport
{
    /// True once remote endpoints can talk.
    bool IsConnected { get; }

    /// Queues one whole payload for delivery.
    void Send(ReadOnlySpan<byte> payload);

    /// The next fully received payload, if any has arrived.
    bool TryReceive(out byte[] payload);
}
