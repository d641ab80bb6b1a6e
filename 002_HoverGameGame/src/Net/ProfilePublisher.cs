using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using HoverGame.Core.Progression;

namespace HoverGame.Game.Net;

/// Owns one in-flight PUT of the local profile to the discovery worker: own HttpRequest
/// child, self-GC on request completion.
/// The claim token never leaves the device except as an X-Claim-Token header on
/// this PUT — never printed, logged, or written into ServerInfo (it's a secret).
public partial class ProfilePublisher : Node
{
	private HttpRequest? _req;
	private Action<bool, string>? _done;

	public static void Publish(Node owner, Action<bool, string>? done = null)
	{
		string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
		if (string.IsNullOrWhiteSpace(baseUrl)) { done?.Invoke(false, "Set a discovery URL in Settings to publish."); return; }
		var pub = PublicProfile.From(Session.Profile, Session.Stats, Session.Records);
		var publisher = new ProfilePublisher { _done = done };
		owner.AddChild(publisher);
		publisher.Send(baseUrl, pub);
	}

	private void Send(string baseUrl, PublicProfile pub)
	{
		_req = new HttpRequest();
		AddChild(_req);
		_req.RequestCompleted += OnCompleted;
		string url = baseUrl + "/profile/" + pub.Id;
		var headers = new List<string> { "Content-Type: application/json" };
		string token = Session.Settings.ClaimToken;
		if (!string.IsNullOrEmpty(token)) headers.Add("X-Claim-Token: " + token);
		Error err = _req.Request(url, headers.ToArray(), Godot.HttpClient.Method.Put, pub.ToJson());
		if (err != Error.Ok) { _done?.Invoke(false, $"Publish failed ({err})."); QueueFree(); }
	}

	private void OnCompleted(long result, long code, string[] headers, byte[] body)
	{
		if (result == (long)HttpRequest.Result.Success && code == 200)
		{
			CaptureMintedToken(body);
			_done?.Invoke(true, "Published! Share your ID so others can VIEW it.");
		}
		else if (code == 403) _done?.Invoke(false, "That ID is owned by another device (claim token mismatch).");
		else _done?.Invoke(false, $"Publish failed (result {result}, code {code}).");
		QueueFree();
	}

	/// A fresh ID comes back with a newly-minted token the server won't repeat,
	/// and losing it makes the ID unrecoverable — so it is saved immediately.
	private static void CaptureMintedToken(byte[] body)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(body));
			if (doc.RootElement.TryGetProperty("token", out JsonElement token) && token.ValueKind == JsonValueKind.String)
			{
				string value = token.GetString() ?? "";
				if (!string.IsNullOrEmpty(value) && value != Session.Settings.ClaimToken)
				{
					Session.Settings = Session.Settings with { ClaimToken = value };
					Session.SaveSettings();
				}
			}
		}
		catch (JsonException) { /* body is not JSON — nothing to capture */ }
	}
}
