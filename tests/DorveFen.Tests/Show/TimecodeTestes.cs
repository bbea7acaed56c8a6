/*
 * Drives the timecode controller with fake audio and MIDI devices and checks the frame arithmetic
 * against an independent counter. The fakes keep the callback the controller hands to Iniciar, and
 * the test pushes samples or messages through it synchronously. Ltc synthesizes the audio, and
 * Proximo supplies the expected next label both for the synthesis and for the round-trip check.
 */
using Xunit;
namespace DorveFen.Tests.Show;

[Collection("Show")]
public class TimecodeTestes
{
    /// <summary>Placa de áudio da vez: o teste toca as amostras nela.</summary>
    sealed class PlacaTeste : IPlacaAudio, IFonteAudio
    {
        Action<float[], int>? bloco;
        public IReadOnlyList<TcDispositivo> Listar() => new[] { new TcDispositivo("placa", "Placa", 2) };
        public (IFonteAudio? fonte, string erro) Abrir(string id, int canal) => (this, "");
        public int TaxaAmostragem => 48000;
        public void Iniciar(Action<float[], int> aoBloco) => bloco = aoBloco;
        public void Dispose() => bloco = null;

        public void Tocar(float[] s)
        {
            // Blocks are 480 samples, 10 ms at 48 kHz. The buffer is reused, so only the first n
            // values are current, and n drops below 480 only on the last block.
            var buf = new float[480];
            for (int i = 0; i < s.Length; i += buf.Length)
            {
                int n = Math.Min(buf.Length, s.Length - i);
                Array.Copy(s, i, buf, 0, n);
                bloco?.Invoke(buf, n);
            }
        }
    }

    /// <summary>Porta MIDI da vez: cada mensagem leva o tempo contado de quando a porta abriu.</summary>
    sealed class MidiTeste : IPlacaMidi, IFonteMidi
    {
        Action<byte[], double>? cb;
        public IReadOnlyList<TcDispositivo> Listar() => new[] { new TcDispositivo("porta", "Porta", 0) };
        public (IFonteMidi? fonte, string erro) Abrir(string id) => (this, "");
        public void Iniciar(Action<byte[], double> aoMensagem) => cb = aoMensagem;
        public void Dispose() => cb = null;
        public void Mandar(byte[] m, double t) => cb?.Invoke(m, t);
    }

    /// <summary>
    /// Wires the controller to the deck's state and external queue, so fired cues show up in
    /// Pagina.Publicar.
    /// </summary>
    static TimecodeControle Controle(IPlacaAudio? audio = null, IPlacaMidi? midi = null, Func<double>? relogio = null) =>
        new(() => Deck.EstadoPublicado, (acao, arg, de, ev) => Deck.EnfileirarExterno(acao, arg, de, ev),
            audio: audio, midi: midi, relogio: relogio);

    /// <summary>O rótulo seguinte, contado à parte do código testado.</summary>
    static TcTempo Proximo(TcTempo t, int fps, bool df)
    {
        // The frame carries into seconds at fps, seconds into minutes at 60 and minutes into hours
        // at 60, and hours wrap modulo 24.
        int h = t.H, m = t.M, s = t.S, f = t.F + 1;
        if (f == fps) { f = 0; if (++s == 60) { s = 0; if (++m == 60) { m = 0; h = (h + 1) % 24; } } }
        // In drop frame, labels 0 and 1 are skipped at every minute start except each tenth
        // minute. So 00:00:59;29 becomes 00:01:00;02, but 00:09:59;29 becomes 00:10:00;00.
        if (df && s == 0 && f < 2 && m % 10 != 0) f = 2;
        return new TcTempo(h, m, s, f);
    }

