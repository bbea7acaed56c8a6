using System.Diagnostics;

namespace DorveFen.Nova.Classic;

/// Cliente do protocolo clássico: fala com a processadora pelo transporte entregue.
///
/// Tempo de espera e tentativas dependem do transporte (rede ou não) na hora de usar, salvo se fixados.
public sealed class ClienteClassico : IAsyncDisposable
{
    /// <summary>Quem está escrevendo, NESTE fluxo, agora.</summary>
    ///
    /// O valor se propaga com o fluxo assíncrono ([AsyncLocal]), sem repassar parâmetro.
    /// DEVOLVE [IDisposable] para restaurar o valor anterior — o uso é
    /// `using (ClienteClassico.Quem("..."))`. Com `soSeVazio`, só marca se ninguém marcou antes.
    public static IDisposable Quem(string quem, bool soSeVazio = false)
    {
        // Dispose restores the earlier value even when soSeVazio left it unchanged, so nested
        // scopes unwind correctly.
        var antes = QuemEscreve.Value; if (!soSeVazio || antes == null) QuemEscreve.Value = quem;
        return new QuemVolta(antes);
    }
    public static readonly AsyncLocal<string?> QuemEscreve = new();

    private sealed class QuemVolta(string? antes) : IDisposable
    {
        public void Dispose() => ClienteClassico.QuemEscreve.Value = antes;
    }

    /// Tempo de espera por resposta: 1500 ms pela rede, 1000 ms fora dela, salvo se fixado.
    public int TimeoutMs { get => timeoutFixo ?? (PelaRede ? 1500 : 1000); set => timeoutFixo = value; }
    public int Tentativas { get => tentativasFixas ?? (PelaRede ? 2 : 2); set => tentativasFixas = value; }
    private int? timeoutFixo, tentativasFixas;

    /// Identificador da processadora empacotado nos pedidos.
    public byte Indice { get; set; }

    /// O transporte por onde a conversa sai.
    public ITransporteClassico Transporte => t;

    /// Chamado ao escrever na área 0x13xxxxxx da processadora, com quem escreveu.
    public Action<uint, byte[], string>? AoEscrever13 { get; set; }

    /// Chamado ao escrever numa receptora, com porta, receptora, endereço, dados e quem escreveu.
    public Action<byte, ushort, uint, byte[], string>? AoEscreverRx { get; set; }

    /// Os três chamadores mais próximos dentro do programa, fora desta classe.
    private static string PilhaCurta() => string.Join(" < ", Environment.StackTrace
        .Split('\n').Select(l => l.Trim())
        .Where(l => l.Contains("DorveFen.") && !l.Contains("ClienteClassico"))
        .Select(l => { var p = l.IndexOf('('); var s = (p > 0 ? l[..p] : l).Replace("at ", ""); var q = s.LastIndexOf('.', Math.Max(0, s.LastIndexOf('.') - 1));
            // For example, "at DorveFen.Ui.Form1.Salvar(...)" becomes "Form1.Salvar".
            return q > 0 ? s[(q + 1)..] : s; })
        .Take(3));

    public sealed class ErroAck(byte ack) : Exception("Processadora respondeu com erro: " + Pacote55AA.TextoAck(ack))
    {
        public byte Ack { get; } = ack;
    }

    private readonly ITransporteClassico t;
    private readonly SemaphoreSlim trava = new(1, 1);
    private int seq = Random.Shared.Next(256);

    public ClienteClassico(ITransporteClassico transporte) => t = transporte;

    /// <summary>
    /// The cast keeps the low byte, so the sequence wraps from 255 to 0, and also when the int
    /// counter itself overflows.
    /// </summary>
    private byte ProximaSeq() => (byte)Interlocked.Increment(ref seq);

    public Task<byte[]> LerProcessadora(uint endereco, int qtd, CancellationToken ct = default)
        => Ler(TipoDestino.Processadora, 0, 0, endereco, qtd, ct);

    public Task<byte[]> LerReceptora(byte porta, ushort receptora, uint endereco, int qtd, CancellationToken ct = default)
        => Ler(TipoDestino.Receptora, porta, receptora, endereco, qtd, ct);

    public Task EscreverReceptorasDaPorta(byte porta, uint endereco, byte[] dados, CancellationToken ct = default)
        => Escrever(TipoDestino.Receptora, porta, 0xFFFF, endereco, dados, ct, null, 256);

