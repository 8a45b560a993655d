using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxvoRia.Api.Drivers.Nina
{
    /// <summary>
    /// Streams the <c>Response</c> string out of NINA's image endpoints: the base64 body is
    /// read off the wire and decoded in fixed windows, without buffering the whole reply.
    /// </summary>
    internal static class NinaFitsPayload
    {
        const int ChunkSize = 64 * 1024;

        // How far into a document to look for the "Response" key before concluding the reply
        // carries no frame. A reply without it is read whole and its own text taken as the
        // error message.
        const int MaxProbe = 64 * 1024;

        /// <summary>
        /// Pumps <paramref name="source"/>'s JSON body through a
        /// <see cref="StringScanner"/> and an incremental base64 decoder into
        /// <paramref name="destination"/>. Throws <see cref="NinaApiException"/> for an error
        /// reply, a reply that carries no frame, or a payload truncated before its string ended.
        /// </summary>
        public static async Task DecodeIntoAsync(Stream source, Stream destination, CancellationToken ct)
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
            try
            {
                // The head stays around to search for "Response" and, if there is no frame
                // at all, to read the reply's own error text from.
                using var head = new MemoryStream();
                int valueStart = -1;
                // The probe stops at 64 KiB of head even if a read went past it; a key starting
                // beyond that is never found.
                while (head.Length < MaxProbe)
                {
                    int read = await source.ReadAsync(buffer.AsMemory(0, ChunkSize), ct);
                    if (read == 0) break;
                    head.Write(buffer, 0, read);
                    // Each pass rescans the whole head, so a key split across two reads is still
                    // found once both halves are in.
                    valueStart = FindResponseValueStart(head.GetBuffer(), (int)head.Length);
                    if (valueStart >= 0) break;
                }

                if (valueStart < 0)
                {
                    // Reads up to MaxProbe total so the error text is parsed whole; a longer body
                    // is cut and may fail to parse as JSON.
                    await DrainAsync(source, head, MaxProbe, buffer, ct);
                    throw ErrorFrom(head);
                }

                long base64Chars = 0;
                var scanner = new StringScanner();
                byte[] decoded = ArrayPool<byte>.Shared.Rent(ChunkSize);
                try
                {
                    using var transform = new FromBase64Transform();
                    // leaveOpen keeps the caller's stream usable; disposing the CryptoStream
                    // flushes the final base64 block into it.
                    await using var decoder = new CryptoStream(destination, transform, CryptoStreamMode.Write, leaveOpen: true);

                    // The window the key was found in holds the start of the value.
                    int count = scanner.Unescape(head.GetBuffer(), valueStart, (int)head.Length - valueStart, decoded);
                    if (count > 0) await decoder.WriteAsync(decoded.AsMemory(0, count), ct);
                    base64Chars += count;

                    while (!scanner.Ended)
                    {
                        int read = await source.ReadAsync(buffer.AsMemory(0, ChunkSize), ct);
                        if (read == 0) break;

                        count = scanner.Unescape(buffer, 0, read, decoded);
                        if (count > 0) await decoder.WriteAsync(decoded.AsMemory(0, count), ct);
                        base64Chars += count;
                    }
                }
                finally { ArrayPool<byte>.Shared.Return(decoded); }

                bool ended = scanner.Ended;

                // An empty Response string means no frame; the head, plus up to one more chunk, is
                // read as an error reply.
                if (base64Chars == 0)
                {
                    await DrainAsync(source, head, ChunkSize, buffer, ct);
                    throw ErrorFrom(head);
                }

                // The stream hit end of body before the closing quote, so the decoded output is
                // incomplete.
                if (!ended)
                    throw new NinaApiException(200, "raw FITS response ended mid-payload");
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }

        /// <summary>
        /// Finds the first byte of the reply's <c>"Response"</c> string value in
        /// <paramref name="buffer"/>'s first <paramref name="length"/> bytes, or -1 if this
        /// window doesn't contain the value's start. Keys that merely <em>contain</em>
        /// "Response" (e.g. <c>ResponseId</c>) are ignored; only the quoted key, then a
        /// <c>:</c> (with optional whitespace around it), then a <c>"</c> counts.
        /// </summary>
        static int FindResponseValueStart(byte[] buffer, int length)
        {
            ReadOnlySpan<byte> key = "\"Response\""u8;
            Span<byte> window = buffer.AsSpan(0, length);

            for (int from = 0; from < length;)
            {
                // After a match that is not followed by a colon and quote, the search resumes just
                // past that key, so a later real key is still found.
                int keyStart = window[from..].IndexOf(key);
                if (keyStart < 0) return -1;

                int after = from + keyStart + key.Length;
                int i = after;
                while (i < length && IsWhitespace(window[i])) i++;
                if (i < length && window[i] == (byte)':')
                {
                    i++;
                    while (i < length && IsWhitespace(window[i])) i++;
                    if (i < length && window[i] == (byte)'"')
                        return i + 1;
                }
                from = after;
            }
            return -1;
        }

        static bool IsWhitespace(byte b) => b == 0x20 || b == 0x09 || b == 0x0A || b == 0x0D;

        /// <summary>
        /// Reads the rest of the body into <paramref name="head"/>, up to
        /// <paramref name="limit"/> bytes, so the error text can be read whole.
        /// </summary>
        static async Task DrainAsync(Stream source, MemoryStream head, int limit, byte[] buffer, CancellationToken ct)
        {
            while (head.Length < limit)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, ChunkSize), ct);
                if (read == 0) break;
                head.Write(buffer, 0, read);
            }
        }

        static NinaApiException ErrorFrom(MemoryStream head)
        {
            string text = System.Text.Encoding.UTF8.GetString(head.GetBuffer(), 0, (int)head.Length);
            try
            {
                using var error = JsonDocument.Parse(text);
                var root = error.RootElement;
                // A reply with no readable StatusCode is reported as 200, the status of the HTTP
                // reply that carried it.
                int code = root.TryGetProperty("StatusCode", out var c) && c.TryGetInt32(out int n) ? n : 200;
                string? message = root.TryGetProperty("Error", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString()
                    : null;
                return new NinaApiException(code,
                    string.IsNullOrWhiteSpace(message) ? "raw FITS response carried no frame" : message!);
            }
            catch (JsonException)
            {
                // Unparseable text is cut to 200 characters to keep the exception message short.
                return new NinaApiException(200,
                    text.Length <= 200 ? "unparseable raw FITS response: " + text : "unparseable raw FITS response: " + text[..200] + "…");
            }
        }

        sealed class StringScanner
        {
            enum State { Literal, Escape, Unicode }

            /// <summary>
            /// State is kept between calls because an escape may be split across two reads.
            /// </summary>
            State _state;
            int _hexDigits;
            int _hexValue;

            public bool Ended { get; private set; }

            /// <summary>
            /// Decodes escapes out of <paramref name="input"/>'s
            /// <paramref name="offset"/> through <paramref name="offset"/>+<paramref name="count"/>
            /// into <paramref name="output"/> and stops at the string's closing quote — an
            /// unescaped quote is the end of the value. Returns the number of output bytes
            /// produced; everything after that quote is ignored.
            /// </summary>
            public int Unescape(byte[] input, int offset, int count, byte[] output)
            {
                int o = 0;
                // Once Ended is set, further calls produce nothing, so bytes after the closing
                // quote never reach the decoder.
                for (int i = offset; i < offset + count && !Ended; i++)
                {
                    byte b = input[i];
                    switch (_state)
                    {
                        case State.Literal:
                            if (b == '"') Ended = true;
                            else if (b == '\\') _state = State.Escape;
                            else output[o++] = b;
                            break;

                        case State.Escape:
                            if (b == 'u')
                            {
                                _state = State.Unicode;
                                _hexDigits = 0;
                                _hexValue = 0;
                            }
                            else
                            {
                                // Escapes decoding to control characters are passed on as bytes;
                                // base64 characters never arrive through them.
                                output[o++] = b switch
                                {
                                    (byte)'b' => 0x08,
                                    (byte)'f' => 0x0C,
                                    (byte)'n' => 0x0A,
                                    (byte)'r' => 0x0D,
                                    (byte)'t' => 0x09,
                                    _ => b, // " \ /
                                };
                                _state = State.Literal;
                            }
                            break;

                        case State.Unicode:
                            _hexValue = (_hexValue << 4) | HexValue(b);
                            // Only ASCII code units are kept; base64 carries no others.
                            if (++_hexDigits == 4)
                            {
                                // Zero and non-ASCII code units are dropped; an invalid hex digit
                                // counts as 0.
                                if (_hexValue is > 0 and < 0x80) output[o++] = (byte)_hexValue;
                                _state = State.Literal;
                            }
                            break;
                    }
                }
                return o;
            }

            static int HexValue(byte b) => b switch
            {
                >= (byte)'0' and <= (byte)'9' => b - '0',
                >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
                >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
                _ => 0, // not a hex digit
            };
        }
    }
}