    /// <summary>LTC sintetizado: bifase em onda quadrada, 80 bits por quadro, a 48 kHz.</summary>
    static float[] Ltc(TcTempo inicio, int quadros, int fps, bool df)
    {
        var bits = new List<bool>();
        var t = inicio;
        for (int q = 0; q < quadros; q++)
        {
            var w = new bool[80];
            void Bcd(int ini, int len, int v) { for (int i = 0; i < len; i++) w[ini + i] = ((v >> i) & 1) == 1; }
            // Digits go in least significant bit first: frame units in bits 0–3, frame tens in
            // 8–9, the drop-frame flag in bit 10, then seconds, minutes and hours from bits 16, 32
            // and 48.
            Bcd(0, 4, t.F % 10); Bcd(8, 2, t.F / 10); w[10] = df;
            Bcd(16, 4, t.S % 10); Bcd(24, 3, t.S / 10);
            Bcd(32, 4, t.M % 10); Bcd(40, 3, t.M / 10);
            Bcd(48, 4, t.H % 10); Bcd(56, 2, t.H / 10);
            for (int i = 0; i < 16; i++) w[64 + i] = "0011111111111101"[i] == '1';
            bits.AddRange(w);
            t = Proximo(t, fps, df);
        }
        // At 25 fps this is 48000 / 2000 = 24 samples per bit. Drop frame runs at 30000/1001 ≈
        // 29.97 fps, about 20.02 samples per bit.
        double amostrasPorBit = 48000 / (80 * (df ? 30000 / 1001.0 : fps));
        var s = new float[(int)(bits.Count * amostrasPorBit)];
        bool nivel = false, meio = false;
        long bit = -1;
        for (int k = 0; k < s.Length; k++)
        {
            double pos = k / amostrasPorBit;
            long b = (long)pos;
            // Biphase: the level flips at every bit boundary, and a 1 bit flips once more at its
            // midpoint. meio prevents a second mid flip in the same bit.
            if (b != bit) { nivel = !nivel; bit = b; meio = false; }
            if (bits[(int)b] && !meio && pos - b >= 0.5) { nivel = !nivel; meio = true; }
            s[k] = nivel ? 0.5f : -0.5f;
        }
        return s;
    }

    [Theory]
    [InlineData(TcTaxa.F25, 25, false, "00:01:00:00")]
    [InlineData(TcTaxa.F30Df, 30, true, "00:01:00;02")]
    public void LtcDisparaDeixaDoCsv(TcTaxa taxa, int fps, bool df, string tempo)
    {
        Pagina.Publicar();
        var placa = new PlacaTeste();
        var ctl = Controle(audio: placa);
        // O LTC corre em 10 h; o offset o traz para o tempo da peça.
        Assert.True(ctl.Ligar(new TimecodeControle.Config("ltc", "placa", 0, "-10:00:00:00")).Ok);
        try
        {
            ctl.InstalarDeixas(ctl.Previa(tempo + ",cena,3,abre\n", taxa).Validas, "ev1");
            Assert.Null(ctl.Armar(true));
            // The offset turns 10:00:59:00 into 00:00:59:00. The cue is 25 frames later at 25 fps,
            // and 30 frames later in drop frame because ;00 and ;01 are skipped. Both fall within
            // the 40 frames played.
            placa.Tocar(Ltc(new TcTempo(10, 0, 59, 0), 40, fps, df));
            var c = Assert.Single(Pagina.Publicar());
            Assert.Equal(("cena", 3, "tc:ltc", "ev1"),
                (c.GetProperty("acao").GetString(), c.GetProperty("arg").GetProperty("n").GetInt32(),
                 c.GetProperty("de").GetString(), c.GetProperty("ev").GetString()));
        }
        finally { ctl.Desligar(); }
    }

