namespace DorveFen.Nova.Classic;

/// <summary>
/// Os gravadores de tela conhecidos (um por família de modelos) e quem executa os passos
/// deles na processadora, um a um, conferindo o que pede conferência.
/// </summary>
public static class GravadoresTela
{
    /// <summary>Pausa antes de reler uma receptora que acabou de receber escrita.</summary>
    public const int EsperaReleituraMs = 300;

    private static readonly List<IGravadorTela> gravadores = new();

    public static void Registrar(IGravadorTela g)
    {
        lock (gravadores) gravadores.Add(g);
    }

    public static bool Tem(Func<IGravadorTela, bool> filtro)
    {
        lock (gravadores) return gravadores.Any(filtro);
    }

    /// <summary>O primeiro gravador registrado que atende o modelo, ou null.</summary>
    public static IGravadorTela? Para(ModeloClassico m)
    {
        lock (gravadores) return gravadores.FirstOrDefault(g => g.Atende(m));
    }

    public static string MotivoSem(string modelo) =>
        $"O envio direto da tela ainda não existe para a {modelo}: use o NovaLCT (Screen Configuration › Send to HW).";

    /// <summary>O que nenhum gravador escreve, ou null: a gravação em flash é só da gravação da VX1000.</summary>
    public static string? Proibido(PassoEscrita p) =>
        p.Endereco is 0x01000001 or 0x01000011 ? "gravação em flash (só pela gravação da VX1000)" : null;

    /// <summary>Lê de uma placa que pode estar ocupada com a escrita de agora há pouco: se ela
    /// não respondeu (ack 1), espera <see cref="EsperaReleituraMs"/> e lê mais uma vez.</summary>
    public static async Task<byte[]> LerDepois(ClienteClassico cli, TipoDestino tipo, byte porta, ushort receptora,
        uint end, int n, CancellationToken ct, int? timeoutMs = null, int? tentativas = null)
    {
        try { return await cli.Ler(tipo, porta, receptora, end, n, ct, timeoutMs, tentativas); }
        catch (ClienteClassico.ErroAck e) when (e.Ack == 1)
        {
            await Task.Delay(EsperaReleituraMs, ct);
            return await cli.Ler(tipo, porta, receptora, end, n, ct, timeoutMs, tentativas);
        }
    }

    /// <summary>
    /// Escreve os passos em ordem, em pacotes de até <paramref name="tamanhoPacote"/> bytes, e lê de
    /// volta os que pedem conferência. Nada é escrito se algum passo é proibido. Para no primeiro
    /// erro: {ok:false, erro:"Parou no passo N …"}; a conferência que falha diz "não bate".
    /// </summary>
    public static async Task<object> Executar(ClienteClassico cli, IReadOnlyList<PassoEscrita> passos,
        IProgress<int>? progresso, CancellationToken ct, int tamanhoPacote, Action<string>? log)
    {
        for (var i = 0; i < passos.Count; i++)
            if (Proibido(passos[i]) is { } proib)
                return Resultado.Erro($"Parou no passo {i + 1} antes de escrever qualquer coisa: \"{passos[i].Oque}\" (0x{passos[i].Endereco:X8}) é {proib}.");
        var pacote = Math.Clamp(tamanhoPacote, 1, Pacote55AA.MaxDadosPorPacote);
        for (var i = 0; i < passos.Count; i++)
        {
            var p = passos[i];
            try
            {
                for (var off = 0; off < p.Dados.Length; off += pacote)
                    await cli.Escrever(p.Tipo, p.Porta, p.Receptora, p.Endereco + (uint)off,
                        p.Dados[off..Math.Min(p.Dados.Length, off + pacote)], ct,
                        p.TodasProcessadoras ? Pacote55AA.TodasProcessadoras : null, pacote);
                log?.Invoke($"passo {i + 1}/{passos.Count}: {p.Oque}");
                // Um passo para todas as portas ou receptoras não tem uma placa só para reler.
                var n = Math.Min(p.BytesConferir ?? p.Dados.Length, p.Dados.Length);
                if (p.Conferir && n > 0 && p.Porta != Pacote55AA.TodasPortas && p.Receptora != Pacote55AA.TodasReceptoras)
                {
                    var lido = p.Tipo == TipoDestino.Receptora
                        ? await LerDepois(cli, p.Tipo, p.Porta, p.Receptora, p.Endereco, n, ct)
                        : await cli.Ler(p.Tipo, p.Porta, p.Receptora, p.Endereco, n, ct);
                    if (!lido.AsSpan().SequenceEqual(p.Dados.AsSpan(0, n)))
                    {
                        log?.Invoke($"passo {i + 1}: a leitura de volta não bate");
                        return Resultado.Erro($"Parou no passo {i + 1} ({p.Oque}): a leitura de volta não bate " +
                            $"(0x{p.Endereco:X8}: mandei {Resumo(p.Dados, n)}, li {Resumo(lido, n)}).");
                    }
                }
            }
            catch (Exception e) when (e is ErroClassico or ClienteClassico.ErroAck or ArgumentException)
            {
                log?.Invoke($"passo {i + 1}: {e.Message}");
                return Resultado.Erro($"Parou no passo {i + 1} ({p.Oque}): {e.Message}");
            }
            progresso?.Report(i + 1);
        }
        return new { ok = true, passos = passos.Count };
    }

    /// <summary>Os primeiros bytes em hex, com reticências quando há mais.</summary>
    private static string Resumo(byte[] d, int n) =>
        n <= 16 ? Convert.ToHexString(d, 0, n) : Convert.ToHexString(d, 0, 16) + "…";
}
