using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelroTia.Cloud;

namespace NorderoNet;

/// <summary>
/// Answers Relay's requests one after another until standard input closes: each request is
/// length-prefixed fields (method, URL, authorization, content type, body), each answer a status
/// field and a body field. Every request carries its full URL, so the portal URL argument is not
/// needed here.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        while (await ReadFieldAsync(input, atStart: true) is byte[] method)
        {
            var request = new RawRequest
            {
                Method = Encoding.UTF8.GetString(method),
                Url = Encoding.UTF8.GetString(await ReadFieldAsync(input)),
                Authorization = NullIfEmpty(await ReadFieldAsync(input)),
                ContentType = NullIfEmpty(await ReadFieldAsync(input)),
            };
            var body = await ReadFieldAsync(input);
            // Relay sends a missing body as an empty field.
            request.Body = body.Length > 0 ? body : null;

            RawResponse response;
            try { response = await NorderoClient.SendDirectAsync(http, request, CancellationToken.None); }
            // -1 tells Relay that this program is blocked too; 0 that no answer came at all.
            catch (Exception e) when (Relay.IsBlockedByFirewall(e)) { response = new RawResponse { Status = -1 }; }
            catch (Exception) { response = new RawResponse { Status = 0 }; }
            await WriteFieldAsync(output, BitConverter.GetBytes(response.Status));
            await WriteFieldAsync(output, response.Body);
            await output.FlushAsync();
        }
    }

    private static string? NullIfEmpty(byte[] field) => field.Length > 0 ? Encoding.UTF8.GetString(field) : null;

    /// <summary>Lengths are 4 bytes in native byte order, as Relay writes them. Null when the
    /// input closes before a new request begins.</summary>
    private static async Task<byte[]?> ReadFieldAsync(Stream s, bool atStart = false)
    {
        var prefix = await ReadExactAsync(s, 4, atStart);
        if (prefix is null) return null;
        var length = BitConverter.ToInt32(prefix, 0);
        if (length < 0) throw new IOException("Bad request from Relay.");
        return await ReadExactAsync(s, length, false);
    }

    private static async Task<byte[]?> ReadExactAsync(Stream s, int n, bool endAllowed)
    {
        var buf = new byte[n];
        var got = 0;
        while (got < n)
        {
            var read = await s.ReadAsync(buf, got, n - got);
            if (read == 0)
            {
                if (endAllowed && got == 0) return null;
                throw new IOException("Relay closed the connection mid-request.");
            }
            got += read;
        }
        return buf;
    }

    private static async Task WriteFieldAsync(Stream s, byte[] data)
    {
        await s.WriteAsync(BitConverter.GetBytes(data.Length), 0, 4);
        await s.WriteAsync(data, 0, data.Length);
    }
}
