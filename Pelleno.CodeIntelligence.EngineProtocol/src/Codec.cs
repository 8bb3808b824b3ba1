/*
 * Frames JSON messages as newline-terminated UTF-8 lines on a stream and parses them back one line
 * at a time. NdjsonWriter serializes the whole message into a byte array before taking its
 * one-slot semaphore, so only the write and flush run under the lock and concurrent senders never
 * interleave partial lines. NdjsonReader reads through a StreamReader with BOM detection turned
 * off, skips empty lines and returns null when the stream ends.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Pelleno.CodeIntelligence.EngineProtocol;

/// <summary>Serializes one typed message to a single UTF-8 NDJSON line under a send lock.</summary>
public sealed class NdjsonWriter
{
    private readonly Stream _stream;
    /// <summary>
    /// Count 1, max 1, shared by WriteAsync and Write, so the async and sync paths also exclude
    /// each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NdjsonWriter(Stream stream) => _stream = stream;

    public async Task WriteAsync<T>(T message, JsonTypeInfo<T> info, CancellationToken ct = default)
    {
        var bytes = Frame(message, info);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Synchronous variant.</summary>
    public void Write<T>(T message, JsonTypeInfo<T> info)
    {
        var bytes = Frame(message, info);
        _gate.Wait();
        try { _stream.Write(bytes, 0, bytes.Length); _stream.Flush(); }
        finally { _gate.Release(); }
    }

    private static byte[] Frame<T>(T message, JsonTypeInfo<T> info)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, info);
        // One extra byte for the newline terminator; for example, a 12-byte JSON body yields a
        // 13-byte frame whose last byte is '\n'.
        var framed = new byte[json.Length + 1];
        json.CopyTo(framed, 0);
        framed[^1] = (byte)'\n';
        return framed;
    }
}

/// <summary>Reads consecutive NDJSON lines, deserializing each into T. Null on stream end.</summary>
public sealed class NdjsonReader
{
    private readonly StreamReader _reader;

    public NdjsonReader(Stream stream) =>
        _reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false);

    /// <summary>Next message, or null at end of stream. Skips blank lines.</summary>
    public async Task<T?> ReadAsync<T>(JsonTypeInfo<T> info, CancellationToken ct = default) where T : class
    {
        string? line;
        do
        {
            line = await _reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) return null;
        } while (line.Length == 0);

        return JsonSerializer.Deserialize<T>(line, info);
    }
}