    [Fact]
    public void CsvApontaLinhaInvalida()
    {
        Pagina.Publicar();
        var r = Pagina.J(TimecodeRede.Rota("POST", "tc/deixas",
            Pagina.J(new { csv = "00:00:10:00,cena,3\n00:01:00;01,take\n", taxa = "30df" }))!);
        var previa = r.GetProperty("previa");
        // Row 2 fails because 00:01:00;01 is a dropped label, and rows are numbered from 1.
        Assert.Equal((1, 1), (previa.GetProperty("validas").GetInt32(), previa.GetProperty("erros").GetInt32()));
        var linha = previa.GetProperty("linhas")[1];
        Assert.Equal((2, "erro"), (linha.GetProperty("n").GetInt32(), linha.GetProperty("situacao").GetString()));
        Assert.Contains("drop frame", linha.GetProperty("motivo").GetString());
        // Sem cabeçalho, só tempo e ação, e o ";" do drop frame no tempo: o separador ainda é a vírgula.
        r = Pagina.J(TimecodeRede.Rota("POST", "tc/deixas", Pagina.J(new { csv = "00:01:00;02,take\n", taxa = "30df" }))!);
        Assert.Equal(1, r.GetProperty("previa").GetProperty("validas").GetInt32());
    }

    [Fact]
    public void QuarterFramesDaoOTempo()
    {
        double agora = 100;
        var midi = new MidiTeste();
        var ctl = Controle(midi: midi, relogio: () => agora);
        Assert.True(ctl.Ligar(new TimecodeControle.Config("mtc", "porta", 0, "")).Ok);
        try
        {
            // Dois ciclos de 8 peças de 01:02:03:xx a 25 fps (código de taxa 1); o primeiro só
            // acha o sentido, o segundo se monta.
            double t = 0;
            foreach (int f in new[] { 2, 4 })
                for (int tipo = 0; tipo < 8; tipo++)
                {
                    // The pieces are frame low, frame high, seconds 3, minutes 2, hours 1, and a
                    // last piece holding rate code 1 in bits 1–2. The expected 06 is two frames
                    // past the 04 of the second cycle.
                    int nb = new[] { f & 0xF, f >> 4, 3, 0, 2, 0, 1, 1 << 1 }[tipo];
                    midi.Mandar(new byte[] { 0xF1, (byte)(tipo << 4 | nb) }, t += 0.01);
                }
            agora = 100.2;
            var st = Pagina.J(ctl.Status());
            Assert.Equal(("01:02:03:06", "travado", "F25"),
                (st.GetProperty("relogio").GetString(), st.GetProperty("estado").GetString(), st.GetProperty("taxa").GetString()));
        }
        finally { ctl.Desligar(); }
    }

    [Fact]
    public void DropFrameNasViradasDeMinuto()
    {
        var df = TcTaxa.F30Df;
        Assert.False(Timecode.Valido(new TcTempo(0, 1, 0, 1), df));
        Assert.True(Timecode.Valido(new TcTempo(0, 10, 0, 0), df));
        // 00:01:00;02 comes right after the first minute's 60 × 30 = 1800 labels. Ten minutes hold
        // 18000 − 9 × 2 = 17982 frames.
        Assert.Equal(1800, Timecode.Quadros(new TcTempo(0, 1, 0, 2), df));
        Assert.Equal(17982, Timecode.Quadros(new TcTempo(0, 10, 0, 0), df));
        Assert.Equal(new TcTempo(0, 1, 0, 2), Timecode.Soma(new TcTempo(0, 0, 59, 29), 1, df));
        Assert.Equal(new TcTempo(0, 10, 0, 0), Timecode.Soma(new TcTempo(0, 9, 59, 29), 1, df));
        Assert.Equal(new TcTempo(0, 0, 0, 0), Timecode.Soma(new TcTempo(23, 59, 59, 29), 1, df));
        // De(-1) wraps back to the last label of the day.
        Assert.Equal(new TcTempo(23, 59, 59, 29), Timecode.De(-1, df));
        Assert.Equal("00:01:00;02", new TcTempo(0, 1, 0, 2).Texto(df));
        // Ida e volta em cada quadro de um bloco de dez minutos, rótulo a rótulo.
        var t = new TcTempo(0, 0, 0, 0);
        for (long n = 0; n < 17982; n++, t = Proximo(t, 30, true))
        {
            Assert.Equal(t, Timecode.De(n, df));
            Assert.Equal(n, Timecode.Quadros(t, df));
        }
    }
}
