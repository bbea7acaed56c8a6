/*
 * Changes the main layer window and the input source of a VX1000 through the 0x13020000 block.
 * Checks on model, feature access, source and window come first. Then the block is read and
 * checked for coherence, and the new block is built from it. The previous state is saved to a
 * file, and if that save fails nothing is written. The block is then written in a single call and
 * read back to confirm. Any refusal before the write leaves the processor untouched, and the
 * result reports the block that was read back.
 */
namespace DorveFen.Nova.Classic;

public sealed partial class ProcessadorClassico
{
    /// <summary>
    /// Camada principal e entrada da VX1000 pelo bloco 0x13020000, como o V-Can: lê o bloco, troca só a
    /// janela 1 (e, se pedido, a flag "ligada" e a fonte), guarda o de antes, escreve e confere lendo de
    /// volta. Sem <paramref name="alvo"/> é só a troca de entrada.
    /// </summary>
    public async Task<object> AjustarVcan(JanelaVideo? alvo, bool? ligada, int? fonte)
    {
        // Both scopes are disposed when the method ends, on every return path.
        using var operacao = Ocupar("camada");
        using var quem = ClienteClassico.Quem(alvo is null ? "troca de entrada (V-Can)" : "camada (V-Can)", true);
        // cru13 is reset on every call and returned as cru, so it only holds traces from this
        // adjustment.
        cru13 = new();
        var avisos = new List<string>();
        // With no target the numbers stay at zero and only feed the refusal text; the window
        // actually written comes from the block that was read.
        var (w, h, x, y) = alvo is { } a ? (a.W, a.H, a.X, a.Y) : (0, 0, 0, 0);
        // Each refusal takes the input-only or the layer form depending on whether a target was
        // given, and carries the warnings gathered up to that point.
        object Recusa(string motivo, string? lido = null, bool teste = false) => alvo is null
            ? EntradaRecusada(motivo, avisos, lido, teste)
            : CamadaRecusada(w, h, x, y, motivo, avisos, lido, teste);

        if (!CamadaVcanSuportada(modelo)) return Resultado.NaoSuporta("Camada pelo V-Can: só na VX1000 clássica.");
        if (!Liberado("camada")) return Recusa(RecursosTeste.Msg, teste: true);
        // The source is checked before anything is read, so a code outside FontesVx1000 never
        // reaches the processor.
        if (fonte is int f && !ReceitasCamada.FontesVx1000.Contains(f))
            return Recusa($"A entrada {ReceitasCamada.NomeHex(f)} não existe na VX1000.");
        if (alvo is { } j)
        {
            if (ReceitasCamada.ValidarLimites(j.W, j.H, j.X, j.Y) is { } limite) return Recusa(limite);
            // A window not in the known recipes is still allowed; it only adds a warning.
            if (ReceitasCamada.Para(j.W, j.H, j.X, j.Y) is null)
                avisos.Add($"{ReceitasCamada.Txt(j)} não é uma das camadas já vistas no V-Can ({ReceitasCamada.Lista}): só a janela 1 do bloco lido muda.");
        }
        byte[] antes;
        // A failed read becomes a refusal with nothing written; the ! relies on Ler13 returning a
        // block when it does not throw.
        try { antes = (await Ler13("leu antes"))!; }
        catch (Exception e) when (Falha(e)) { return Recusa("Não li o bloco 0x13020000: " + e.Message); }
        if (ReceitasCamada.Incoerente(antes) is { } incoerente)
            return Recusa($"O bloco 0x13020000 lido não é coerente ({incoerente}): nada foi escrito.", Convert.ToHexString(antes));
        // Without a target, window 1 is kept as read, so only the enabled flag and the source can
        // change.
        var janela = alvo ?? ReceitasCamada.Janela1(antes);
        var novo = ReceitasCamada.ComCamada(antes, janela, ligada, fonte);

        // O de antes fica guardado: "Restaurar a camada" volta a ele.
        string bloco2 = "";
        // The second block is best effort: if it cannot be read, the backup is saved with an empty
        // string and the adjustment goes on.
        try { bloco2 = Convert.ToHexString(await LerConferido(0x13022000u, 384)); }
        catch (Exception e) when (Falha(e)) { Cru13("0x13022000 não lido antes: " + e.Message); }
        try { UltimaCamada = await GuardarCamada(antes, bloco2, ReceitasCamada.Janela1(antes), ReceitasCamada.Txt(janela) + (fonte is int fa ? " · entrada " + ReceitasCamada.NomeHex(fa) : "")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Recusa("Não consegui guardar a camada de antes, então nada foi escrito: " + e.Message);
        }

        // The input write to the second block runs only when a source was requested and
        // EntradaComBloco2 is set, and always before the main block.
        if (fonte is not null && EntradaComBloco2) await EscreverBloco2Entrada();
        try { await Escrever13(0x13020000u, novo); }
        catch (Exception e) when (Falha(e))
        {
            Registrar("CAMADA escrita recusada (" + e.Message + ")");
            return Recusa("A processadora não aceitou a escrita: " + e.Message, Convert.ToHexString(antes));
        }
        RegistrarEscrita13(alvo is null ? "entrada" : "ajuste", antes, novo);
        var (ok, relido, motivo) = await Conferir13(novo, semFonte: fonte is null);
        if (!ok)
        {
            // When nothing could be read back, the reason is shown; otherwise the message gives
            // window 1 and byte 20, the input, of the block that was read.
            var visto = relido is null ? "não li de volta (" + motivo + ")" : "li " + ReceitasCamada.Txt(ReceitasCamada.Janela1(relido)) + $", entrada 0x{relido[20]:X2}";
            Registrar($"CAMADA {ReceitasCamada.Txt(janela)} NÃO confirmada: {visto}");
            return Recusa($"A processadora não ficou com {(alvo is null ? "a entrada pedida" : ReceitasCamada.Txt(janela))}: {visto}.",
                relido is null ? null : Convert.ToHexString(relido));
        }
        // Different PIPs only add a warning; the adjustment is still reported as confirmed.
        if (!ReceitasCamada.PipsIguais(antes, relido!)) avisos.Add("As PIPs lidas de volta diferem das de antes do ajuste.");
        camada13Ajustada = janela;
        // relido! relies on Conferir13 returning a block whenever ok is true.
        var linha = Registrar($"CAMADA {ReceitasCamada.Txt(janela)}, entrada {ReceitasCamada.NomeHex(relido![20])} · ✓ confere · guardada em {Path.GetFileName(UltimaCamada)}");
        // A processadora pode voltar a entrada sozinha: a vigia lê e registra por um tempo.
        if (fonte is int nova) IniciarVigia(nova);
        // ligada (byte 16) and entrada (byte 20) come from the read-back block, so they show what
        // the processor kept, not what was requested.
        return new
        {
            ok = true, automatica = true, ajustada = true, conferido = true, pelopainel = false,
            camada = new { w = janela.W, h = janela.H, x = janela.X, y = janela.Y, ligada = relido[16] == 1 },
            entrada = new { codigo = (int)relido[20], nome = ReceitasCamada.NomeEntrada(relido[20]) },
            mensagem = $"Camada principal {ReceitasCamada.Txt(janela)} ✓ Confere", avisos, registro = linha,
            podeRestaurarCamada = true, arquivo = Path.GetFileName(UltimaCamada), cru = cru13
        };
    }

    /// <summary>Uma escrita na área 0x13 da processadora (o bloco de 160 B da camada), num pacote só.</summary>
    private Task Escrever13(uint end, byte[] dados) =>
        cli.Escrever(TipoDestino.Processadora, 0, 0, end, dados, CancellationToken.None, null, Pacote55AA.MaxDadosPorPacote);
}
