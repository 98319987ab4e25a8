using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace JaltaBex.Core;

/// <summary>
/// SNTP (RFC 4330) is the low-iron way to ask "what time is it" — one UDP packet each way, no service
/// stack. We only need offset, which is what we display; we never set the system clock from here.
///
/// Brazilian servers are asked first, with a public fallback last.
/// </summary>
public static class ClockCheck
{
    public static readonly string[] Servers = ["a.st1.ntp.br", "b.st1.ntp.br", "pool.ntp.br", "time.windows.com"];

    /// <summary>First server that answers; null if none does (offline or blocked, a normal state).</summary>
    public static async Task<ClockReading?> CheckAsync(
        IEnumerable<string>? servers = null, int port = 123, CancellationToken ct = default)
    {
        // Servers are tried strictly in order and the first reading returned wins; an empty list
        // yields null without touching the network.
        foreach (var server in servers ?? Servers)
        {
            // The 3-second timeout is per server, so four silent servers can take about 12 seconds
            // before null comes back.
            try { return await QueryAsync(server, port, TimeSpan.FromSeconds(3), ct); }
            catch (Exception ex) when (ex is SocketException or TimeoutException or InvalidDataException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // This server is down or refused; try the next one.
            }
        }
        return null;
    }

    public static async Task<ClockReading> QueryAsync(string server, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        // Linked to the caller's token so either a caller cancel or the per-server timeout stops
        // DNS, send and receive alike.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        var addresses = await Dns.GetHostAddressesAsync(server, timeoutCts.Token);
        // IPv4 is preferred when a name resolves to both families; an empty resolution is reported
        // as bad data so the caller moves on.
        var ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault()
            ?? throw new InvalidDataException("Servidor de hora sem endereço.");

        using var udp = new UdpClient(ip.AddressFamily);
        var request = new byte[48];
        // First byte packs leap (2 bits), version (3 bits) and mode (3 bits): 0<<6 | 4<<3 | 3 =
        // 0x23.
        request[0] = (byte)((0 << 6) | (4 << 3) | 3); // leap 0, version 4, mode 3 (client)

        var t1 = DateTime.UtcNow;
        WriteTimestamp(request.AsSpan(40), t1);      // transmit timestamp, echoed back as "originate"
        await udp.SendAsync(request, new IPEndPoint(ip, port), timeoutCts.Token);

        UdpReceiveResult result;
        try { result = await udp.ReceiveAsync(timeoutCts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"{server} não respondeu."); }
        var t4 = DateTime.UtcNow;
        return Parse(server, request, result.Buffer, t1, t4);
    }

    /// <summary>
    /// Compute offset/delay from one exchange. Kept separate from the socket code so the arithmetic is
    /// testable without the network.
    /// </summary>
    public static ClockReading Parse(string server, ReadOnlySpan<byte> request, ReadOnlySpan<byte> reply, DateTime t1, DateTime t4)
    {
        // A reply must be the full 48-byte header before any offsets into it are read.
        if (reply.Length < 48) throw new InvalidDataException("Resposta de hora curta demais.");
        var mode = reply[0] & 0x07;
        var stratum = reply[1];
        // Mode 4 is a server reply; stratum 0 is a kiss-of-death and above 15 is unsynchronised,
        // both refused.
        if (mode != 4 || stratum == 0 || stratum > 15) throw new InvalidDataException("Resposta de hora inválida.");
        // The server's originate field must echo our transmit timestamp, which rejects stale or
        // unrelated packets.
        if (!reply.Slice(24, 8).SequenceEqual(request.Slice(40, 8))) throw new InvalidDataException("Resposta de hora não corresponde à pergunta.");

        var t2 = ReadTimestamp(reply.Slice(32, 8)); // receive
        var t3 = ReadTimestamp(reply.Slice(40, 8)); // transmit
        // Standard SNTP offset, positive when the server is ahead: t1=0, t2=t3=10.5, t4=1 gives
        // ((10.5)+(9.5))/2 = 10 s.
        var offset = ((t2 - t1) + (t3 - t4)) / 2.0;
        // Round-trip time minus the server's own processing; same example gives 1 − 0 = 1 s.
        var delay = (t4 - t1) - (t3 - t2);
        // The sign is flipped, so the stored offset is how far the local clock is ahead of the
        // server.
        return new ClockReading(server, -offset, delay, t4);
    }

    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static void WriteTimestamp(Span<byte> target, DateTime utc)
    {
        var ticks = (utc - NtpEpoch).Ticks;
        var seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
        // Converts the sub-second ticks to a 32-bit binary fraction: 5,000,000 ticks (0.5 s)
        // becomes 2^31.
        var fraction = (ulong)(ticks % TimeSpan.TicksPerSecond * (1L << 32) / TimeSpan.TicksPerSecond);
        // Seconds are truncated to 32 bits, so dates past the NTP era rollover wrap.
        BinaryPrimitives.WriteUInt32BigEndian(target, (uint)seconds);
        BinaryPrimitives.WriteUInt32BigEndian(target[4..], (uint)fraction);
    }

    public static DateTime ReadTimestamp(ReadOnlySpan<byte> source)
    {
        var seconds = BinaryPrimitives.ReadUInt32BigEndian(source);
        var fraction = BinaryPrimitives.ReadUInt32BigEndian(source[4..]);
        // Inverse of the fraction scaling; the multiply happens in ulong so 2^32 × 10^7 does not
        // overflow before the shift.
        var ticks = (long)seconds * TimeSpan.TicksPerSecond + (long)((fraction * (ulong)TimeSpan.TicksPerSecond) >> 32);
        return NtpEpoch.AddTicks(ticks);
    }
}
