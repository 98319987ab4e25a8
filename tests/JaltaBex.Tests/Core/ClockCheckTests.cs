/*
 * Builds 48-byte request and reply packets in memory and checks ClockCheck.Parse. It tests the
 * clock offset and round trip Parse derives, and the messages it gives for the three kinds of
 * reply it refuses.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class ClockCheckTests
{
    static readonly DateTime T1 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    // Resposta de servidor (modo 4) que ecoa o carimbo de envio da pergunta.
    static byte[] Reply(byte[] request, DateTime serverTime, byte stratum = 2)
    {
        var reply = new byte[48];
        (reply[0], reply[1]) = (0x24, stratum);
        // The reply copies the request's send stamp (bytes 40–47) to offset 24, and Parse checks
        // this to match a reply to its question.
        request.AsSpan(40, 8).CopyTo(reply.AsSpan(24));
        // The server's receive and transmit stamps are the same instant.
        ClockCheck.WriteTimestamp(reply.AsSpan(32), serverTime);
        ClockCheck.WriteTimestamp(reply.AsSpan(40), serverTime);
        return reply;
    }

    static byte[] Request()
    {
        var request = new byte[48];
        ClockCheck.WriteTimestamp(request.AsSpan(40), T1);
        return request;
    }

    [Fact]
    public void Parse_gives_how_far_the_local_clock_is_ahead_and_the_round_trip()
    {
        var request = Request();
        // Sent at T1 and received at T1+1 s, with the server at T1+10.5 s for both stamps. Offset
        // = ((10.5 − 0) + (10.5 − 1)) / 2 = 10 s, which comes back as -10 s because the local
        // clock is behind. Round trip = 1 s.
        var reading = ClockCheck.Parse("ntp", request, Reply(request, T1.AddSeconds(10.5)), T1, T1.AddSeconds(1));
        Assert.Equal((TimeSpan.FromSeconds(-10), TimeSpan.FromSeconds(1)), (reading.Offset, reading.RoundTrip));
    }

    [Fact]
    public void Parse_refuses_short_foreign_or_unsynchronised_replies()
    {
        var request = Request();
        string Refusal(byte[] reply) => Assert.Throws<InvalidDataException>(() => ClockCheck.Parse("ntp", request, reply, T1, T1)).Message;
        // The three refusals are a 47-byte reply, one byte short of 48, a stratum of 0, and a
        // reply built for a zeroed request, whose echoed stamp does not match.
        Assert.Equal("Resposta de hora curta demais.", Refusal(new byte[47]));
        Assert.Equal("Resposta de hora inválida.", Refusal(Reply(request, T1, stratum: 0)));
        Assert.Equal("Resposta de hora não corresponde à pergunta.", Refusal(Reply(new byte[48], T1)));
    }
}
