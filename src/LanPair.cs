using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTec;

/// <summary>LAN 짝 맺기의 주 PC 쪽. 6자리 코드를 내고, 보조의 조회 요청을 확인해 답을 만든다.</summary>
internal sealed class LanPairHost
{
    /// <summary>앱 전체에서 쓰는 하나뿐인 인스턴스.</summary>
    public static LanPairHost Shared { get; } = new();

    /// <summary>코드를 띄운 시각에서 이 시간 지나면 만료. 창이 잡고 있는 동안은 만료되지 않는다.</summary>
    public static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);

    /// <summary>서로 다른 틀린 요청이 이만큼 쌓이면 LockTime 동안 잠근다.</summary>
    public const int MaxWrong = 5;

    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// These fields and _wrongRequests are used only under _gate. _lockUntil starts at MinValue, so
    /// nothing is locked until the first lock.
    /// </summary>
    private readonly object _gate = new();
    private string _code = "";
    private DateTime _issuedAt;
    private bool _held;
    private int _wrong;
    private DateTime _lockUntil;

    /// <summary>답에 실을 이 PC의 정보. 없거나 null을 내면 답하지 않는다.</summary>
    public Func<LanPairInfo>? InfoProvider { get; set; }

    /// <summary>새 코드를 낸다. 틀린 요청 기록도 지운다.</summary>
    public string Issue(DateTime now)
    {
        lock (_gate)
        {
            // A new code clears the wrong count but leaves any lock in place.
            _code = LanPairProtocol.NewCode();
            _issuedAt = now;
            _held = true;
            _wrong = 0;
            _wrongRequests.Clear();
            return _code;
        }
    }

    /// <summary>코드를 띄운 창이 닫혔다. 이후에는 CodeLife가 지나면 만료된다.</summary>
    public void Release()
    {
        lock (_gate)
        {
            _held = false;
        }
    }

    public bool IsActive(DateTime now)
    {
        lock (_gate)
        {
            // A code issued at 9:00 and released at 9:05 expires at 9:10. Released at 9:15, it
            // expires at once. An empty code is never active.
            return _code.Length == 6 && (_held || now < _issuedAt + CodeLife);
        }
    }

    public bool IsLocked(DateTime now)
    {
        lock (_gate)
        {
            return now < _lockUntil;
        }
    }

    /// <summary>
    /// 조회 요청을 받아 답을 만든다. 형식이 틀렸거나 코드가 만료됐거나 정보가 없으면 null.
    /// </summary>
    public string? Handle(string requestJson, DateTime now)
    {
        JsonObject? o;
        string nonce, rx, subKeyUse;
        try
        {
            o = JsonNode.Parse(requestJson) as JsonObject;
            if (o == null || LanPairProtocol.S(o, "t") != "bjb-pair-2") return null;

            nonce = LanPairProtocol.S(o, "nonce");
            rx = LanPairProtocol.S(o, "proof");
            subKeyUse = LanPairProtocol.S(o, "epk");
        }
        catch (JsonException) { return null; }
        // Malformed requests get no reply and do not count as wrong. The nonce must be 1 to 64
        // characters, the proof exactly 64 and the key 1 to 400.
        if (nonce.Length is > 64 or 0 || rx.Length != 64
            || subKeyUse.Length is > 400 or 0) return null;

        string code;
        lock (_gate)
        {
            // No code or an expired code gives no reply at all, so the sub sees silence rather
            // than Wrong.
            if (_code.Length != 6 || (!_held && now >= _issuedAt + CodeLife)) return null;
            // A lock answers Locked before the proof is checked, so even the right code is refused
            // until _lockUntil passes.
            if (now < _lockUntil) return LanPairProtocol.BuildResponse(nonce, LanPairOutcome.Locked);
            // FixedTimeEquals takes the same time wherever the bytes differ, and returns false
            // when the lengths differ. The received proof is upper-cased before comparing.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(LanPairProtocol.Proof(_code, nonce, subKeyUse)),
                    Encoding.ASCII.GetBytes(rx.ToUpperInvariant())))
            {
                // 같은 요청이 거듭 와도 한 번만 센다. 잠금 시간이 지난 기록은 지운다.
                foreach (var key in _wrongRequests.Where(p => now - p.Value >= LockTime).Select(p => p.Key).ToArray())
                    _wrongRequests.Remove(key);
                // Wrong requests are keyed by a hash of nonce, proof and key. A sub resending the
                // same wrong request every 700 ms therefore counts once, not about 14 times in 10
                // seconds.
                var digest = Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes($"{nonce}|{rx.ToUpperInvariant()}|{subKeyUse}")));
                if (_wrongRequests.TryAdd(digest, now)) _wrong++;
                // The fifth distinct wrong request within the window already gets Locked back. The
                // count restarts at zero but the recorded requests stay, so repeating one of them
                // still does not count.
                if (_wrong >= MaxWrong)
                {
                    _wrong = 0;
                    _lockUntil = now + LockTime;
                    return LanPairProtocol.BuildResponse(nonce, LanPairOutcome.Locked);
                }
                return LanPairProtocol.BuildResponse(nonce, LanPairOutcome.Wrong);
            }

            _wrong = 0;
            _wrongRequests.Clear();
            code       = _code; // 정보를 만드는 동안 잠그고 있지 않도록 코드만 잡아 둔다
        }
        // This runs outside the lock. A null result gives no reply, the same as an expired code.
        var info       = InfoProvider?.Invoke();
        if (info == null) return null;
        return LanPairProtocol.BuildOkResponse(code, nonce, subKeyUse, info);
    }

    /// <summary>
    /// Keys are SHA-256 hex of wrong requests. Values are when each was first seen.
    /// </summary>
    private readonly Dictionary<string, DateTime> _wrongRequests = new(StringComparer.Ordinal);
}

