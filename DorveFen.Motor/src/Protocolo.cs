// Protocolo do pipe do Motor — mensagens JSON delimitadas por \n em cada sentido.

using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DorveFen.Motor;

/// <summary>
/// Pipe naming, name validation, message building and tolerant field readers shared by both sides
/// of the pipe.
/// </summary>
public static class MotorProtocolo
{
    /// <summary>Versão do contrato de mensagens DorveFen↔Motor.</summary>
    public const int Versao = 5;
    /// <summary>
    /// Limit on one line in bytes, excluding the trailing \n.
    /// </summary>
    public const int MaxLinha = 262144;
    public const string Prefixo = "DorveFen.Motor.";

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, which is inside the 16–64 range
    /// NomeValido accepts.
    /// </summary>
    public static string NovoNomePipe() => Prefixo + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public static bool NomeValido(string? n) => n != null && Regex.IsMatch(n, "^DorveFen\\.Motor\\.[0-9a-f]{16,64}$");

    /// <summary>
    /// Copies campos (deep clone for a JsonNode, serialized otherwise); a non-object result adds
    /// nothing, and a "t" key in campos never overrides t. Each property is removed before reuse
    /// because a JsonNode can have only one parent. Msg("ok", new { t = "x", n = 1 }) gives
    /// {"t":"ok","n":1}.
    /// </summary>
    public static string Msg(string t, object? campos = null)
    {
        var o = new JsonObject { ["t"] = t };
        if (campos != null)
        {
            var copia = campos is JsonNode jn ? jn.DeepClone()! as JsonObject : JsonSerializer.SerializeToNode(campos) as JsonObject;
            if (copia != null) foreach (var kv in copia.ToList()) { copia.Remove(kv.Key); if (kv.Key != "t") o[kv.Key] = kv.Value; }
        }
        return o.ToJsonString();
    }

    // Leituras tolerantes a campo ausente ou de tipo errado (o julgamento de tipos é de quem chama).
    public static string S(JsonElement d, string k, string padrao = "") =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? padrao : padrao;
    /// <summary>
    /// Only a JSON number counts; the string "3" returns padrao.
    /// </summary>
    public static double N(JsonElement d, string k, double padrao = 0) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : padrao;
    /// <summary>
    /// true gives true, false gives false, and null, a string or an absent key gives padrao.
    /// </summary>
    public static bool B(JsonElement d, string k, bool padrao = false) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) ? v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && padrao) : padrao;
    /// <summary>
    /// True only when the key exists and is not JSON null.
    /// </summary>
    public static bool Tem(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined;
}

/// <summary>Linha-por-linha sobre qualquer stream. Escrita com trava (pedido e resposta saem
/// de tarefas diferentes); leitura é de um laço só.</summary>
public sealed class CanalLinhas : IDisposable
{
    /// <summary>
    /// The wrapped stream is disposed by Dispose.
    /// </summary>
    private readonly Stream s;
    public int MaxLinha { get; init; } = MotorProtocolo.MaxLinha;

    public CanalLinhas(Stream s) => this.s = s;

    /// <summary>Antes do parse JSON: recebe a linha crua (UTF-8, sem \n); true = engolida.</summary>
    public Func<ReadOnlyMemory<byte>, bool>? Bruta { get; set; }

    /// <summary>
    /// Bytes between ini and fim are read but not yet consumed; linha accumulates a line that spans
    /// several reads.
    /// </summary>
    private readonly byte[] buf = new byte[64 * 1024];
    private int ini, fim;
    private readonly MemoryStream linha = new(16 * 1024);

    /// <summary>
    /// Serializes writers so lines from different tasks never interleave.
    /// </summary>
    private readonly SemaphoreSlim trava = new(1, 1);

    /// <summary>
    /// Scans buffered bytes for \n and appends everything before it to linha, throwing once linha
    /// exceeds MaxLinha. If Bruta takes the line, the buffers are zeroed and the loop continues;
    /// otherwise the line is decoded as UTF-8, a trailing \r is trimmed and empty lines are
    /// skipped. With no \n, the remainder is kept and a new read refills buf from index 0. End of
    /// stream returns null and drops any partial line. Its state is unlocked, so only one reader
    /// may call this at a time.
    /// </summary>
    public async Task<string?> LerAsync(CancellationToken ct = default) { while (true) { if (fim > ini) { int onde = Array.IndexOf(buf, (byte)'\n', ini, fim - ini); if (onde >= 0) { linha.Write(buf, ini, onde - ini); ini = onde + 1; if (linha.Length > MaxLinha) throw new InvalidDataException("linha longa demais"); if (Bruta != null && Bruta(linha.GetBuffer().AsMemory(0, (int)linha.Length))) { Array.Clear(linha.GetBuffer()); linha.SetLength(0); Array.Clear(buf, 0, ini); continue; } string r = Encoding.UTF8.GetString(linha.GetBuffer(), 0, (int)linha.Length).TrimEnd('\r'); linha.SetLength(0); if (r.Length == 0) continue; return r; } linha.Write(buf, ini, fim - ini); if (linha.Length > MaxLinha) throw new InvalidDataException("linha longa demais"); } ini = fim = 0; int n = await s.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false); if (n <= 0) return null; fim = n; } }

    public async Task EscreverAsync(string json, CancellationToken ct = default)
    {
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        // The +1 allows for the appended \n.
        if (bytes.Length > MaxLinha + 1) throw new InvalidDataException("mensagem longa demais");
        await trava.WaitAsync(ct).ConfigureAwait(false);
        // Flushing inside the lock puts each message fully on the stream before the next writer
        // starts.
        try { await s.WriteAsync(bytes, ct).ConfigureAwait(false); await s.FlushAsync(ct).ConfigureAwait(false); }
        finally { trava.Release(); }
    }

    /// <summary>Escreve uma linha já pronta, com o `\n` no fim.</summary>
    public async Task EscreverBytesAsync(byte[] linhaComFim, CancellationToken ct = default)
    {
        if (linhaComFim.Length > MaxLinha + 1) throw new InvalidDataException("mensagem longa demais");
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try { await s.WriteAsync(linhaComFim, ct).ConfigureAwait(false); await s.FlushAsync(ct).ConfigureAwait(false); }
        finally { trava.Release(); }
    }

    /// <summary>
    /// Stream errors on dispose are swallowed, and both buffers are zeroed before release.
    /// </summary>
    public void Dispose() { try { s.Dispose(); } catch { } Array.Clear(linha.GetBuffer()); linha.Dispose(); Array.Clear(buf); }
}
