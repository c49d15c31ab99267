/*
 * Shared test fixtures. TestHome makes a throwaway uploader home and Documents folder and points
 * the SYRINOR_* variables at them. FakeApi answers HTTP requests in process and logs them.
 * LoopbackServer serves real HTTP on a free loopback port. Mpq writes replay archives in memory
 * with encrypted tables, built from MpqArchive's own hash function and crypt table.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Syrinor.Uploader.Core.Replay;
using Syrinor.Uploader.Core.Storage;

// The tests share environment variables (SYRINOR_*) and the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrinor.Uploader.Tests;

/// <summary>
/// A temporary uploader home with its own Documents folder, set as the program would find them.
/// </summary>
sealed class TestHome : IDisposable
{
    /// <summary>
    /// A GUID-named folder per instance keeps each test's files apart from the next test's.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "syrinor-test-" + Guid.NewGuid().ToString("N"));
    public string Documents => Path.Combine(Dir, "docs");
    public UploaderHome Home { get; }

    public TestHome(bool linked = false)
    {
        Home = new UploaderHome(Path.Combine(Dir, "home"));
        Directory.CreateDirectory(Documents);
        // These are set so that code reading the variables finds this home and Documents. The
        // server URL is cleared so that a value left over from elsewhere does not apply.
        Environment.SetEnvironmentVariable("SYRINOR_UPLOADER_HOME", Home.Dir);
        Environment.SetEnvironmentVariable("SYRINOR_DOCUMENTS", Documents);
        Environment.SetEnvironmentVariable("SYRINOR_SERVER_URL", null);
        if (linked) new TokenStore(Home).Save("token-1");
    }

    /// <summary>Documents/StarCraft II/Accounts/&lt;region&gt;/&lt;account&gt;/Replays/Multiplayer.</summary>
    public string Multiplayer(string region = "1", string account = "2-S2-1-1")
        => Directory.CreateDirectory(Path.Combine(Documents, "StarCraft II", "Accounts", region, account, "Replays", "Multiplayer")).FullName;

    public string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Dir, name);
        // Parent folders are created for nested names such as mine/a.SC2Replay.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        foreach (var name in new[] { "SYRINOR_UPLOADER_HOME", "SYRINOR_DOCUMENTS", "SYRINOR_SERVER_URL" })
            Environment.SetEnvironmentVariable(name, null);
        // An IOException leaves the folder behind instead of failing the test, and other
        // exceptions still propagate.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>Answers ApiClient's requests in process and records them.</summary>
sealed class FakeApi(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(string Method, string Path, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the answer is made. The list is locked since requests may arrive
        // on several threads.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        lock (Requests) Requests.Add((request.Method.Method, request.RequestUri!.AbsolutePath, body));
        return answer(request);
    }

    public static HttpResponseMessage Json(int status, string json)
        => new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>A server on the loopback address, for code that makes its own ApiClient.</summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }

    public LoopbackServer(Func<string, string, (int Status, string Body)> answer)
    {
        // Binding to port 0 lets the system choose a free port, and the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The task serves one request at a time until Close makes GetContextAsync throw, which
        // ends the loop.
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                // The answer sees only the path and the request body, and every reply is labelled
                // JSON whatever its status.
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var (status, text) = answer(ctx.Request.Url.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Writes replays the way StarCraft II lays them out: a user-data header before the MPQ header,
/// encrypted hash and block tables, and files stored whole or as compressed 4096-byte sectors.
/// </summary>
static class Mpq
{
    public enum Packing { Stored, Zlib, BZip2 }

    /// <summary>
    /// Builds a 16-slot archive holding one zlib-packed replay.tracker.events file with the given
    /// text.
    /// </summary>
    public static byte[] Replay(string trackerEvents)
        => Build(16, ("replay.tracker.events", Encoding.ASCII.GetBytes(trackerEvents), Packing.Zlib));

    public static byte[] Build(uint hashSize, params (string Name, byte[] Data, Packing Packing)[] files)
    {
        var body = new MemoryStream();
        // Each block entry is 16 bytes: offset, stored size, full size and flags. Every hash slot
        // starts as 0xFF bytes, which marks it empty.
        var blocks = new byte[files.Length * 16];
        var hash = Enumerable.Repeat((byte)0xFF, (int)hashSize * 16).ToArray();
        for (var i = 0; i < files.Length; i++)
        {
            var (name, data, packing) = files[i];
            var stored = packing == Packing.Stored ? data : Sectors(data, packing);
            var b = blocks.AsSpan(i * 16);
            // Offsets count from the archive header, and the 32-byte header itself comes first, so
            // the first file starts at 32.
            BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)(32 + body.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(b[4..], (uint)stored.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(b[8..], (uint)data.Length);
            // 0x80000000 marks the file as existing, and 0x200 adds that it is compressed.
            BinaryPrimitives.WriteUInt32LittleEndian(b[12..], packing == Packing.Stored ? 0x8000_0000u : 0x8000_0200u);
            body.Write(stored, 0, stored.Length);

            // Hash type 0 picks the start slot, and the next free slot is taken on a collision.
            // Types 1 and 2 are the name's two check values, the locale word is 0, and the last
            // word is the block index.
            var slot = MpqArchive.HashString(name, 0) % hashSize;
            while (hash[slot * 16 + 12] != 0xFF) slot = (slot + 1) % hashSize;
            var h = hash.AsSpan((int)slot * 16);
            BinaryPrimitives.WriteUInt32LittleEndian(h, MpqArchive.HashString(name, 1));
            BinaryPrimitives.WriteUInt32LittleEndian(h[4..], MpqArchive.HashString(name, 2));
            BinaryPrimitives.WriteUInt32LittleEndian(h[8..], 0);
            BinaryPrimitives.WriteUInt32LittleEndian(h[12..], (uint)i);
        }

        // The 48 bytes are a 16-byte user-data header and, at offset 16, the 32-byte archive
        // header.
        var header = new byte[48];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x1B51504D);          // user-data header
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 16);         // archive header offset
        var a = header.AsSpan(16);
        BinaryPrimitives.WriteUInt32LittleEndian(a, 0x1A51504D);
        BinaryPrimitives.WriteUInt32LittleEndian(a[4..], 32);
        // The sector size is 512 shifted left by this value: 512 << 3 = 4096.
        BinaryPrimitives.WriteUInt16LittleEndian(a[14..], 3);                   // 4096-byte sectors
        // For example, 100 bytes of file data put the hash table at 132 and, with 16 slots of 16
        // bytes, the block table at 388.
        BinaryPrimitives.WriteUInt32LittleEndian(a[16..], (uint)(32 + body.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(a[20..], (uint)(32 + body.Length + hash.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(a[24..], hashSize);
        BinaryPrimitives.WriteUInt32LittleEndian(a[28..], (uint)files.Length);
        // Each table is encrypted with a key hashed from its fixed name. Encrypt changes the
        // arrays in place, and neither is read again.
        return [.. header, .. body.ToArray(),
            .. Encrypt(hash, MpqArchive.HashString("(hash table)", 3)),
            .. Encrypt(blocks, MpqArchive.HashString("(block table)", 3))];
    }

    static byte[] Sectors(byte[] data, Packing packing)
    {
        // Each sector gets one offset, plus a final end offset, all counted from the table's
        // start. For example, 10000 bytes make 3 sectors and a 16-byte table.
        var count = (data.Length + 4095) / 4096;
        var table = new byte[(count + 1) * 4];
        var chunks = new MemoryStream();
        for (var i = 0; i < count; i++)
        {
            var raw = data.Skip(i * 4096).Take(4096).ToArray();
            // A compressed sector starts with one byte naming the method: 2 for zlib, 16 for
            // bzip2. A sector that does not shrink is kept raw, without that byte.
            var packed = new[] { (byte)(packing == Packing.Zlib ? 2 : 16) }.Concat(Compress(raw, packing)).ToArray();
            var chunk = packed.Length < raw.Length ? packed : raw;
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(i * 4), (uint)(table.Length + chunks.Length));
            chunks.Write(chunk, 0, chunk.Length);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(count * 4), (uint)(table.Length + chunks.Length));
        return [.. table, .. chunks.ToArray()];
    }

    static byte[] Compress(byte[] raw, Packing packing)
    {
        var sink = new MemoryStream();
        // IsStreamOwner = false keeps sink open when the compressor is disposed, and disposing
        // writes the final compressed block before sink is read.
        using (Stream z = packing == Packing.Zlib
            ? new DeflaterOutputStream(sink, new Deflater(Deflater.BEST_COMPRESSION)) { IsStreamOwner = false }
            : new BZip2OutputStream(sink) { IsStreamOwner = false })
            z.Write(raw, 0, raw.Length);
        return sink.ToArray();
    }

    static byte[] Encrypt(byte[] data, uint key)
    {
        // Each 32-bit word is XORed with the key plus a running seed, and both change after every
        // word. The seed also mixes in the plain word, so the words must be processed in order.
        uint seed = 0xEEEEEEEE;
        for (var i = 0; i < data.Length / 4; i++)
        {
            seed += MpqArchive.Crypt[0x400 + (key & 0xFF)];
            var plain = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i * 4));
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(i * 4), plain ^ (key + seed));
            key = ((~key << 21) + 0x11111111) | (key >> 11);
            seed = plain + seed + (seed << 5) + 3;
        }
        return data;
    }
}