/// <summary>주의 조회 요청을 듣는 창구. 짝을 맺으면 약속 줄을 돌려준다.</summary>
internal static class LanPairListener
{
    private static UdpClient? _udp;

    public static bool IsRunning => _udp != null;

    /// <summary>
    /// 짝 맺기 요청을 듣기 시작한다. 바인드에 실패하면(다른 프로세스 선점·권한) 조용히 듣지 않는다.
    /// </summary>
    public static void Start(Func<LanPairInfo?> info)
    {
        // A second Start does nothing, and InfoProvider is not replaced either.
        if (_udp != null) return;
        LanPairHost.Shared.InfoProvider = info;
        try
        {
            var udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress takes effect only when set before Bind.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // This port must match the one used in BroadcastTargets.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 48655));
            _udp = udp;
        }
        catch (SocketException) { return; }
        // 요청 하나하나가 가벼워 전용 배경 스레드에서 돈다.
        new Thread(Loop) { IsBackground = true, Name = "bjb-lan-pair" }.Start(_udp);
    }

    /// <summary>주 앱이 닫힐 때. 소켓을 놓으면 듣는 스레드의 받기가 ObjectDisposedException으로 끝난다.</summary>
    public static void Stop()
    {
        // _udp is cleared before Dispose, so on a SocketException the loop sees its socket is no
        // longer current and stops.
        var udp = _udp;
        _udp = null;
        try { udp?.Dispose(); } catch { /* 이미 놓인 것 */ }
    }

    private static void Loop(object? state)
    {
        var udp = (UdpClient)state!;
        while (true)
        {
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var data = udp.Receive(ref remote);
                // Empty datagrams and those over 2048 bytes are ignored before decoding.
                if (data.Length == 0 || data.Length > 2048) continue;
                var reply = LanPairHost.Shared.Handle(Encoding.UTF8.GetString(data), DateTime.Now);
                if (reply != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    // The reply goes back to the sender's own address and port, not to a
                    // broadcast.
                    udp.Send(bytes, bytes.Length, remote);
                }
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // While the socket is still current, other socket errors are skipped and listening
                // continues.
                if (_udp != udp) break; // 이 소켓은 더 이상 쓰이지 않는다 — 여기서 끝낸다
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // 그 밖의 오류가 나도 듣기는 이어진다.
            }
        }
    }
}

