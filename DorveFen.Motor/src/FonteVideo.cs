/*
 * Opens one video source through a caller-supplied factory, tries to parse it as a QuickTime-style
 * container with QtDemuxer, and picks a decoding path: DXV frames through DxvLib, HAP, ProRes and
 * HEVC refused, anything else probed by SondaMf for Media Foundation. Abrir reports failures in
 * Estado, Codigo and Erro instead of rethrowing them, and logs the outcome with the elapsed time.
 * Once the source is ready, layers share it through a use count guarded by lk: Pegar and Soltar
 * count uses, and Tirar marks it for removal so Fechar runs when the last user lets go. EstadoJson
 * reports a snapshot of this state.
 */
namespace DorveFen.Motor;

using System.Diagnostics;
using System.Text.Json.Nodes;

/// <summary>Uma fonte de vídeo (DXV ou <b>MF</b>), compartilhável.
/// Várias camadas podem ler a mesma fonte ao mesmo tempo.</summary>
internal sealed class FonteVideo : IDisposable
{
    public string Id = "", Caminho = "", Nome = "";
    public bool Banco;
    /// <summary>
    /// Estado goes from "carregando" to "pronto" or "erro", and Pegar accepts only "pronto"; Codigo
    /// groups errors as "dll", "formato", "cofre" or "arquivo".
    /// </summary>
    public string Estado = "carregando", Erro = "", Codigo = "", Codec = "";
    public bool ViaFluxo;                 // aberto como fluxo
    public IFonteMov? Fonte;
    public QtDemuxer? Mov;
    public int W, H, Lc, Ac;
    public int Formato = -1;
    public double Qps;
    public string Tipo = "dxv";           // "dxv" | "mf" (H.264/AAC/MP3, via Windows)
    private int quadrosMf;
    private double duracaoMf;
    /// <summary>
    /// Stored in Formato for Media Foundation sources, in place of the format that DxvLib.Cabecalho
    /// reads from a DXV header.
    /// </summary>
    public const int FormatoMf = 100;
    /// <summary>
    /// When true, the Media Foundation probe and audio decoder receive the open Fonte, not just
    /// Caminho.
    /// </summary>
    public bool PorFluxo => Banco || ViaFluxo;
    public long AbriuMs;
    public string AudioDecod = "", AudioDesc = "";

    private readonly object lk = new();
    private int usos;
    private bool tirar;

    /// <summary>
    /// For Media Foundation this is the count AbrirMf computed; otherwise it is the video track's
    /// sample count, or 0 with no track.
    /// </summary>
    public int Quadros => Tipo == "mf" ? quadrosMf : Mov?.Video?.Amostras.Length ?? 0;
    public double DuracaoS => Tipo == "mf" ? duracaoMf : Mov?.Video?.DuracaoS ?? 0;
    public bool TemAudio => AudioDecod != "";
    /// <summary>
    /// "pcm" reads from the container's audio track, which EscolherAudio only picks when Mov.Audio
    /// exists; otherwise a Media Foundation decoder gets the path, the stream when PorFluxo, and
    /// the track's media start or 0.
    /// </summary>
    public IDecodAudio CriarAudio() => AudioDecod == "pcm"
        ? new DecodPcmMov(Fonte!, Mov!.Audio!)
        : new DecodAudioMf(Caminho, PorFluxo ? Fonte : null, Mov?.Audio?.InicioMidiaS ?? 0);

