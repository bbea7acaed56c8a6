/*
 * Plays video clips in sync with a wall clock. The constructor starts a background thread running
 * Decodificar, and each render tick calls Atualizar, which picks the newest slot flagged Pronto
 * that is not ahead of the clock and uploads it to the GPU textures. The ring slots, mostradoP,
 * proxP and geracao are shared between the two threads under lk, and acorda wakes the decoder
 * after a slot is freed or the window changes. The entry/exit window and loop mode map played
 * indices onto source frames, and the same plan is sent to the audio track and mixer. Biblioteca
 * keeps sources by id and pre-warms up to MaxProntos playbacks, so Reproducao can hand over one
 * that already shows its first frame.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DorveFen.Motor;

public interface IFonteMov
{
    long Tamanho { get; }
    void Ler(long pos, Span<byte> dst);
}

public interface IAbridorPlaca
{
    IPlacaDispositivo? Dispositivo(string dispId, out int hr);
    string Padrao();
}

public interface IAmostras
{
    int Ler(double k, double passo, int n, float[] l, float[] r);
}

public interface IDecodAudio : IDisposable
{
    int Canais { get; }
    int Taxa { get; }
    void Buscar(double s);
    int Ler(float[] dst, out double t);
}

internal sealed partial class VideoM : IDisposable
{
    /// <summary>
    /// Slot count for the thread's own decoding; AnelMf is the slot count used for "mf" sources,
    /// and HistMax caps hist.
    /// </summary>
    public const int Anel = 6;
    public const int AnelMf = 3;
    public const int HistMax = 600;
    public readonly FonteVideo F;
    public VideoCfg Cfg;
    readonly Slot[] anel;
    readonly object lk = new();
    readonly AutoResetEvent acorda = new(false);
    readonly Thread th;
    volatile bool parar;
    /// <summary>
    /// proxP is the next played index for the decoder; mostradoP is the played index on screen, and
    /// -1 means nothing is shown yet.
    /// </summary>
    long proxP, mostradoP = -1;
    /// <summary>
    /// Incremented by Configurar each time the window really changes.
    /// </summary>
    int geracao;
    /// <summary>
    /// Stopwatch timestamp of the start; 0 means not on air, and NoAr, QpcDoFim, RestanteS and
    /// Registrar all test that sentinel.
    /// </summary>
    long t0;
    public bool NoAr => t0 != 0;
    public long T0 => t0;
    public bool Pronta => mostradoP >= 0;
    public bool Terminou { get; private set; }
    public bool FimAvisado;
    public int MostradoQuadro { get; private set; } = -1;
    public long Atrasados, Pulados;
    public long Decodificados, ErrosDec;
    public double DecMsMax, DecMsSoma;
    public string UltimoErro = "";
    /// <summary>
    /// Byte sizes of the two planes from DxvLib.Tamanhos; t1Bytes 0 means no second plane, so there
    /// is no A1 buffer and no Tex1.
    /// </summary>
    readonly int t0Bytes, t1Bytes;
    // Fonte da decodificação: false → decodificação própria no thread do anel;
    // true → a Media Foundation decodifica.
    readonly bool mf;
    DecodVideoMf? decMf;
    public ID3D11Texture2D? Tex0, Tex1;
    public ID3D11ShaderResourceView? Srv0, Srv1;
    readonly Queue<(long p, int quadro, long qpc)> hist = new();
    /// <summary>
    /// Compares the window and loop flag before and after the swap, so a change of volume or speed
    /// alone returns early. Otherwise it clears ready slots, and on air it resumes after the
    /// current frame: with mostradoP 40, proxP becomes 41 under the new window.
    /// </summary>
    public void Configurar(VideoCfg c)
    {
        lock (lk)
        {
            var (eA, pA) = Trecho();
            var repA = Cfg.AoTerminar == "repetir";
            Cfg = c;
            PlanoAudio();
            var (eD, pD) = Trecho();
            var repD = Cfg.AoTerminar == "repetir";

            if (eA == eD && pA == pD && repA == repD) return;  // volume/velocidade, sem janela

            foreach (var s in anel)
            {
                if (s.P == -2) continue;      // dono tomado: o tomador devolve correto
                s.Pronto = false;
                s.P = -1;
            }
            geracao++; // descarta a janela antiga também no quadro atual já publicado
            if (t0 == 0)
            {
                mostradoP = -1; MostradoQuadro = -1; proxP = 0;
            }
            else
            {
                proxP = mostradoP + 1; // a nova janela retoma do quadro atual
            }
        }
        acorda.Set();
    }
    public readonly AudioTrilha? Trilha;
    public readonly FonteMix? Mix;

    /// <summary>
    /// "mf" sources get AnelMf slots without byte buffers; the others get Anel slots with per-plane
    /// arrays. Audio objects exist only when TemAudio is set, and the thread starts last so it sees
    /// a complete ring.
    /// </summary>
    public VideoM(FonteVideo f, VideoCfg cfg)
    {
        F = f; Cfg = cfg;
        mf = f.Tipo == "mf";
        if (mf)
        {
            anel = new Slot[AnelMf];
            for (int k = 0; k < AnelMf; k++) anel[k] = new Slot();
        }
        else
        {
            anel = new Slot[Anel];
            DxvLib.Tamanhos(f.Formato, f.Lc, f.Ac, out t0Bytes, out t1Bytes);
            for (int k = 0; k < Anel; k++)
            {
                // Arrays go on the pinned heap with 64 spare bytes, so their addresses never move.
                anel[k] = new Slot
                {
                    A0 = GC.AllocateArray<byte>(t0Bytes + 64, true),
                    A1 = t1Bytes > 0 ? GC.AllocateArray<byte>(t1Bytes + 64, true) : []
                };
            }
        }
        if (f.TemAudio)
        {
            Trilha = new AudioTrilha(f.CriarAudio, f.Id);
            Mix = new FonteMix { Canal = f.Id, Audio = Trilha };
            PlanoAudio();
        }
        th = new(Decodificar) { IsBackground = true, Name = "vídeo " + f.Id, Priority = ThreadPriority.AboveNormal };
        th.Start();
    }
    /// <summary>Faixa útil [entrada, saída) em quadros, clampada ao clipe; saída 0 = fim.</summary>
    (int inicio, int len) Trecho()
    {
        // Example at 30 qps with 300 frames, Entrada 2 s and Saida 5 s: ini = floor(60) = 60 and
        // fim = ceil(150) = 150, so len is 90. The 1e-6 terms keep float noise from moving a
        // boundary by one frame, and fim ≥ ini+1 keeps len at least 1.
        int tc = F.Quadros;
        int ini = Math.Clamp((int)Math.Floor(Cfg.Entrada * F.Qps + 1e-6), 0, tc - 1);
        int fim = Cfg.Saida > 0 ? Math.Clamp((int)Math.Ceiling(Cfg.Saida * F.Qps - 1e-6), ini + 1, tc) : tc;
        return (ini, fim - ini);
    }

    /// <summary>Quadro-fonte para o quadro tocado p (0-based), com entrada/saída
    /// e loop. -1 = acabou.</summary>
    public int Quadro(long p)
    {
        var (ini, len) = Trecho();
        // Loop wraps modulo len: p 95 with len 90 gives ini+5.
        if (Cfg.AoTerminar == "repetir") return ini + (int)(p % len);
        return p >= len ? -1 : ini + (int)p;
    }

    /// <summary>Duração do plano visível em segundos.</summary>
    public double DuracaoPlanoS
    {
        // Speed shortens the visible time: 90 frames at 30 qps and speed 2 give 1.5 s.
        get { var (_, b) = Trecho(); return b / F.Qps / Cfg.Velocidade; }
    }
    /// <summary>Envia o plano (entrada [s] + duração visível [s]) à trilha e a
    /// mistura (ganho = volume; fonte "nenhum" = 0).</summary>
    void PlanoAudio()
    {
        // Without audio this does nothing; Configurar calls it while holding lk.
        if (Trilha is null || Mix is null) return;
        var (ini, len) = Trecho();
        Trilha.Plano(ini / F.Qps, len / F.Qps, Cfg.AoTerminar == "repetir");
        Mix.Vel = Cfg.Velocidade;
        Mix.Ganho = Cfg.AudioFonte == "nenhum" ? 0 : Cfg.Volume;
        Mix.AtrasoMs = Cfg.AudioAtrasoMs;
    }

    /// <summary>
    /// Maps the Formato code to a DXGI format; any unlisted code falls to BC5.
    /// </summary>
    static Format Fmt0(int f) => f switch
    {
        0 => Format.BC1_UNorm,
        1 => Format.BC3_UNorm,
        2 => Format.BC4_UNorm,
        100 => Format.B8G8R8A8_UNorm,
        _ => Format.BC5_UNorm
    };

    /// <summary>
    /// Textures are created once, on the first Atualizar. The second plane is half size rounded
    /// down to a multiple of 4, the block size: width 1002 gives 501, then 500.
    /// </summary>
    void GarantirTex(ID3D11Device d)
    {
        if (Tex0 != null) return;
        Tex0 = d.CreateTexture2D(new Texture2DDescription(Fmt0(F.Formato), (uint)F.Lc, (uint)F.Ac, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Default));
        Srv0 = d.CreateShaderResourceView(Tex0);
        if (t1Bytes > 0)
        {
            int cw = F.Lc / 2 / 4 * 4, ch = F.Ac / 2 / 4 * 4;
            Tex1 = d.CreateTexture2D(new Texture2DDescription(Format.BC5_UNorm, (uint)cw, (uint)ch, 1, 1,
                BindFlags.ShaderResource, ResourceUsage.Default));
            Srv1 = d.CreateShaderResourceView(Tex1);
        }
    }
    /// <summary>
    /// Iniciar only starts a playback that is not on air; IniciarEm always resets t0.
    /// </summary>
    public void Iniciar(long qpc)
    {
        if (t0 == 0) { t0 = qpc; Terminou = false; FimAvisado = false; NoArAudio(); }
    }
    public void IniciarEm(long qpc)
    {
        t0 = qpc; Terminou = false; FimAvisado = false;
        NoArAudio();
    }
    /// <summary>
    /// A track playing as a preview is restarted before it goes on air with the new t0.
    /// </summary>
    void NoArAudio()
    {
        if (Mix is null || Trilha is null) return;
        if (Mix.Previa)
        {
            Mix.Previa = false;
            Trilha.Reiniciar();
        }
        Mix.T0 = t0;
        Mix.NoAr = true;
        Trilha.NoAr = true;
    }
    public void TocarAudioPrevia()
    {
        if (Trilha is not null) Trilha.NoAr = true;
    }
    /// <summary>
    /// Returns 0 while not on air.
    /// </summary>
    public long QpcDoFim => t0 != 0 ? t0 + (long)(DuracaoPlanoS * Stopwatch.Frequency) : 0;

    public unsafe bool Atualizar(ID3D11Device d, ID3D11DeviceContext ctx, long qpc)
    {
        GarantirTex(d);
        // Played index from elapsed time: 2 s at 30 qps and speed 1 gives 60. Before the start a
        // stays 0, which is how a pre-warm shows the first frame.
        long a = t0 == 0 ? 0 : (long)Math.Floor((qpc - t0) / (double)Stopwatch.Frequency * F.Qps * Cfg.Velocidade + 1e-6);
        if (a < 0) a = 0;
        if (Quadro(a) < 0)                   // acabou
        {
            Terminou = true;
            a = Trecho().len - 1;            // trava no último quadro do trecho
        }
        // Same frame as before: only history is recorded.
        if (a == mostradoP) { Registrar(qpc); return false; }

        Slot? s = null;
        lock (lk)
        {
            // Picks the ready slot with the highest P that is not past a and is newer than the
            // shown one, so a late display jumps straight to the most recent frame.
            foreach (var c in anel)
                if (c.Pronto && c.P <= a && c.P > mostradoP && (s is null || c.P > s.P))
                    s = c;
        }
        if (s is null)
        {
            // Only counted on air, so pre-warm waiting is not counted as late.
            if (t0 != 0) Atrasados++;
            Registrar(qpc);
            return false;
        }
        // Shown 10 and chosen 13 adds 2 to Pulados.
        if (s.P != a && mostradoP >= 0) Pulados += Math.Max(0, s.P - mostradoP - 1);
        if (mf)
        {
            // Copies the engine texture only when the slot is not a repeat and PegarMotor
            // succeeds; if not, Tex0 keeps its old content while mostradoP still advances.
            if (!s.Repete && s.Mf is not null && s.Mf.PegarMotor())
            {
                ctx.CopyResource(Tex0!, s.Mf.TexMotor);
                s.Mf.SoltarMotor();
            }
        }
        else
        {
            // Row pitch in 4-pixel blocks: formats 0 and 2 take 8 bytes a block, the others 16.
            // Width 1920 at format 0 gives 480 × 8 = 3840 bytes.
            fixed (byte* p = s.A0) ctx.UpdateSubresource(Tex0!, 0, null, (nint)p, (uint)(F.Lc / 4 * (F.Formato == 0 || F.Formato == 2 ? 8 : 16)), (uint)t0Bytes);
            if (Tex1 != null)
                fixed (byte* p = s.A1) ctx.UpdateSubresource(Tex1, 0, null, (nint)p, (uint)(F.Lc / 2 / 4 * 16), (uint)t1Bytes);
        }
        lock (lk)
        {
            mostradoP = s.P;
            MostradoQuadro = s.Quadro;

            // Frees every ready slot at or before the shown one, and acorda.Set then wakes the
            // decoder to refill them.
            foreach (var c in anel)
            {
                if (c.Pronto && c.P <= mostradoP) { c.Pronto = false; c.P = -1; }
            }
        }
        acorda.Set();
        Registrar(qpc);
        return true;
    }
    void Registrar(long qpc)
    {
        // Records nothing before the start; the queue drops its oldest entries beyond HistMax.
        if (t0 == 0) return;
        hist.Enqueue((mostradoP, MostradoQuadro, qpc));
        while (hist.Count > HistMax) hist.Dequeue();
    }
    public double TempoMidiaS
    {
        get
        {
            if (MostradoQuadro < 0) return 0;
            var v = F.Mov?.Video;
            // "mf" sources, or sources without Mov.Video, use index/Qps; otherwise the container's
            // timing for that frame is used.
            return v is null || mf ? MostradoQuadro / F.Qps : v.TempoS(MostradoQuadro);
        }
    }

    /// <summary>
    /// -1 when looping or not started.
    /// </summary>
    public double RestanteS(long qpc) => Cfg.AoTerminar == "repetir" || t0 == 0 ? -1
        : Math.Max(0, (QpcDoFim - qpc) / (double)Stopwatch.Frequency);

    /// <summary>
    /// With comHist, each hist entry is added as a [p, frame, qpc] array.
    /// </summary>
    public JsonObject EstadoJson(long qpc, bool comHist = false)
    {
        var o = new JsonObject
        {
            ["id"] = F.Id,
            ["noAr"] = NoAr,
            ["pronta"] = Pronta,
            ["quadro"] = MostradoQuadro,
            ["p"] = mostradoP,
            ["tempoMidiaS"] = Math.Round(TempoMidiaS, 3),
            ["decorridoS"] = t0 == 0 ? 0 : Math.Round((qpc - t0) / (double)Stopwatch.Frequency, 3),
            ["duracaoS"] = Math.Round(DuracaoPlanoS, 3),
            ["restanteS"] = Math.Round(RestanteS(qpc), 3),
            ["terminou"] = Terminou,
            ["atrasados"] = Atrasados,
            ["pulados"] = Pulados,
            ["decodificados"] = Decodificados,
            ["errosDec"] = ErrosDec,
            ["ultimoErro"] = UltimoErro,
            ["decMsMedio"] = Decodificados == 0 ? 0 : Math.Round(DecMsSoma / Decodificados, 3),
            ["decMsMax"] = Math.Round(DecMsMax, 3),
            ["cfg"] = Cfg.Json(),
            ["t0"] = t0,
            ["tipo"] = F.Tipo
        };
        if (decMf is not null)
        {
            o["mf"] = new JsonObject
            {
                ["buscas"] = decMf.Buscas,
                ["descartados"] = decMf.Descartados,
                ["software"] = decMf.Software,
                ["erro"] = decMf.UltimoErro,
                ["origem"] = decMf.Origem
            };
        }
        if (Trilha is not null) o["audio"] = Trilha.Json();
        if (comHist)
            o["hist"] = new JsonArray(hist.Select(h => (JsonNode)new JsonArray(
                JsonValue.Create(h.p), JsonValue.Create(h.quadro), JsonValue.Create(h.qpc))).ToArray());
        return o;
    }

    /// <summary>
    /// Sets the stop flag and wakes the thread, waits up to 1 s, releases audio, MF and GPU
    /// objects, then calls F.Soltar.
    /// </summary>
    public void Dispose()
    {
        parar = true;
        acorda.Set();
        try { th.Join(1000); } catch { }
        Trilha?.Dispose();
        decMf?.Dispose();
        decMf = null;
        foreach (var s in anel)
        {
            s.Mf?.Dispose();
            s.Mf = null;
        }
        Srv0?.Dispose();
        Tex0?.Dispose();
        Srv1?.Dispose();
        Tex1?.Dispose();
        Srv0 = Srv1 = null;
        Tex0 = Tex1 = null;
        F.Soltar();
    }

    /// <summary>
    /// P is the played index: -1 is free and -2 marks a slot taken by another owner. Quadro is the
    /// source frame.
    /// </summary>
    sealed class Slot
    {
        public bool Pronto;
        public bool Repete;
        public SlotMf? Mf;
        public long P = -1;
        public int Quadro = -1;
        public byte[] A0 = [];
        public byte[] A1 = [];
    }
}

/// <summary>
/// Biblioteca de vídeos: fontes carregadas e reproduções pré-aquecidas.
/// </summary>
internal sealed class Biblioteca : IDisposable
{
    public const int MaxProntos = 16;
    public readonly Dictionary<string, FonteVideo> Fontes = new();
    public readonly Dictionary<string, VideoM> Prontos = new();

    /// <summary>
    /// An existing entry with the same path and flags that is not in "erro" is reused; otherwise it
    /// is removed and rebuilt. Opening runs on the thread pool, so the source returns before it is
    /// open.
    /// </summary>
    public FonteVideo Carregar(string id, string nome, string caminho, bool banco, Func<IFonteMov> abrir, bool viaFluxo = false)
    {
        if (Fontes.TryGetValue(id, out var v))
        {
            if (v.Caminho == caminho && v.Banco == banco && v.ViaFluxo == viaFluxo && v.Estado != "erro") return v;
            Tirar(id);
        }
        var f = new FonteVideo { Id = id, Nome = nome, Caminho = caminho, Banco = banco, ViaFluxo = viaFluxo };
        Fontes[id] = f;
        Task.Run(() => f.Abrir(abrir));
        return f;
    }

    /// <summary>
    /// Chaveiro.Esquecer is reached only when no source with this id was removed.
    /// </summary>
    public void Tirar(string id)
    {
        if (Prontos.Remove(id, out var v)) v.Dispose();
        if (Fontes.Remove(id, out var f))
        {
            f.Tirar();
            return;
        }
        if (Chaveiro.Tem(id)) Chaveiro.Esquecer(id);
    }

    /// <summary>
    /// A pre-warmed playback leaves Prontos, so the library will not dispose it again, and it is
    /// reconfigured. Otherwise a new one is built if Pegar succeeds; the result is null for an
    /// unknown id or a failed Pegar.
    /// </summary>
    public VideoM? Reproducao(string id, VideoCfg cfg)
    {
        if (Prontos.Remove(id, out var v))
        {
            v.Configurar(cfg);
            return v;
        }
        if (!Fontes.TryGetValue(id, out var f) || !f.Pegar()) return null;
        return new VideoM(f, cfg);
    }

    /// <summary>
    /// Creates pre-warm playbacks for ready sources up to MaxProntos, and updates only those that
    /// have not yet shown a frame.
    /// </summary>
    public void Tique(ID3D11Device d, ID3D11DeviceContext ctx, long qpc)
    {
        foreach (var f in Fontes.Values)
        {
            if (f.Estado == "pronto" && !Prontos.ContainsKey(f.Id) && Prontos.Count < MaxProntos && f.Pegar())
                Prontos[f.Id] = new VideoM(f, new VideoCfg());
        }
        foreach (var v in Prontos.Values)
        {
            if (!v.Pronta) v.Atualizar(d, ctx, qpc);
        }
    }

    /// <summary>
    /// For Banco sources, drops their pre-warm and removes the source when Usado is false; returns
    /// how many were removed.
    /// </summary>
    public int Revogar()
    {
        int n = 0;
        foreach (var f in Fontes.Values.Where(x => x.Banco).ToList())
        {
            if (Prontos.Remove(f.Id, out var v)) v.Dispose();
            if (!f.Usado)
            {
                Fontes.Remove(f.Id);
                f.Tirar();
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Keeps the sources; the next Tique builds the pre-warms again.
    /// </summary>
    public void LiberarGpu()
    {
        foreach (var v in Prontos.Values) v.Dispose();
        Prontos.Clear();
    }

    public JsonArray EstadoJson(long qpc)
    {
        var a = new JsonArray();
        foreach (var f in Fontes.Values)
        {
            var o = f.EstadoJson();
            // True only once the pre-warm shows a frame.
            o["preCarregado"] = Prontos.TryGetValue(f.Id, out var v) && v.Pronta;
            a.Add(o);
        }
        return a;
    }

    public void Dispose()
    {
        foreach (var v in Prontos.Values) v.Dispose();
        Prontos.Clear();
        foreach (var f in Fontes.Values) f.Dispose();
        Fontes.Clear();
        Chaveiro.EsquecerTodas();
    }
}

/// <summary>
/// 44 floats, or 176 bytes, a multiple of 16 bytes.
/// </summary>
internal struct CamadaCb
{
    public float RX, RY, IX, IY, FX, FY;
    public float Agora, Peso, Modo, Pausado;
    public float ComSegundos, Canto, Alvo, Restante;
    public float Aviso, Tarja;
    public float CorR, CorG, CorB, CorA;
    public float AvR, AvG, AvB, AvA;
    public float FimR, FimG, FimB, FimA;
    public float FuR, FuG, FuB, FuA;
    public float NumY, NumAltura, Tamanho, Margem;
    public float Colunas, Quadros, Troca, TemImg;
    public float VFmt, VUs, VVs, VBias;
}

/// <summary>
/// 16 bytes of scalars plus inline fixed arrays of 64, 64 and 384 bytes make 528 bytes, a multiple
/// of 16.
/// </summary>
internal unsafe struct PadraoCb
{
    public float TamX, TamY;
    public uint Quadro, Modo;
    public fixed float LinhaPos[16];
    public fixed float LinhaCor[16];
    public fixed uint Glifos[96];
}
