namespace DorveFen;

/// <summary>Um quadro de MTC: tempo e taxa. Agora = tempo somado de 2 quadros
/// (a duração de um ciclo de quarter-frames) quando não está em reverso.</summary>
public readonly record struct MtcQuadro(TcTempo Tempo, TcTaxa Taxa, bool Reverso, double TSeg)
{
    /// <summary>
    /// The eight pieces of a cycle take two frames to arrive, so the assembled time is two frames
    /// old when the cycle completes. In reverse the time is returned unchanged.
    /// </summary>
    public TcTempo Agora => Reverso ? Tempo : Timecode.Soma(Tempo, 2, Taxa);
}

/// <summary>Decodificador de MTC (MIDI Time Code): quarter-frame de 8 peças
/// e Full Frame SysEx. Emite <see cref="MtcQuadro"/> em <see cref="AoQuadro"/>,
/// um por ciclo completo, e em <see cref="AoPosicionar"/> a cada Full Frame.</summary>
public sealed class MtcLeitor
{
    public long CiclosCompletos { get; private set; }
    public long CiclosDescartados { get; private set; }
    public long PecasPerdidas { get; private set; }
    public long Paradas { get; private set; }
    public long FullFrames { get; private set; }
    public bool Reverso => sentido < 0;
    public TcTaxa Taxa => taxa;
    /// <summary>
    /// Expected spacing between pieces is 1/(4·fps), for example 10 ms at 25 fps. Until a valid
    /// rate has been read, 0 is passed.
    /// </summary>
    public TcMedida Medida => jitter.Medida(taxaConhecida ? 1.0 / (4 * Timecode.FpsReal(taxa)) : 0);
    public Action<MtcQuadro>? AoQuadro;
    public Action<MtcQuadro>? AoPosicionar;

    private readonly int[] val = new int[8];
    private int ultima = -1;
    private int sentido;            // +1 avançando, -1 voltando, 0 procurando
    private bool ciclo;             // recebendo um ciclo entre a peça da borda e a
    private int pecasNoCiclo;       //  peça do fim, na direção em curso
    private double ultT;            // tempo da última peça
    private TcTaxa taxa = TcTaxa.F25;
    private long idxPeca;
    private readonly TcJitter jitter = new(250);
    private bool taxaConhecida;
    private int esperados;
    private byte status;
    private bool emSysex;
    private readonly List<byte> sysex = new();
    private readonly List<byte> dados = new();
    /// <summary>
    /// At 25 fps this is about 25 missed pieces' worth of silence.
    /// </summary>
    public const double ParadoSeg = 0.25; // lacuna deste tamanho zera o quadro

    public void Byte(byte b, double tSeg)
    {
        // Real-time bytes can appear anywhere, even inside a sysex or between data bytes.
        // Returning first keeps them out of the buffers and running state.
        if (b >= 0xF8) return;                                 // tempo real: ignora
        if (emSysex)
        {
            if (b == 0xF7) { emSysex = false; Sysex(sysex.ToArray(), tSeg); sysex.Clear(); return; }
            // Sysex bodies are capped at 32 bytes. A longer one is still delivered, truncated, on
            // F7.
            if (b < 0x80) { if (sysex.Count < 32) sysex.Add(b); return; }
            // Falls through so the interrupting status byte is handled as a new message.
            emSysex = false; sysex.Clear();                    // status novo interrompe o sysex
        }
        if (b >= 0x80)
        {
            dados.Clear();
            status = b;
            // Data bytes per status: channel Cx/Dx take 1 and other channel messages take 2; F1
            // and F3 take 1, F2 takes 2, F4–F7 take none.
            esperados = b == 0xF0 ? 0 : b switch
            {
                0xF1 => 1,
                0xF2 => 2,
                0xF3 => 1,
                >= 0xF4 and <= 0xF7 => 0,
                _ => (b & 0xF0) is 0xC0 or 0xD0 ? 1 : 2,
            };
            if (b == 0xF0) { emSysex = true; sysex.Clear(); esperados = 0; }
            return;
        }
        // Data bytes with no pending message are dropped.
        if (esperados == 0) return;                            // fora de mensagem
        dados.Add(b);
        if (dados.Count < esperados) return;
        // Only quarter-frames are decoded; other messages are just consumed.
        if (status == 0xF1) QuarterFrame(dados[0], tSeg);
        dados.Clear();
        // Channel messages keep esperados, so further data bytes form another message under
        // running status.
        if (status >= 0xF0) esperados = 0;                     // mensagem de sistema: sem running status
    }

