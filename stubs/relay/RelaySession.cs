// Stand-in for the relay server, for local runs and tests only.
using Countdown.Core;

namespace Countdown.RelayStub;

/// <summary>
/// One pairing code: at most one host, any number of controllers, the host key and the last
/// snapshot the host sent.
/// </summary>
internal sealed class RelaySession
{
    private readonly object _gate = new();
    private readonly List<RelayPeer> _controllers = [];
    private RelayPeer? _host;
    private string? _hostKey;
    private AuthoritativeSnapshot? _last;

    public RelaySession(string id)
    {
        Id = id;
    }

    public string Id { get; }

    /// <summary>
    /// A host without a key is handed a new one; a host with another key than the session's is
    /// refused. The newest host replaces the one before it.
    /// </summary>
    public RelayEnvelope JoinHost(RelayPeer peer, string? hostKey)
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(hostKey) && _hostKey is not null
                && !string.Equals(hostKey, _hostKey, StringComparison.Ordinal))
            {
                return RelayServer.Refusal(Id, null, "host_key_mismatch");
            }

            _hostKey = string.IsNullOrWhiteSpace(hostKey) ? Guid.NewGuid().ToString("N") : hostKey;
            _host = peer;
            _controllers.Remove(peer);
            return new RelayEnvelope
            {
                Type = "hello",
                SessionId = Id,
                Role = "host",
                HostKey = _hostKey,
                Accepted = true,
            };
        }
    }

    /// <summary>
    /// The controller gets the last known snapshot at once, and its hello goes on to the host, whose
    /// fresh snapshot then reaches every controller.
    /// </summary>
    public async Task JoinControllerAsync(RelayPeer peer)
    {
        RelayPeer? host;
        AuthoritativeSnapshot? last;
        lock (_gate)
        {
            if (_host == peer) _host = null;
            if (!_controllers.Contains(peer)) _controllers.Add(peer);
            host = _host;
            last = _last;
        }

        await peer.SendAsync(new RelayEnvelope
        {
            Type = "hello",
            SessionId = Id,
            Role = "controller",
            Accepted = true,
            Snapshot = last,
        });
        if (host is not null)
        {
            await host.SendAsync(new RelayEnvelope { Type = "hello", SessionId = Id, Role = "controller" });
        }
    }

    public async Task ForwardAsync(RelayPeer from, RelayEnvelope envelope)
    {
        RelayPeer? host;
        RelayPeer[] controllers;
        lock (_gate)
        {
            host = _host;
            controllers = [.. _controllers];
            if (from == host && envelope.Snapshot is not null)
            {
                _last = envelope.Snapshot;
            }
        }

        envelope.SessionId = Id;
        envelope.HostKey = null;
        if (from == host)
        {
            if (!RelayServer.Is(envelope.Type, "ack") && !RelayServer.Is(envelope.Type, "snapshot")) return;
            foreach (var controller in controllers)
            {
                await controller.SendAsync(envelope);
            }
            return;
        }

        // A host that is still connecting gets a few seconds before the command is refused.
        for (var wait = 0; host is null && wait < 60; wait++)
        {
            await Task.Delay(50);
            lock (_gate)
            {
                host = _host;
            }
        }
        if (host is null)
        {
            await from.SendAsync(RelayServer.Refusal(Id, envelope.CommandId, "host_offline"));
            return;
        }
        await host.SendAsync(envelope);
    }

    public void Leave(RelayPeer peer)
    {
        lock (_gate)
        {
            if (_host == peer) _host = null;
            _controllers.Remove(peer);
        }
    }
}