    /// Leitura em blocos de até 256 bytes.
    public async Task<byte[]> Ler(TipoDestino tipo, byte porta, ushort receptora, uint endereco, int qtd, CancellationToken ct = default, int? timeoutMs = null, int? tentativas = null)
    {
        var saida = new byte[qtd]; var feito = 0;
        while (feito < qtd)
        {
            // For example, qtd 600 is sent as 256, 256 and 88 bytes at offsets 0, 256 and 512.
            // With qtd 0 nothing is sent and an empty array is returned.
            var parte = Math.Min(256, qtd - feito);
            var b = await Trocar(s => Pacote55AA.MontarLeitura(s, Indice, tipo, porta, receptora, endereco + (uint)feito, parte), ct, timeoutMs, tentativas);
            // One short block fails the whole read. Any bytes beyond the block size are ignored.
            if (b.Dados.Length < parte) throw new ErroClassico($"Resposta curta lendo 0x{endereco:X8} ({b.Dados.Length}/{parte} bytes).");
            Buffer.BlockCopy(b.Dados, 0, saida, feito, parte);
            feito += parte;
        }
        return saida;
    }

    // Leitura de um único pedido (até 256 bytes) que devolve também o byte de sequência usado (`s`).
    public async Task<(Quadro55AA Resposta, byte Sequencia)> LerBruto(TipoDestino tipo, byte porta, ushort receptora, uint endereco, int qtd, CancellationToken ct = default, int? timeoutMs = null, int? tentativas = null)
    {
        if (qtd <= 0 || qtd > 256) throw new ArgumentOutOfRangeException(nameof(qtd));
        byte usada = 0;
        // Retries overwrite the captured value, so the returned byte is the one from the last
        // attempt, the one that got the reply.
        var r = await Trocar(s => { usada = s; return Pacote55AA.MontarLeitura(s, Indice, tipo, porta, receptora, endereco, qtd); }, ct, timeoutMs, tentativas);
        return (r, usada);
    }

    /// Escrita num destino; recusa dados acima de `maxDados` (padrão 256 bytes).
    public async Task Escrever(TipoDestino tipo, byte porta, ushort receptora, uint endereco, byte[] dados, CancellationToken ct = default, byte? destino = null, int maxDados = 256, int? timeoutMs = null, int? tentativas = null)
    {
        if (dados.Length > maxDados) throw new ArgumentException("escrita grande demais para este driver");
        var d = destino ?? Indice;

        // Avisa quando a escrita mira na área 0x13xxxxxx da processadora.
        if (tipo == TipoDestino.Processadora && (endereco >> 24) == 0x13)
        {
            // Hooks run before the frame is sent, so they also fire for writes that later fail.
            // Only these three exception types are swallowed; any other one aborts the write
            // unsent.
            try { AoEscrever13?.Invoke(endereco, dados, QuemEscreve.Value ?? "outro: " + PilhaCurta()); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }

        // Receptora/subrede: avisa de cada escrita.
        if (tipo == TipoDestino.Receptora)
        {
            try { AoEscreverRx?.Invoke(porta, receptora, endereco, dados, QuemEscreve.Value ?? "outro: " + PilhaCurta()); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        await Trocar(s => Pacote55AA.MontarEscrita(s, d, tipo, porta, receptora, endereco, dados, maxDados), ct, timeoutMs, tentativas);
    }

    /// Por onde a conversa sai agora (lido na hora, não gravado: o transporte pode mudar).
    public bool PelaRede => t.Tipo == "tcp";
    /// O transporte, quando ele fala por duas portas de uma vez.
    public CaminhoDuplo? Duplo => t as CaminhoDuplo;

    private async Task<Quadro55AA> Trocar(Func<byte, byte[]> montar, CancellationToken ct, int? timeoutMs, int? tentativas)
    {
        // Only one exchange is on the transport at a time. If the wait is cancelled it throws
        // before the try, so Release is never called without a matching acquire.
        await trava.WaitAsync(ct);
        try
        {
            ErroClassico? ultimo = null;
            // Runs at least one attempt even when the count is zero or negative. Only transport
            // errors (ErroClassico) are retried; a nonzero ack ends the exchange at once with
            // ErroAck.
            for (var i = 0; i < Math.Max(1, tentativas ?? Tentativas); i++)
            {
                // Each attempt takes a fresh sequence byte and rebuilds the frame, so a late reply
                // to an earlier attempt carries a different sequence.
                var s = ProximaSeq();
                var quadro = montar(s);
                Quadro55AA r;
                try { r = await t.Trocar(quadro, timeoutMs ?? TimeoutMs, ct); }
                catch (ErroClassico e) { ultimo = e; continue; }
                if (r.Ack != 0) throw new ErroAck(r.Ack);
                return r;
            }
            throw ultimo ?? new ErroClassico("Sem resposta da processadora.");
        }
        finally { trava.Release(); }
    }

    /// <summary>
    /// Disposing the client also disposes the transport it was given.
    /// </summary>
    public ValueTask DisposeAsync() => t.DisposeAsync();
}