    /// <summary>Uma peça de quarter-frame: tipo e nibble.</summary>
    public void QuarterFrame(int dado, double tSeg)
    {
        int tipo = (dado >> 4) & 0x7, nb = dado & 0xF;
        // After a gap the piece is treated as the first one, with no step check.
        if (ultima >= 0 && tSeg - ultT > ParadoSeg) { Paradas++; Recomecar(); }

        // passo: o baralho anda 0,1,...,7,0 e volta 7,6,...,0,7. Dentro de um
        // ciclo só passo de 1.
        bool passoOk = false;
        if (ultima >= 0)
        {
            // Forward distance mod 8: 1 is one step ahead, 7 is one step back. For example, 7 then
            // 0 gives d = 1.
            int d = (tipo - ultima + 8) % 8;
            if (sentido == 0)
            {
                // While searching, a repeat counts 0 lost pieces. A forward jump of d counts d-1
                // and a backward one counts 7-d; d = 3 gives 2.
                if (d == 1) { sentido = 1; passoOk = true; }
                else if (d == 7) { sentido = -1; passoOk = true; }
                else PerderCiclo(d == 0 ? 0 : d < 4 ? d - 1 : 7 - d);
            }
            else if (sentido > 0 ? d == 1 : d == 7) passoOk = true;
            else if ((sentido > 0 && d == 7) || (sentido < 0 && d == 1))
            { sentido = -sentido; CiclosDescartados += ciclo ? 1 : 0; ciclo = false; pecasNoCiclo = 0;
              // A direction flip discards the partial cycle but keeps the piece.
              passoOk = true; jitter.Quebrar(); }          // inversão contínua
            else { PerderCiclo(sentido > 0 ? d - 1 : 8 - d - 1); sentido = 0; }
        }
        ultima = tipo; ultT = tSeg;
        // Keeps the jitter series from measuring across a gap; idxPeca still counts every piece.
        if (!passoOk) jitter.Quebrar();             // lacuna logo antes desta peça
        idxPeca++;
        jitter.Adicionar(tSeg, idxPeca);

        // Forward cycles run 0→7 and reverse cycles 7→0.
        int borda = sentido < 0 ? 7 : 0, fim = sentido < 0 ? 0 : 7;
        // A cycle only starts on the edge piece with a known direction. Pieces before it are
        // ignored.
        if (sentido != 0 && tipo == borda) { ciclo = true; pecasNoCiclo = 0; }
        if (!ciclo) return;
        val[tipo] = nb;
        pecasNoCiclo++;
        if (tipo == fim)
        {
            // Requires all eight pieces; any bad step inside the cycle has already cleared ciclo.
            if (pecasNoCiclo == 8) Montar(tSeg);
            else CiclosDescartados++;                 // ciclo com peça faltando: nada
            ciclo = false; pecasNoCiclo = 0;
        }
    }

    private void PerderCiclo(int pecas)
    {
        // A repeated piece arrives here as -1, hence the clamp.
        PecasPerdidas += Math.Max(0, pecas);
        if (ciclo) CiclosDescartados++;
        ciclo = false; pecasNoCiclo = 0;
        jitter.Quebrar();
    }
    private void Recomecar()
    {
        ultima = -1; sentido = 0; ciclo = false; pecasNoCiclo = 0;
        jitter.Quebrar();
    }
    private void Montar(double tSeg)
    {
        // Low nibble then high nibble per field; for example, val[0]=4 and val[1]=1 give frame
        // 0x14 = 20. Bit 0 of piece 7 is the top hour bit.
        int f = val[0] | (val[1] << 4), s = val[2] | (val[3] << 4),
            m = val[4] | (val[5] << 4), h = val[6] | ((val[7] & 1) << 4);
        // TcTaxa must be numbered like the two-bit rate code for this cast to hold.
        var t = (TcTaxa)((val[7] >> 1) & 3);
        var tempo = new TcTempo(h, m, s, f);
        // An invalid time drops the cycle without adopting its rate.
        if (!Timecode.Valido(tempo, t)) { CiclosDescartados++; return; }
        taxa = t; taxaConhecida = true; CiclosCompletos++;
        AoQuadro?.Invoke(new MtcQuadro(tempo, t, sentido < 0, tSeg));
    }
    /// <summary>Full Frame de tempo real, sem F0/F7: "7F dev 01 01 hr mn sc fr".
    /// Posiciona no tempo recebido, sem antecipação, e recomeça a leitura de
    /// quarter-frames.</summary>
    public void Sysex(ReadOnlySpan<byte> m, double tSeg)
    {
        // The device byte m[1] is not checked, so any device is accepted.
        if (m.Length < 8 || m[0] != 0x7F) return;
        if (m[2] == 1 && m[3] == 1 && m.Length == 8)
        {
            // Bits 5–6 of the hour byte carry the rate and the low 5 bits the hour.
            var t = (TcTaxa)((m[4] >> 5) & 3);
            var tempo = new TcTempo(m[4] & 0x1F, m[5], m[6], m[7]);
            if (!Timecode.Valido(tempo, t)) return;
            // Restarting keeps pieces from before the jump out of the next cycle.
            FullFrames++; taxa = t; taxaConhecida = true; Recomecar();
            AoPosicionar?.Invoke(new MtcQuadro(tempo, t, false, tSeg));
        }
    }
}
