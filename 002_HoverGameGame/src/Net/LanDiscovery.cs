/*
 * LanBeacon sends LanBeaconCodec-encoded ServerInfo over UDP on LanPort, and LanBrowser binds that
 * port and keeps the last sighting of each host and port. Callers pass a millisecond clock to Poll
 * and Active, and Active drops entries older than the TTL.
 */
using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Discovery;

namespace HoverGame.Game.Net;

public sealed class LanBeacon : IDisposable
{
	private readonly PacketPeerUdp _udp = new();
	private readonly bool _ready;
	public LanBeacon()
	{
		_udp.SetBroadcastEnabled(true);
		var error = _udp.SetDestAddress("255.255.255.255", LanBeaconCodec.LanPort);
		// If the broadcast address can't be set, Broadcast does nothing for this instance's
		// lifetime.
		_ready = error == Error.Ok;
		if (!_ready) GD.PushWarning($"[lan] beacon could not set broadcast dest: {error} — LAN discovery off.");
	}
	public void Broadcast(ServerInfo info)
	{
		if (!_ready) return;
		_udp.PutPacket(LanBeaconCodec.Encode(info));
		// A second copy goes to loopback so a browser on this machine sees it, and the broadcast
		// destination is then restored for the next call.
		_udp.SetDestAddress("127.0.0.1", LanBeaconCodec.LanPort);
		_udp.PutPacket(LanBeaconCodec.Encode(info));
		_udp.SetDestAddress("255.255.255.255", LanBeaconCodec.LanPort);
	}
	public void Dispose() => _udp.Close();
}

public sealed class LanBrowser : IDisposable
{
	public const ulong DefaultTtlMs = 6000ul;
	private readonly PacketPeerUdp _udp = new();
	private readonly bool _ready;
	private readonly Dictionary<string, (ServerInfo Info, ulong Seen)> _seen = new();
	public LanBrowser()
	{
		var error = _udp.Bind(LanBeaconCodec.LanPort);
		_ready = error == Error.Ok;
		if (!_ready) GD.PushWarning($"[lan] browser could not bind UDP {LanBeaconCodec.LanPort}: {error}.");
	}
	public void Poll(ulong nowMs)
	{
		if (!_ready) return;
		while (_udp.GetAvailablePacketCount() > 0)
		{
			byte[] data = _udp.GetPacket();
			string from = _udp.GetPacketIP();
			ServerInfo? info = LanBeaconCodec.TryDecode(data);
			if (info == null || string.IsNullOrEmpty(from)) continue;
			ServerInfo src = info with { Host = from, Id = $"{from}:{info.Port}" };
			_seen[src.Id] = (src, nowMs);
		}
	}
	public List<ServerInfo> Active(ulong nowMs, ulong ttlMs = DefaultTtlMs)
	{
		var result = new List<ServerInfo>();
		var expired = new List<string>();
		foreach (var (id, entry) in _seen)
		{
			// With the default TTL, an entry seen at 1000 is kept at 7000 and removed at 7001.
			if (nowMs - entry.Seen <= ttlMs) result.Add(entry.Info);
			else expired.Add(id);
		}
		foreach (var id in expired) _seen.Remove(id);
		result.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
		return result;
	}
	public void Dispose() => _udp.Close();
}