    /// <summary>Abre a fonte e escolhe o caminho: DXV pela lib, HAP/ProRes/HEVC
    /// recusados, o resto pelo Media Foundation.</summary>
    public void Abrir(Func<IFonteMov> abrir)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            Fonte = abrir();
            // A container QtDemuxer rejects leaves Mov null and Codec empty, so the file goes to
            // AbrirMf; any other exception reaches the outer catch.
            try { Mov = QtDemuxer.Abrir(Fonte); } catch (InvalidDataException) { Mov = null; }
            var video = Mov?.Video;
            Codec = video != null ? QtDemuxer.NomeCodec(video.Fourcc) : "";
            if (Codec == "DXV")
            {
                if (video == null) throw new InvalidDataException("o arquivo não tem trilha de vídeo");
                if (video.Amostras.Length == 0) throw new InvalidDataException("vídeo sem quadros");
                if (!DxvLib.Garantir()) { Codigo = "dll"; Erro = DxvLib.Estado; Estado = "erro"; return; }
                // 1º quadro: a flag do formato decide o contexto do decodificador.
                var head = new byte[video.Amostras[0].Tam];
                // Reads the whole first sample, whose header gives the decoder format; a negative
                // result is an error code that DxvLib.Erro turns into text.
                Fonte.Ler(video.Amostras[0].Pos, head);
                Formato = DxvLib.Cabecalho(head);
                if (Formato < 0) throw new InvalidDataException(
                    $"1º quadro DXV inválido: {DxvLib.Erro(Formato)}");
                W = video.Largura; H = video.Altura;
                // Width is rounded up to a multiple of 16 and height to a multiple of 4: 1910×1081
                // gives 1920×1084, while 1920×1080 stays unchanged.
                Lc = (W + 15) & ~15;
                Ac = (H + 3) & ~3;
                // A track without a rate falls back to 30.
                Qps = video.Qps > 0 ? video.Qps : 30;
                if (W < 1 || H < 1 || W > 16384 || H > 16384) throw new InvalidDataException($"tamanho do vídeo inválido ({W}×{H})");
                // Null probe: audio is decided from the container track only.
                EscolherAudio(null);
                Estado = "pronto";
                return;
            }
            if (Codec == "HAP")
            {
                Codigo = "formato"; Erro = "HAP chega na M2a.4: converta para DXV";
                Estado = "erro"; return;
            }
            if (Codec is "ProRes" or "H.265 (HEVC)")
            {
                Codigo = "formato";
                Erro = $"{Codec}: o motor não toca este formato; converta para DXV (1 clique)";
                Estado = "erro"; return;
            }
            // Every other codec, including an empty name from a missing or unreadable container,
            // is tried through Media Foundation.
            AbrirMf();
        }
        catch (CofreException e) { Codigo = "cofre"; Erro = e.Message; Estado = "erro"; }
        catch (Exception e) { Codigo = Codigo == "" ? "arquivo" : Codigo; Erro = e.Message; Estado = "erro"; }
        finally
        {
            // The finally block also runs on the early error returns, so AbriuMs and the log line
            // are written on every path.
            AbriuMs = sw.ElapsedMilliseconds;
            if (Estado == "erro") Log.E($"vídeo {Id}: {Erro}");
            else Log.E($"vídeo {Id}: aberto em {AbriuMs} ms ({Codec} {Tipo}, {W}×{H}, {Qps:0.##} qps, {Quadros} quadros, formato {Formato}{(TemAudio ? ", áudio " + AudioDesc : "")}{(Banco ? ", Banco trancado no disco" : "")})");
        }
    }

    /// <summary>H.264/AAC/MP3 e afins: o Media Foundation decodifica; a sonda diz
    /// se o Windows abre o arquivo e completa o que a trilha não informa.</summary>
    private void AbrirMf()
    {
        var sd = SondaMf.Sondar(Caminho, PorFluxo ? Fonte : null);
        // Name precedence: the container's codec, then the probe's, then the file extension in
        // upper case, so "clip.webm" becomes "WEBM".
        var codecEfetivo = Codec != "" ? Codec
            : (sd.Codec != "" ? sd.Codec : Path.GetExtension(Caminho).TrimStart('.').ToUpperInvariant());
        // HEVC found only by the probe is refused here as well.
        if (sd.Codec == "H.265 (HEVC)")
        {
            Codigo = "formato"; Codec = sd.Codec;
            Erro = $"{sd.Codec}: o motor não toca este formato; converta para DXV (1 clique)";
            Estado = "erro"; return;
        }
        if (!sd.Abre)
        {
            Codigo = "formato"; Codec = codecEfetivo;
            Erro = $"{codecEfetivo}: o Windows não abriu este vídeo ({sd.Erro}); converta para DXV (1 clique)";
            Estado = "erro"; return;
        }
        Tipo = "mf"; Formato = FormatoMf; Codec = codecEfetivo;
        // Probe dimensions win over the container's; Lc and Ac get no padding on this path.
        W = sd.W > 0 ? sd.W : Mov?.Video?.Largura ?? 0;
        H = sd.H > 0 ? sd.H : Mov?.Video?.Altura ?? 0;
        Lc = W;
        Ac = H;
        // Rate comes from the container, then the probe, then 30; duration comes from the
        // container, then the probe.
        Qps = Mov?.Video is { Qps: > 0 } mv ? mv.Qps : (sd.Qps > 0 ? sd.Qps : 30);
        duracaoMf = Mov?.Video is { DuracaoS: > 0 } mw ? mw.DuracaoS : sd.DuracaoS;
        // Without container samples, frames = duration × rate rounded, at least 1: 10 s at 29.97
        // gives 300, and duration 0 gives 1.
        quadrosMf = Mov?.Video is { Amostras: { Length: > 0 } a } ? a.Length : Math.Max(1, (int)Math.Round(duracaoMf * Qps));
        if (W < 1 || H < 1 || W > 16384 || H > 16384)
            throw new InvalidDataException($"tamanho do vídeo inválido ({W}×{H})");
        EscolherAudio(sd);
        Estado = "pronto";
    }

    /// <summary>PCM: decodificado direto do arquivo (DecodPcmMov).
    /// Senão Media Foundation, descrito pela trilha ou, sem ela, pela sonda.</summary>
    private void EscolherAudio(SondaMf? sd)
    {
        var t = Mov?.Audio;
        if (DecodPcmMov.Serve(t))
        {
            AudioDecod = "pcm";
            AudioDesc = $"{t!.Fourcc} {t.Canais} canais {t.Taxa:0} Hz {t.Bits} bits";
        }
        else if (t != null || (sd?.TemAudio ?? false))
        {
            AudioDecod = "mf";
            AudioDesc = t != null
                ? $"{t.Fourcc} {t.Canais} canais {t.Taxa:0} Hz"
                : $"{sd!.AudioCodec} {sd.AudioCanais} canais {sd.AudioTaxa} Hz";
        }
    }

    /// <summary>Uma camada abre o vídeo. false = indisponível.</summary>
    public bool Pegar()
    {
        lock (lk)
        {
            // Refuses new users once removal is requested or the source is not ready.
            if (tirar || Estado != "pronto") return false;
            usos++;
            return true;
        }
    }

    public void Soltar()
    {
        bool fechar;
        // Closes only when removal was requested and this was the last use; Fechar runs outside
        // the lock.
        lock (lk) { usos--; fechar = tirar && usos <= 0; }
        if (fechar) Fechar();
    }

    /// <summary>Pedido de tirar: fecha já se não há uso, ou assim que a última
    /// camada soltar.</summary>
    public void Tirar()
    {
        bool fechar;
        lock (lk) { tirar = true; fechar = usos <= 0; }
        if (fechar) Fechar();
    }

    public bool Usado { get { lock (lk) return usos > 0; } }

    /// <summary>
    /// Disposes and drops Fonte, and for Banco sources calls Chaveiro.Esquecer with the Id; Mov and
    /// the other fields stay.
    /// </summary>
    private void Fechar()
    {
        (Fonte as IDisposable)?.Dispose();
        Fonte = null;
        if (Banco) Chaveiro.Esquecer(Id);
    }

    /// <summary>
    /// Closes immediately whatever the use count.
    /// </summary>
    public void Dispose() { lock (lk) tirar = true; Fechar(); }

    /// <summary>
    /// "usos" holds the boolean Usado; "cofre" appears only for a LeitorCofre source; "audio" comes
    /// from the track, or from the decoder description alone.
    /// </summary>
    public JsonObject EstadoJson() => new()
    {
        ["id"] = Id, ["nome"] = Nome, ["estado"] = Estado, ["erro"] = Erro,
        ["codigo"] = Codigo, ["codec"] = Codec, ["banco"] = Banco,
        ["w"] = W, ["h"] = H, ["qps"] = qpsOut(Qps), ["quadros"] = Quadros,
        ["duracaoS"] = duracaoOut(DuracaoS), ["formato"] = Formato,
        ["abriuMs"] = AbriuMs, ["usos"] = Usado,
        ["cofre"] = Fonte is LeitorCofre lc ? new JsonObject
        {
            ["blocosAbertos"] = lc.BlocosAbertos, ["blocosTrancados"] = lc.BlocosTrancados,
            ["releituras"] = lc.Releituras, ["memoriaTravada"] = lc.Travado,
        } : null,
        ["audio"] = Mov?.Audio is TrilhaMov au
            ? new JsonObject
            {
                ["formato"] = au.Fourcc, ["canais"] = au.Canais, ["taxa"] = au.Taxa, ["bits"] = au.Bits,
                ["pacotes"] = au.Amostras.Length, ["duracaoS"] = duracaoOut(au.DuracaoS),
                ["escala"] = au.Escala, ["decod"] = AudioDecod, ["desc"] = AudioDesc,
            }
            : TemAudio ? new JsonObject { ["decod"] = AudioDecod, ["desc"] = AudioDesc } : null,
        ["tipo"] = Tipo,
    };

    /// <summary>
    /// Rounds to three decimals, so 29.97002997 becomes 29.97.
    /// </summary>
    private static double qpsOut(double v) => Math.Round(v, 3);
    private static double duracaoOut(double v) => Math.Round(v, 3);
}