/// <summary>주를 찾아 가는 보조 쪽.</summary>
internal static class LanPairClient
{
    /// <summary>
    /// 코드로 주를 찾는다. 맞는 답이 오면 그 정보와 주의 주소를 돌려주고, 못 찾으면 받은 답 중 가장 큰 실패 결과를 돌려준다.
    /// 요청은 700ms마다 모든 보낼 곳에 다시 보내고, 옛 방식 조회는 처음 한 번만 함께 보낸다.
    /// </summary>
    public static async Task<(LanPairOutcome Outcome, LanPairInfo? Info)> FindAsync(
        string code, TimeSpan timeout, CancellationToken ct = default)
    {
        var nonce = LanPairProtocol.NewNonce();
        using var subKey = LanPairProtocol.NewKey();
        var request = Encoding.UTF8.GetBytes(LanPairProtocol.BuildRequest(code, nonce, subKey));
        // The old-format probe has its own nonce. Both nonces are passed to ParseResponse.
        var probeNonce = LanPairProtocol.NewNonce();
        var probe = Encoding.UTF8.GetBytes(LanPairProtocol.BuildOldProbe(probeNonce));
        var probeSent = false;
        // The socket is bound to a free port. EnableBroadcast is needed to send to broadcast
        // addresses.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var targets = BroadcastTargets();
        var best = LanPairOutcome.Silent;
        var deadline = DateTime.UtcNow + timeout;
        // MinValue makes the first pass send at once.
        var nextSend = DateTime.MinValue;

        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= nextSend)
            {
                foreach (var target in targets)
                {
                    try
                    {
                        await udp.SendAsync(request, target, ct);
                        if (!probeSent) await udp.SendAsync(probe, target, ct);
                    }
                    catch (SocketException) { /* 닿지 않는 길은 건너뛴다 */ }
                }
                // This is set after the first round, so the probe goes to every target exactly
                // once.
                probeSent = true;
                nextSend = DateTime.UtcNow.AddMilliseconds(700);
            }

            // Each receive waits at most 300 ms, so resends still happen about every 700 ms. The
            // linked token also ends the wait when ct is cancelled.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(300);
            try
            {
                var received = await udp.ReceiveAsync(wait.Token);
                var json = Encoding.UTF8.GetString(received.Buffer);
                var (outcome, info) = LanPairProtocol.ParseResponse(json, code, nonce, subKey, probeNonce);
                if (outcome == LanPairOutcome.Ok && info != null)
                    return (outcome, info with { Address = received.RemoteEndPoint.Address.ToString() });
                // This relies on the numeric order of LanPairOutcome: a higher value replaces a
                // lower one. Silent stays if nothing is parsed.
                if ((int)outcome > (int)best) best = outcome;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* 300ms 기다림만 끊김 */ }
            catch (SocketException) { /* 도달불가 한 번에 전체가 실패하지 않게 한다 */ }
        }
        return (best, null);
    }

    /// <summary>
    /// 요청을 보낼 곳: 전체 브로드캐스트, 루프백, 그리고 사용 중인 IPv4 어댑터마다의 서브넷 브로드캐스트.
    /// </summary>
    private static List<IPEndPoint> BroadcastTargets()
    {
        // Loopback reaches a main running on this same PC.
        var targets = new List<IPEndPoint> { new(IPAddress.Broadcast, 48655), new(IPAddress.Loopback, 48655) };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                foreach (var unicast in props.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (unicast.IPv4Mask == null) continue;
                    var b = unicast.Address.GetAddressBytes();
                    var m = unicast.IPv4Mask.GetAddressBytes();
                    var br = new byte[4];
                    for (int i = 0; i < 4; i++) br[i] = (byte)(b[i] | ~m[i]);
                    var ep = new IPEndPoint(new IPAddress(br), 48655);
                    // Adapters on the same subnet give the same endpoint, so it is added only
                    // once.
                    if (!targets.Contains(ep)) targets.Add(ep);
                }
            }
        }
        catch (NetworkInformationException) { /* 어댑터 정보가 없어도 기본 보낼 곳은 남는다 */ }
        return targets;
    }
}
