using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DorveFen.Motor;

/// <summary>
/// Composição em camadas: o vídeo (camada 0) e 6 camadas sobre ele, cada uma com o clipe no ar e o
/// que está saindo em fusão; a prévia de cada camada; e o modo segurança, uma camada por cima de tudo.
/// </summary>
internal sealed class Compositor : IDisposable
{
    public const int NCamadas = 6;            // camadas sobre o vídeo

    /// <summary>Camada do vídeo (o clipe principal).</summary>
    public const int CamadaVideo = 0;

    public Biblioteca Bib = new();            // vídeos: fontes, reproduções e fila GPU, compartilhados
    public Action<int, string, string>? FimVideo;   // (camada, id, ação do fim)

    /// <summary>
    /// Publica as fontes de áudio que vão para a saída de som — o vídeo no ar, o que está saindo e a
    /// prévia — com o estado da segurança. Só é chamado quando algo mudou.
    /// </summary>
    public Action<FonteMix[], bool>? PublicarAudio;

    private readonly Gpu g;
    private readonly ID3D11VertexShader vs;
    private readonly ID3D11PixelShader psCamada, psCompor, psSeg, psReduz;
    private readonly ID3D11Buffer cb;
    private readonly ID3D11BlendState over, soma;
    private readonly ID3D11SamplerState linear;

    /// <summary>
    /// Index 0 is the live scratch texture and index 1 the preview's.
    /// </summary>
    private readonly ID3D11Texture2D?[] rasc = new ID3D11Texture2D?[2];
    private readonly ID3D11RenderTargetView?[] rascRtv = new ID3D11RenderTargetView?[2];
    private readonly ID3D11ShaderResourceView?[] rascSrv = new ID3D11ShaderResourceView?[2];
    private readonly int[] rascW = new int[2], rascH = new int[2];

    /// <summary>
    /// Index 0 is the video, and indices 1..NCamadas are the overlays.
    /// </summary>
    public readonly CamadaM[] Camadas = new CamadaM[NCamadas + 1]; // 0 = clipe principal
    public readonly CamadaM[] Prev = new CamadaM[NCamadas + 1];    // a prévia de cada camada
    private readonly Dictionary<string, (ID3D11Texture2D, ID3D11ShaderResourceView, int w, int h, string origem)?> atlas = new();

    // Retratos: miniatura, prévia, foto e miniatura de vídeo
    private readonly Retrato mini = new(), prev = new(), foto = new(), vmini = new();
    /// <summary>Memória compartilhada onde a miniatura é entregue.</summary>
    public MemoriaImagem? MiniMem { get => mini.Mem; set { if (!ReferenceEquals(mini.Mem, value)) mini.Mem?.Dispose(); mini.Mem = value; } }
    /// <summary>
    /// The old memory is disposed only when a different object is assigned, so setting the same one
    /// again keeps it open.
    /// </summary>
    public MemoriaImagem? PrevMem { get => prev.Mem; set { if (!ReferenceEquals(prev.Mem, value)) prev.Mem?.Dispose(); prev.Mem = value; } }
    public long MiniEscritas => mini.Escritas;
    public long PrevEscritas => prev.Escritas;
    public int MiniCada = 5;                           // a cada quantos quadros

    // Segurança: preto e o logo no centro — uma camada por cima de tudo
    public bool SegOn, SegPreto;
    public long SegPedidoQpc, SegNoArQpc, SegQuadro;
    public MemoriaImagem? SegMem;
    public ImagemGpu? SegImg;
    public bool SegSemImagem = true;

    // O último conjunto de fontes de áudio publicado
    private FonteMix[] somUlt = Array.Empty<FonteMix>();
    private bool segUlt;

    public unsafe Compositor(Gpu gpu)
    {
        g = gpu;
        var device = g.Device;
        Precompilar();
        // Blocks until compilation ends. Calling `Precompilar` earlier overlaps that work with
        // other startup.
        var bytes = pre!.Result;                 // 5 shaders compilados em paralelo (Precompilar)
        vs = device.CreateVertexShader(bytes[0], null);
        psCamada = device.CreatePixelShader(bytes[1], null);
        psCompor = device.CreatePixelShader(bytes[2], null);
        psSeg = device.CreatePixelShader(bytes[3], null);
        psReduz = device.CreatePixelShader(bytes[4], null);
        // The buffer size comes from `CamadaCb`, which must match the HLSL `cbuffer C` field for
        // field: 44 floats, 176 bytes, a multiple of 16 as Direct3D 11 requires.
        cb = device.CreateBuffer(new BufferDescription((uint)sizeof(CamadaCb), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        // One / InverseSourceAlpha composites premultiplied colour, which is what the pixel
        // shaders output.
        over = device.CreateBlendState(Mistura(Blend.One, Blend.InverseSourceAlpha));
        soma = device.CreateBlendState(Mistura(Blend.One, Blend.One));          // aditiva (dissolvência)
        linear = device.CreateSamplerState(SamplerDescription.LinearClamp);
        for (int n = 0; n <= NCamadas; n++) { Camadas[n] = new CamadaM { N = n }; Prev[n] = new CamadaM { N = n }; }
    }

    private static BlendDescription Mistura(Blend src, Blend dst) => new()
    {
        RenderTarget =
        {
            [0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = src, DestinationBlend = dst, BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = src, DestinationBlendAlpha = dst, BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All,
            },
        },
    };

    /// <summary>Alguma camada (ou o clipe principal) está no ar ou em fusão?</summary>
    public bool AlgoNoAr
    {
        get { for (int n = 0; n <= NCamadas; n++) if (!Camadas[n].Vazia) return true; return false; }
    }

    // ---- JSON ------------------------------------------------------------

    private static float[] Cor4(JsonElement p, string k, float[] padrao)
    {
        // Only an array of exactly four entries is read. A missing key, a non-object `p` or any
        // other length gives the whole default colour.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 4)
            return padrao;
        var o = new float[4]; int i = 0;
        foreach (var c in v.EnumerateArray())
            o[i++] = c.ValueKind == JsonValueKind.Number ? Math.Clamp((float)c.GetDouble(), 0, 1) : padrao[i - 1];
        return o;
    }

    private static float F(JsonElement p, string k, double padrao) => (float)MotorProtocolo.N(p, k, padrao);

    /// <summary>
    /// Lê o clipe do protocolo: o <c>modo</c>, os parâmetros de <c>p</c> (tempos, cores, posição,
    /// grade e tarja) e a fonte dos números (<c>fonte</c>). Em clipe <paramref name="novo"/> a tarja
    /// parte de <c>tarjaIni</c>, se houver; na <paramref name="previa"/> parte direto do alvo.
    /// </summary>
    private static void Configurar(ClipeM c, JsonElement d, bool novo, bool previa = false)
    {
        var p = d.TryGetProperty("p", out var v) ? v : default;    // os parâmetros do clipe
        // `P` is the `CamadaCb` struct, so it is edited as a copy and written back.
        var e = c.P;
        // Modes run 0..9, and 9 is video.
        e.Modo = Math.Clamp((int)MotorProtocolo.N(d, "modo", 0), 0, 9);
        // `alvo` is in seconds of the day. The shader folds the remaining time into ±43,200 s, so
        // a target of 600 (00:10) seen at 85,800 (23:50) counts as 1,200 s left, not −85,200.
        e.Alvo = F(p, "alvo", 0);
        e.Pausado = MotorProtocolo.B(p, "pausado", true) ? 1 : 0;
        e.Restante = F(p, "restante", 600);
        e.Aviso = F(p, "aviso", 300);
        e.ComSegundos = MotorProtocolo.B(p, "comSegundos", true) ? 1 : 0;
        var cor = Cor4(p, "cor", new float[] { 1, 1, 1, 1 });
        e.CorR = cor[0]; e.CorG = cor[1]; e.CorB = cor[2]; e.CorA = cor[3];
        cor = Cor4(p, "corAviso", new float[] { 1, 0.8f, 0, 1 });
        e.AvR = cor[0]; e.AvG = cor[1]; e.AvB = cor[2]; e.AvA = cor[3];
        cor = Cor4(p, "corFim", new float[] { 1, 0.1f, 0.1f, 1 });
        e.FimR = cor[0]; e.FimG = cor[1]; e.FimB = cor[2]; e.FimA = cor[3];
        cor = Cor4(p, "fundo", new float[] { 0, 0, 0, 1 });
        e.FuR = cor[0]; e.FuG = cor[1]; e.FuB = cor[2]; e.FuA = cor[3];
        e.NumY = F(p, "numY", 0.5);
        e.NumAltura = F(p, "numAltura", 0.45);
        // Corners 0..3, and 4 is centred.
        e.Canto = Math.Clamp((int)MotorProtocolo.N(p, "canto", 1), 0, 4);
        e.Tamanho = F(p, "tamanho", 0.18);
        e.Margem = F(p, "margem", 0.04);
        e.Colunas = Math.Clamp(F(p, "colunas", 1), 1f, 64f);
        e.Quadros = Math.Clamp(F(p, "quadros", 1), 1f, 4096f);
        e.Troca = Math.Clamp(F(p, "troca", 6), 0.1f, 600f);
        c.P = e;
        var tarja = Math.Clamp(F(p, "tarja", 1), 0, 1);
        // `tarjaIni` is read only for a new clip and only when it is a number, clamped to 0..1.
        if (novo) c.TarjaIni = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("tarjaIni", out var ti) && ti.ValueKind == JsonValueKind.Number ? Math.Clamp((float)ti.GetDouble(), 0, 1) : null;
        c.TarjaAlvo = tarja;
        if (novo) c.TarjaAtual = previa ? tarja : c.TarjaIni ?? tarja;
        if (d.TryGetProperty("fonte", out var fo) && fo.ValueKind == JsonValueKind.Object)
        {
            c.Fonte = MotorProtocolo.S(fo, "familia", c.Fonte);
            c.Aspecto = MotorProtocolo.N(fo, "aspecto", c.Aspecto);
        }
    }

    /// <summary>Configura o vídeo do clipe (modo 9): troca de fonte só em clipe novo ou com outro id.</summary>
    private string? ConfigurarVideo(ClipeM c, JsonElement d, bool novo)
    {
        // Modes other than 9 are not video clips: there is nothing to set up and no error.
        if (c.Modo != 9) return null;
        var v = d.TryGetProperty("video", out var vd) && vd.ValueKind == JsonValueKind.Object ? vd : default;
        var id = MotorProtocolo.S(v, "id", c.VideoId);
        // With no `video.id` the clip's current id is used. An empty result is an error.
        if (id == "") return "vídeo sem id";
        // The new playback is obtained before the old one is disposed. A failed lookup returns an
        // error and leaves the current video playing.
        if (novo || c.Video == null || c.VideoId != id)
        {
            var cfg = VideoCfg.De(v);
            var rv = Bib.Reproducao(id, cfg);
            if (rv == null)
                return Bib.Fontes.TryGetValue(id, out var f)
                    ? (f.Estado == "erro" ? f.Erro : "o vídeo ainda está carregando")
                    : "vídeo fora da lista (carregue antes)";
            rv.Configurar(cfg);
            c.Video?.Dispose();
            c.Video = rv;
            c.VideoId = id;
        }
        else c.Video.Configurar(VideoCfg.De(v, c.Video.Cfg.Copia()));
        c.AudioFonte = c.Video.Cfg.AudioFonte;
        c.AudioAtrasoMs = c.Video.Cfg.AudioAtrasoMs;
        return null;
    }

    private ImagemGpu? CarregarDe(MemoriaImagem m, out string erro)
    {
        erro = "";
        ImagemGpu? r = null;
        if (!m.Ler((px, w, h, st) =>
        {
            var tex = g.Device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h,
                1, 1, BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
            // The depth pitch is one full image. For example, 1920 px at a stride of 7,680 bytes ×
            // 1080 rows is 8,294,400 bytes.
            g.Ctx.UpdateSubresource(new MappedSubresource(px, (uint)st, (uint)(st * h)), tex, 0);
            r = new ImagemGpu { Tex = tex, Srv = g.Device.CreateShaderResourceView(tex), W = w, H = h };
        }, out long versao))
        { r?.Dispose(); erro = "a imagem estava sendo escrita"; return null; }
        // A true result from `Ler` is taken to mean the callback ran and set `r`.
        r!.Versao = versao;
        return r;
    }

    /// <summary>
    /// Abre (ou reaproveita) a memória compartilhada de nome <c>mmf</c>; com o nome inválido ou falha
    /// na abertura, devolve a atual e preenche <paramref name="erro"/>.
    /// </summary>
    private MemoriaImagem? Mem(ref MemoriaImagem? atual, JsonElement imagem, out string erro)
    {
        erro = "";
        var nome = MotorProtocolo.S(imagem, "mmf", "");
        // Same name: the open memory is reused without reopening.
        if (atual != null && atual.Nome == nome) return atual;
        if (!MemoriaImagem.NomeValido(nome)) { erro = "memória compartilhada"; return atual; }
        // The new memory is opened before the old one is disposed, so a failed open leaves the
        // current one intact.
        try { var m = MemoriaImagem.Abrir(nome, false); atual?.Dispose(); atual = m; return m; }
        catch (Exception ex) { erro = "memória compartilhada: " + ex.Message; return atual; }
    }

    /// <summary>
    /// Aplica um pedido de camada no ao vivo: opacidade, bypass, a memória da imagem e o clipe
    /// (novo, com ou sem transição, ou o mesmo com parâmetros novos).
    /// </summary>
    public JsonObject? Camada(JsonElement d, long agora)
    {
        int n = (int)MotorProtocolo.N(d, "camada", -1);
        if (n < 0 || n > NCamadas) return Erro("camada");
        var L = Camadas[n];
        if (MotorProtocolo.Tem(d, "opacidade")) L.Opacidade = Math.Clamp((float)MotorProtocolo.N(d, "opacidade", 1), 0, 1);
        if (MotorProtocolo.Tem(d, "bypass")) L.Bypass = MotorProtocolo.B(d, "bypass", false);
        // "imagem": ausente fica como estava, null tira a imagem, objeto aponta a memória compartilhada
        bool chave = d.TryGetProperty("imagem", out var im);
        bool imSem = chave && im.ValueKind == JsonValueKind.Null;
        string imErro = "";
        if (chave && im.ValueKind == JsonValueKind.Object)
        {
            L.Mem = Mem(ref L.Mem, im, out imErro);
            // Memory errors return here, after opacity and bypass have already been applied.
            if (imErro != "") return Erro(imErro);
        }
        // Without `clipe`, only opacity and bypass are folded into the last request. A new
        // `imagem` memory is attached but not read into the current clip.
        if (!MotorProtocolo.Tem(d, "clipe"))
        {
            if (L.Ultimo != null)
            {
                L.Ultimo["opacidade"] = L.Opacidade;
                L.Ultimo["bypass"] = L.Bypass;
            }
            return Ok(L, agora);
        }
        string id = MotorProtocolo.S(d, "clipe", "");
        double transSeg = Math.Clamp(MotorProtocolo.N(d, "transicao", 0), 0, 30);
        if (id != (L.Atual?.Id ?? ""))
        {
            ClipeM? novo = null;
            if (id != "")
            {
                novo = new ClipeM { Id = id };
                Configurar(novo, d, true);
                {
                    // The video is checked before the image is read, so a failing video returns
                    // without touching the memory and disposes the unused clip.
                    var erroVideo = ConfigurarVideo(novo, d, true);      // modo vídeo — antes da imagem
                    if (erroVideo != null) { novo.Dispose(); return Erro(erroVideo); }
                }
                // A failed image read is only logged. The clip still goes on air without an image.
                if (!imSem && L.Mem != null)
                {
                    novo.Img = CarregarDe(L.Mem, out imErro);
                    if (novo.Img == null) Log.E($"camada {n}: {imErro}");
                }
            }
            if (transSeg <= 0)
            {
                // A cut drops both the outgoing clip and any fade in progress.
                L.Saindo?.Dispose(); L.Saindo = null;
                L.Atual?.Dispose(); L.Atual = novo;
                L.FusaoS = 0;                    // zera a dissolvência em curso do clipe trocado
            }
            else
            {
                // Starting a new fade disposes the clip that was still fading out, cutting that
                // earlier fade short.
                L.Saindo?.Dispose();
                L.Saindo = L.Atual; L.Atual = novo;
                L.FusaoIni = agora; L.FusaoS = transSeg;
                if (L.Saindo == null && L.Atual == null) L.FusaoS = 0;   // de vazio para vazio não anima
            }
        }
        else if (L.Atual != null)
        {
            // o mesmo clipe: parâmetros e tarja novos; a imagem só é relida se a versão da memória mudou
            Configurar(L.Atual, d, false);
            var erroVideo2 = ConfigurarVideo(L.Atual, d, false);
            if (erroVideo2 != null) return Erro(erroVideo2);
            if (imSem) { L.Atual.Img?.Dispose(); L.Atual.Img = null; }
            else if (d.TryGetProperty("imagem", out _) && L.Mem != null)
            {
                // −1 stands for "no image", so any memory version causes a reload.
                if (L.Mem.Versao != (L.Atual.Img?.Versao ?? -1L))
                {
                    var img = CarregarDe(L.Mem, out imErro);
                    if (img != null) { L.Atual.Img?.Dispose(); L.Atual.Img = img; }
                    else Log.E($"camada {n}: {imErro}");
                }
            }
        }
        // The last request is replaced only when `clipe` was present.
        L.Ultimo = Resumo(d, L);
        return Ok(L, agora);
    }

    /// <summary>
    /// O pedido como chegou, sem <c>t</c>, <c>id</c> e <c>transicao</c>, com a opacidade, o bypass,
    /// o clipe e a imagem (memória e versão) que a camada tem de fato.
    /// </summary>
    private static JsonObject Resumo(JsonElement d, CamadaM L)
    {
        var o = JsonNode.Parse(d.GetRawText())!.AsObject();
        o.Remove("t");
        o.Remove("id");
        o.Remove("transicao");
        o["opacidade"] = L.Opacidade;
        o["bypass"] = L.Bypass;
        // `clipe` is rewritten only if the request had it, and then with the id actually on air.
        if (o.ContainsKey("clipe")) o["clipe"] = L.Atual?.Id ?? "";
        o["imagem"] = L.Atual?.Img == null || L.Mem == null ? null : new JsonObject
        {
            ["mmf"] = L.Mem.Nome,
            ["versao"] = L.Atual.Img.Versao,
        };
        return o;
    }

    private JsonObject Ok(CamadaM L, long agora) => new()
    {
        ["ok"] = true,
        ["camada"] = Estado(L, agora),
    };

    private static JsonObject Erro(string e) => new() { ["ok"] = false, ["erro"] = e };

    /// <summary>A camada como ela está.</summary>
    public JsonObject Estado(CamadaM L, long agora) => new()
    {
        ["camada"] = L.N,
        ["clipe"] = L.Atual?.Id ?? "",
        ["saindo"] = L.Saindo?.Id ?? "",
        ["modo"] = L.Atual?.Modo ?? -1,
        ["fusao"] = Math.Round(L.Fusao(agora), 3),
        ["opacidade"] = L.Opacidade,
        ["bypass"] = L.Bypass,
        ["imagem"] = L.Atual?.Img == null ? null : new JsonObject
        {
            ["w"] = L.Atual.Img.W,
            ["h"] = L.Atual.Img.H,
            ["versao"] = L.Atual.Img.Versao,
        },
        ["tarja"] = L.Atual == null ? null : Math.Round(L.Atual.TarjaAtual, 3),
        ["numeros"] = L.Atual?.Numeros == true ? L.Atual.Origem : null,
        ["video"] = L.Atual?.Video?.EstadoJson(agora, false),   // sem histórico
        ["audio"] = L.Atual is { Modo: 9 } at ? new JsonObject { ["fonte"] = at.AudioFonte, ["atrasoMs"] = at.AudioAtrasoMs, ["efeito"] = true } : null,
    };

    public JsonArray EstadoTodas(long agora)
    {
        var a = new JsonArray();
        // Layer 0, the video, is not included.
        for (int n = 1; n <= NCamadas; n++) a.Add(Estado(Camadas[n], agora));
        return a;
    }

    /// <summary>Estado do vídeo (camada 0); com <paramref name="comHist"/>, o estado da reprodução vem com o histórico.</summary>
    public JsonObject EstadoVideo(long agora, bool comHist = false)
    {
        var o = Estado(Camadas[CamadaVideo], agora);
        if (comHist)
        {
            var rv = Camadas[CamadaVideo].Atual?.Video;
            if (rv != null) o["video"] = rv.EstadoJson(agora, true);
        }
        return o;
    }

    /// <summary>Os últimos pedidos aplicados em cada camada (cópias).</summary>
    public JsonArray Pedidos()
    {
        var a = new JsonArray();
        for (int n = 0; n <= NCamadas; n++) { var u = Camadas[n].Ultimo; if (u != null) a.Add(u.DeepClone()); }
        return a;
    }

    // ---- Caminho da prévia ------------------------------------------------

    /// <summary>
    /// O clipe da prévia de uma camada, sem mexer no ao vivo. Com <c>segue</c>, a prévia passa a
    /// mostrar o ao vivo. A resposta diz se a prévia está pronta (imagem ou vídeo carregados) para o lote.
    /// </summary>
    public JsonObject? Previa(JsonElement d, long agora)
    {
        int n = (int)MotorProtocolo.N(d, "camada", -1);
        if (n < 0 || n > NCamadas) return Erro("camada");
        var L = Prev[n];
        long lote = (long)MotorProtocolo.N(d, "lote", 0);
        if (MotorProtocolo.B(d, "segue", false))
        {
            L.Atual?.Dispose(); L.Atual = null;
            L.Segue = true; L.Lote = lote; L.Pronta = true;
            L.Ultimo = null;
            return new JsonObject { ["ok"] = true, ["previa"] = EstadoPrev(L) };
        }
        // chave ausente ≠ null: ausente fica como estava, null vira preto puro
        bool chave = d.TryGetProperty("imagem", out var imgP);
        bool preto = chave && imgP.ValueKind == JsonValueKind.Null;
        string imErro = "";
        if (chave && imgP.ValueKind == JsonValueKind.Object)
        {
            L.Mem = Mem(ref L.Mem, imgP, out imErro);
            if (imErro != "") return Erro(imErro);
        }
        string clipe = MotorProtocolo.S(d, "clipe", "");
        L.Segue = false;
        if (clipe == "") { L.Atual?.Dispose(); L.Atual = null; }       // sem clipe: a prévia da camada fica vazia
        else
        {
            bool trocou = L.Atual == null || L.Atual.Id != clipe;
            if (trocou) { L.Atual?.Dispose(); L.Atual = new ClipeM { Id = clipe }; }
            // `previa` = true makes a changed preview clip show its band at the target
            // immediately. `tarjaIni` is applied later, in `Trocar`, when it goes live.
            Configurar(L.Atual!, d, trocou, true);
            var erroVideo = ConfigurarVideo(L.Atual!, d, trocou);         // modo vídeo — antes da imagem
            // On a video error the preview goes back to following live but keeps this batch
            // number. `Faltam` therefore reports the layer instead of treating it as ready.
            if (erroVideo != null) { L.Atual!.Dispose(); L.Atual = null; L.Segue = true; L.Lote = lote; return Erro(erroVideo); }
            if (preto) { L.Atual!.Img?.Dispose(); L.Atual.Img = null; }
            else if (L.Mem != null)
            {
                // só relê a memória quando o clipe ou a versão mudou
                if (trocou || L.Mem.Versao != (L.Atual.Img?.Versao ?? -1L))
                {
                    var img = CarregarDe(L.Mem, out imErro);
                    if (img != null) { L.Atual.Img?.Dispose(); L.Atual.Img = img; }
                    else Log.E($"prévia {n}: {imErro}");
                }
            }
        }
        L.Lote = lote;
        // Video clips take their readiness from the playback. Other clips are ready when there is
        // no clip, the request asked for black, there is no memory, or the loaded image version
        // equals the memory's version.
        L.Pronta = L.Atual?.Video is { } rv ? rv.Pronta : (L.Atual == null || preto || L.Mem == null || (L.Atual.Img != null && L.Atual.Img.Versao == L.Mem.Versao));
        L.Ultimo = Resumo(d, L);
        L.Ultimo.Remove("lote");
        L.Ultimo.Remove("segue");
        return new JsonObject { ["ok"] = true, ["previa"] = EstadoPrev(L) };
    }

    /// <summary>
    /// Das camadas do lote, quais ainda não estão prontas na prévia? Tenta carregar a imagem pendente antes de responder.
    /// </summary>
    public List<int> Faltam(JsonElement d)
    {
        long lote = (long)MotorProtocolo.N(d, "lote", -1);
        var faltam = new List<int>();
        if (!d.TryGetProperty("camadas", out var cs) || cs.ValueKind != JsonValueKind.Array)
        { faltam.Add(CamadaVideo); return faltam; }
        foreach (var c in cs.EnumerateArray())
        {
            int n = (int)MotorProtocolo.N(c, "camada", -1);
            // An out-of-range layer number is reported as missing, not skipped.
            if (n < 0 || n > NCamadas) { faltam.Add(n); continue; }
            var P = Prev[n];
            // A preview that follows live, or that was set for another batch, counts as missing. A
            // preview whose video failed in `Previa` is switched back to following, so it is
            // reported here.
            if (P.Segue || P.Lote != lote) { faltam.Add(n); continue; } // a prévia não é deste lote
            if (P.Atual?.Video is { } rv) { P.Pronta = rv.Pronta; if (!P.Pronta) faltam.Add(n); continue; }
            if (!P.Pronta && P.Atual != null && P.Mem != null)
            {
                // A pending image is retried here. It is ready only if the version read matches
                // the memory's current one, because the memory may have been rewritten since.
                var img = CarregarDe(P.Mem, out _);
                if (img != null) { P.Atual.Img?.Dispose(); P.Atual.Img = img; P.Pronta = img.Versao == P.Mem.Versao; }
            }
            if (!P.Pronta) faltam.Add(n);
        }
        return faltam;                                                  // vazia = pode trocar
    }

    /// <summary>
    /// Passa a prévia das camadas do lote para o ao vivo, todas no mesmo quadro, cada uma com a sua
    /// transição; a prévia volta a seguir o ao vivo.
    /// </summary>
    public JsonObject Trocar(JsonElement d, long agora)
    {
        var trocadas = new JsonArray();
        // `camadas` is required here. `GetProperty` throws when it is absent.
        foreach (var c in d.GetProperty("camadas").EnumerateArray())
        {
            // Assumes every entry names a layer in 0..NCamadas, as `Faltam` checks. A missing
            // `camada` means layer 0.
            int n = (int)MotorProtocolo.N(c, "camada", 0);
            var P = Prev[n];
            var L = Camadas[n];
            double transSeg = Math.Clamp(MotorProtocolo.N(c, "transicao", 0), 0, 30);
            // Ownership of the preview clip passes to the live layer. The preview is left empty
            // and following live.
            var novo = P.Atual; P.Atual = null; P.Segue = true;
            // clipe novo: a tarja começa em "tarjaIni" (se houver)
            if (novo != null && novo.Id != (L.Atual?.Id ?? "") && novo.TarjaIni.HasValue) novo.TarjaAtual = novo.TarjaIni.Value;
            (L.Mem, P.Mem) = (P.Mem, L.Mem);                      // a memória da imagem vai junto com o clipe
            if (transSeg <= 0)
            {
                L.Saindo?.Dispose(); L.Saindo = null;
                L.Atual?.Dispose(); L.Atual = novo;
                L.FusaoS = 0;
            }
            else
            {
                L.Saindo?.Dispose();
                L.Saindo = L.Atual; L.Atual = novo;
                L.FusaoIni = agora; L.FusaoS = transSeg;
                if (L.Saindo == null && L.Atual == null) L.FusaoS = 0;   // de vazio para vazio não anima
            }
            // o último pedido da prévia passa a ser o da camada
            var u = P.Ultimo;
            P.Ultimo = null;
            // When the preview had no clip, the live layer is left empty and its last request is
            // cleared too.
            if (u != null && novo != null)
            {
                u["camada"] = n; u["clipe"] = novo.Id;
                u["opacidade"] = L.Opacidade; u["bypass"] = L.Bypass;
                L.Ultimo = u;
            }
            else L.Ultimo = null;
            trocadas.Add(n);
        }
        Log.E($"lote {MotorProtocolo.N(d, "lote", 0)}: trocou as camadas {string.Join(",", trocadas.Select(x => x!.ToString()))} no mesmo quadro");
        return new JsonObject { ["ok"] = true, ["lote"] = MotorProtocolo.N(d, "lote", 0), ["trocadas"] = trocadas, ["qpc"] = agora, ["camadas"] = EstadoTodas(agora) };
    }

    /// <summary>A prévia de uma camada como está.</summary>
    public JsonObject EstadoPrev(CamadaM P) => new()
    {
        ["camada"] = P.N,
        ["segue"] = P.Segue,
        ["clipe"] = P.Atual?.Id ?? "",
        ["lote"] = P.Lote,
        ["pronta"] = P.Pronta,
        ["imagem"] = P.Atual?.Img == null ? null : new JsonObject
        {
            ["w"] = P.Atual.Img.W,
            ["h"] = P.Atual.Img.H,
            ["versao"] = P.Atual.Img.Versao,
        },
    };

    public JsonArray EstadoPrevias()
    {
        var a = new JsonArray();
        for (int n = 1; n <= NCamadas; n++) a.Add(EstadoPrev(Prev[n]));
        return a;
    }

    /// <summary>A prévia do vídeo (camada 0) como está.</summary>
    public JsonObject EstadoPreviaVideo() => EstadoPrev(Prev[CamadaVideo]);

    // ---- Segurança: preto e o logo (uma camada por cima de tudo) ----

    /// <summary>
    /// Protocolo <c>seguranca</c>: <c>imagem</c> (memória compartilhada; <c>null</c> = sem logo),
    /// <c>preto</c> = a tela inteira preta, sem o logo; <c>on</c> liga ou desliga a segurança.
    /// </summary>
    public JsonObject Seguranca(JsonElement d, long agora, long quadro)
    {
        if (d.TryGetProperty("imagem", out var im))
        {
            // Clearing the logo keeps `SegMem`, and a later `CarregarSeguranca` reloads from it
            // only if its version changes.
            if (im.ValueKind == JsonValueKind.Null)
            {
                SegImg?.Dispose(); SegImg = null; SegSemImagem = true;
            }
            else if (im.ValueKind == JsonValueKind.Object)
            {
                SegMem = Mem(ref SegMem, im, out var erroMem);
                // A memory error returns before `preto` and `on` are applied.
                if (erroMem != "") return Erro(erroMem);
                CarregarSeguranca();
            }
        }
        if (MotorProtocolo.Tem(d, "preto")) SegPreto = MotorProtocolo.B(d, "preto", false);
        if (MotorProtocolo.Tem(d, "on"))
        {
            bool on = MotorProtocolo.B(d, "on", false);
            // Timestamps reset only on an actual change. Clearing `SegNoArQpc` lets `Apresentado`
            // stamp the first frame presented with safety on. When safety is turned off, nothing
            // is stamped and `ms` reports −1.
            if (on != SegOn)
            {
                SegOn = on;
                SegPedidoQpc = agora;
                SegNoArQpc = 0;
                SegQuadro = 0;
                Log.E($"segurança {(on ? "LIGADA" : "desligada")} (pedido, quadro {quadro}, qpc {agora})");
            }
        }
        return new JsonObject { ["ok"] = true, ["seguranca"] = EstadoSeg() };
    }

    /// <summary>(Re)carrega o logo da segurança de <c>SegMem</c>, se a versão mudou.</summary>
    public void CarregarSeguranca()
    {
        if (SegMem == null) return;
        if (SegImg != null && SegImg.Versao == SegMem.Versao) return;
        var img = CarregarDe(SegMem, out var erro);
        // A failed read keeps the previous logo.
        if (img != null) { SegImg?.Dispose(); SegImg = img; SegSemImagem = false; }
        else Log.E("segurança: " + erro);
    }

    /// <summary>O estado atual da segurança (momento do pedido e da chegada na tela).</summary>
    public JsonObject EstadoSeg() => new()
    {
        ["on"] = SegOn,
        ["preto"] = SegPreto,
        ["logo"] = SegImg != null,
        ["w"] = SegImg?.W ?? 0,
        ["h"] = SegImg?.H ?? 0,
        ["pedidoQpc"] = SegPedidoQpc,
        ["noArQpc"] = SegNoArQpc,
        ["quadro"] = SegQuadro,
        ["ms"] = SegNoArQpc > 0 && SegPedidoQpc > 0 ? Math.Round((SegNoArQpc - SegPedidoQpc) * 1000.0 / Stopwatch.Frequency, 2) : -1,
    };

    // ---- Trabalho por tique -----------------------------------------------

    private long ultimo = Stopwatch.GetTimestamp();

    private void Atualizar(long agora)
    {
        // The gap is capped at 0.25 s, so a stall moves the band at most 0.25 / 0.7 ≈ 0.36. At 60
        // fps the step is about 0.0238, or about 42 frames from 0 to 1.
        double dt = Math.Min(0.25, (double)(agora - ultimo) / Stopwatch.Frequency);
        ultimo = agora;
        float passo = (float)(dt / 0.7);                 // tarja: 0,7 s de um extremo ao outro
        for (int n = 0; n <= NCamadas; n++)
        {
            AproximarTarja(Camadas[n].Atual, passo); AproximarTarja(Camadas[n].Saindo, passo); AproximarTarja(Prev[n].Atual, passo);
            // The outgoing clip is disposed as soon as its fade completes.
            if (Camadas[n].Saindo != null && Camadas[n].Fusao(agora) >= 1) { Camadas[n].Saindo!.Dispose(); Camadas[n].Saindo = null; }
            if (Camadas[n].FusaoS > 0 && Camadas[n].Fusao(agora) >= 1) Camadas[n].FusaoS = 0;   // dissolvência terminou
        }
        // Videos run before `Som` so the audio sources reflect any clip swap made at the end of a
        // video in this same tick.
        Videos(agora);                                         // decodificação dos vídeos e o fim do vídeo no ar
        Som(agora);                                            // o áudio segue o estado do vídeo
    }

    /// <summary>
    /// Avança os vídeos da camada 0 (no ar, saindo e prévia) e trata o fim do vídeo no ar:
    /// "proximo" troca no mesmo quadro para o vídeo seguinte (se pronto; senão para), "sair" tira o clipe.
    /// </summary>
    private void Videos(long agora)
    {
        // The library tick runs before the layer's videos are updated.
        Bib.Tique(g.Device, g.Ctx, agora);
        var L = Camadas[CamadaVideo];
        foreach (var c in new[] { L.Atual, L.Saindo })
        {
            var v = c?.Video;
            if (v == null) continue;
            // Playback starts on the first tick that it is ready. The preview video below is
            // updated but never started here.
            if (!v.NoAr && v.Pronta) v.Iniciar(agora);
            v.Atualizar(g.Device, g.Ctx, agora);
        }
        Prev[CamadaVideo].Atual?.Video?.Atualizar(g.Device, g.Ctx, agora);
        var atual = L.Atual;
        var rv = atual?.Video;
        // `FimAvisado` makes the end of a video handled only once per playback.
        if (atual == null || rv == null || !rv.Terminou || rv.FimAvisado) return;
        rv.FimAvisado = true;
        string acao = rv.Cfg.AoTerminar;
        if (acao == "proximo")
        {
            var prox = rv.Cfg.Proximo != "" ? Bib.Reproducao(rv.Cfg.Proximo, new VideoCfg()) : null;
            if (prox != null && prox.Pronta)
            {
                // The new clip reuses the parameters of the one that ended.
                var novo = new ClipeM { Id = "video:" + prox.F.Id, P = atual.P, VideoId = prox.F.Id, Video = prox };
                // The next video starts no later than now, from the earlier of now and the end
                // timestamp of the one that finished.
                prox.IniciarEm(Math.Min(agora, rv.QpcDoFim));
                // Updated in the same tick, before `Desenhar` draws, so the next video has a frame
                // in this same frame.
                prox.Atualizar(g.Device, g.Ctx, agora);
                L.Saindo?.Dispose(); L.Saindo = null;
                L.Atual = novo;
                L.FusaoS = 0;
                atual.Dispose();
                if (L.Ultimo != null)
                {
                    L.Ultimo["clipe"] = novo.Id;
                    L.Ultimo["video"] = new JsonObject { ["id"] = prox.F.Id };
                }
                Log.E($"vídeo: fim de {rv.F.Id} → próximo {prox.F.Id} no mesmo quadro");
                FimVideo?.Invoke(CamadaVideo, rv.F.Id, "proximo:" + prox.F.Id);
                return;
            }
            // A next video that is not ready is disposed and handled as "parar", which leaves the
            // finished clip on screen.
            prox?.Dispose();
            acao = "parar";
        }
        // Only "sair" removes the clip. Other actions keep it in place, and "preto" is handled
        // when drawing.
        if (acao == "sair")
        {
            L.Saindo?.Dispose(); L.Saindo = null;
            L.Atual = null;
            L.FusaoS = 0;
            L.Ultimo = null;
            atual.Dispose();
        }
        Log.E($"vídeo: fim de {rv.F.Id} ({acao})");
        FimVideo?.Invoke(CamadaVideo, rv.F.Id, acao);
    }

    /// <summary>
    /// O áudio segue o vídeo do ao vivo: o que está no ar (papel 1 durante a fusão, senão 0), o que
    /// está saindo (papel 2) e o da prévia, quando não é o mesmo nem já está no ar. Só publica quando
    /// o conjunto de fontes ou a segurança mudou.
    /// </summary>
    private void Som(long agora)
    {
        if (PublicarAudio == null) return;                     // sem destino para o áudio
        var L = Camadas[CamadaVideo];
        var atual = L.Atual?.Video?.Mix;
        var saindo = L.Saindo?.Video?.Mix;
        bool fundindo = L.Saindo != null && L.FusaoS > 0;
        if (atual != null) { atual.FusIni = L.FusaoIni; atual.FusS = L.FusaoS; atual.Papel = fundindo ? 1 : 0; atual.Previa = false; }
        if (saindo != null && !ReferenceEquals(saindo, atual)) { saindo.FusIni = L.FusaoIni; saindo.FusS = L.FusaoS; saindo.Papel = 2; saindo.Previa = false; }
        var pv = Prev[CamadaVideo].Atual?.Video;
        var previa = pv?.Mix;
        // The preview source is dropped when it is the same object as the live or outgoing one, or
        // when its video is already on air. This keeps one source from being published twice.
        if (previa != null && (ReferenceEquals(previa, atual) || ReferenceEquals(previa, saindo) || pv!.NoAr)) previa = null;
        // Preview audio starts only on the first tick that this source becomes the preview. The
        // live and outgoing paths above reset `Previa` to false, so a source that leaves the air
        // and comes back to the preview starts again.
        if (previa != null && !previa.Previa) { previa.T0Previa = agora; previa.Previa = true; pv!.TocarAudioPrevia(); }
        // Deduplication happens only after both sources have been tagged. When live and outgoing
        // are the same object, it keeps the live role.
        if (ReferenceEquals(saindo, atual)) saindo = null;
        int n = (atual != null ? 1 : 0) + (saindo != null ? 1 : 0) + (previa != null ? 1 : 0);
        var ult = somUlt; int it = 0;
        // The length check comes first, so the `ult[it++]` reads below only run when `ult` has
        // exactly `n` slots and cannot go out of range. The comparison order (live, outgoing,
        // preview) must match the order `novo` is filled in below.
        bool mudou = segUlt != SegOn || ult.Length != n
            || (atual != null && ReferenceEquals(ult[it++], atual) == false)
            || (saindo != null && ReferenceEquals(ult[it++], saindo) == false)
            || (previa != null && ReferenceEquals(ult[it++], previa) == false);
        if (!mudou) return;                                    // nada mudou: não republica
        var novo = new FonteMix[n]; int j = 0;
        if (atual != null) novo[j++] = atual;
        if (saindo != null) novo[j++] = saindo;
        if (previa != null) novo[j++] = previa;
        somUlt = novo; segUlt = SegOn;
        PublicarAudio(novo, SegOn);
    }

    /// <summary>
    /// O atlas DirectWrite dos números para a fonte e o aspecto do clipe, com as dimensões e a origem.
    /// Guardado num cache (esvaziado ao chegar a 6 entradas); null = a fonte falhou → 7 segmentos.
    /// </summary>
    private (ID3D11ShaderResourceView Srv, int W, int H, string Origem)? Atlas(ClipeM c)
    {
        // Aspects that agree to three decimals share an atlas. For example, 0.6184 and 0.6176 both
        // key as "…|0.618". The invariant culture keeps the decimal point the same on every system
        // locale.
        string chave = c.Fonte + "|" + Math.Round(c.Aspecto, 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!atlas.TryGetValue(chave, out var a))
        {
            // At 6 entries the whole cache is emptied, not just one entry. Each view is disposed
            // before its texture.
            if (atlas.Count >= 6)
            { foreach (var v in atlas.Values) { v?.Item2.Dispose(); v?.Item1.Dispose(); } atlas.Clear(); }
            var dw = Texto.Atlas(g.Device, g.Ctx, c.Fonte, c.Aspecto);
            a = dw is { } t ? (t.Item1, t.Item2, (int)t.Item1.Description.Width, (int)t.Item1.Description.Height, t.Item3) : null;
            // A failed font is stored as null, so it is not retried until the cache is emptied.
            atlas[chave] = a;
            if (dw is {} ds) Log.E($"números: atlas DirectWrite \"{ds.Item3}\" ({a!.Value.w}×{a.Value.h})");
        }
        return a is { } v2 ? (v2.Item2, v2.w, v2.h, v2.origem) : null;
    }

    private unsafe void Cb(in CamadaCb dados)
    {
        // `WriteDiscard` rewrites the whole buffer, so every call must supply every field the next
        // draw reads.
        var mapa = g.Ctx.Map(cb, 0, MapMode.WriteDiscard, 0);
        Unsafe.Write(mapa.DataPointer.ToPointer(), dados);
        g.Ctx.Unmap(cb, 0);
    }

    /// <summary>Desenha um clipe (com o peso dele) no destino. <paramref name="agoraDia"/>: segundos do dia (relógio, contagem e pisca).</summary>
    private void Clipe(ClipeM c, float peso, ID3D11RenderTargetView alvo, ID3D11BlendState mistura, int W, int H, double agoraDia)
    {
        // `P` is the `CamadaCb` struct, so this is a copy. Per-draw fields never stick to the
        // clip.
        var dados = c.P;
        dados.RX = W; dados.RY = H;
        dados.Peso = peso;
        dados.Agora = (float)agoraDia;
        dados.Tarja = c.TarjaAtual;
        dados.TemImg = c.Img != null ? 1 : 0;
        // A size of 1 when there is no image keeps the shader's image-size divisions away from
        // zero.
        dados.IX = c.Img?.W ?? 1;
        dados.IY = c.Img?.H ?? 1;
        var vd = c.Video;
        if (vd != null)
        {
            // A video that ended with "preto" keeps its clip but draws no picture.
            bool preto = vd.Terminou && vd.Cfg.AoTerminar == "preto";   // terminado com "preto": não desenha o quadro
            dados.TemImg = vd.Pronta && vd.Srv0 is not null && !preto ? 1 : 0;
            dados.IX = vd.F.W; dados.IY = vd.F.H;
            // Format 100 is drawn with the shader's format-0 path.
            dados.VFmt = vd.F.Formato == 100 ? 0 : vd.F.Formato;
            // The shader multiplies texture coordinates by these ratios. With W = 1080 and Lc =
            // 1088, sampling stops at about 0.9926 of the texture width.
            dados.VUs = (float)vd.F.W / vd.F.Lc; dados.VVs = (float)vd.F.H / vd.F.Ac;
            // 128/255 ≈ 0.502 is subtracted from the Co and Cg samples before the YCoCg
            // conversion.
            dados.VBias = 128 / 255f;
        }
        ID3D11ShaderResourceView? srvNum = null;
        if (c.Numeros)
        {
            // o atlas do DirectWrite; FX=0 sinaliza "desenha 7 segmentos"
            var at = Atlas(c);
            if (at is { } a)
            {
                srvNum = a.Srv;
                // The shader treats a width of 24 or more as an atlas of 12 glyph cells across.
                // The glyph aspect is (FX / 12) / FY, and 0 selects the seven-segment digits.
                dados.FX = a.W; dados.FY = a.H;
                c.Origem = "directwrite:" + a.Origem;
            }
            else
            {
                dados.FX = 0; dados.FY = 0;
                c.Origem = "7 segmentos";
            }
        }
        Cb(dados);
        var ctx = g.Ctx;
        ctx.OMSetRenderTargets(alvo);
        ctx.RSSetViewport(0, 0, W, H);
        ctx.OMSetBlendState(mistura);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(vs);
        ctx.PSSetShader(psCamada);
        ctx.PSSetConstantBuffer(0, cb);
        ctx.PSSetSampler(0, linear);
        // Slot 0 takes the video's first plane or the image. Slot 2 takes the second plane, which
        // the shader reads only for video formats 2 and up.
        ctx.PSSetShaderResource(0, vd != null ? vd.Srv0! : c.Img?.Srv);
        ctx.PSSetShaderResource(1, srvNum);
        ctx.PSSetShaderResource(2, vd != null ? vd.Srv1 : null);
        // No vertex buffer is used: the vertex shader builds one triangle covering the screen from
        // `SV_VertexID` (uv 0→(0,0), 1→(2,0), 2→(0,2)).
        ctx.Draw(3, 0);
        // Inputs are unbound after each draw so the same textures, such as a scratch texture, can
        // be bound as render targets in the next pass.
        ctx.PSSetShaderResource(0, null!);
        ctx.PSSetShaderResource(1, null!);
        ctx.PSSetShaderResource(2, null!);
    }

    /// <summary>Rascunho de fusão <paramref name="k"/> (0 ao vivo, 1 prévia) — recriado só se o destino mudou de tamanho.</summary>
    private void Rascunho(int k, int W, int H)
    {
        // Live and preview use separate scratch textures, so different target sizes do not force a
        // rebuild every frame.
        if (rasc[k] != null && rascW[k] == W && rascH[k] == H) return;
        rascSrv[k]?.Dispose(); rascRtv[k]?.Dispose(); rasc[k]?.Dispose();
        rasc[k] = g.Device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)W, (uint)H,
            1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
        rascRtv[k] = g.Device.CreateRenderTargetView(rasc[k]!);
        rascSrv[k] = g.Device.CreateShaderResourceView(rasc[k]!);
        rascW[k] = W; rascH[k] = H;
    }

    /// <summary>
    /// Desenha uma camada: com os dois clipes visíveis, a dissolvência vai somada no rascunho
    /// <paramref name="k"/> e o rascunho entra na composição com a opacidade; com um só, ele vai direto.
    /// </summary>
    private void DesenharCamada(ClipeM? atual, ClipeM? saindo, float f, bool fundindo, float opac, ID3D11RenderTargetView comp, int W, int H, double dia, int k)
    {
        // The weights always add up to 1 while both clips exist. For example, at f = 0.25 the
        // incoming clip gets 0.25 and the outgoing one 0.75. With no fade in progress, the
        // incoming clip is drawn at full weight.
        float a = atual != null ? (fundindo ? f : 1f) : 0f;           // peso do clipe que chega
        float b = saindo != null ? 1f - f : 0f;                        // peso do que está saindo
        // Both clips are summed additively into the scratch texture and composited once with the
        // opacity. Drawing each straight onto the composition with "over" would leave coverage a +
        // b(1 − a), which is 0.75 at the midpoint of a fade (0.5 + 0.5 · 0.5), so lower layers
        // would show through. The additive sum keeps it at 1.
        if (atual != null && saindo != null && a > 0.0005f && b > 0.0005f)
        {
            Rascunho(k, W, H);
            // Cleared to transparent so the additive sum starts from zero.
            g.Ctx.ClearRenderTargetView(rascRtv[k]!, new Vortice.Mathematics.Color4(0, 0, 0, 0));
            Clipe(saindo, b, rascRtv[k]!, soma, W, H, dia);
            Clipe(atual, a, rascRtv[k]!, soma, W, H, dia);
            // The compose shader reads only the size and `peso` (the layer opacity).
            Cb(new CamadaCb { RX = W, RY = H, Peso = opac });
            var ctx = g.Ctx;
            ctx.OMSetRenderTargets(comp);
            ctx.RSSetViewport(0, 0, W, H);
            ctx.OMSetBlendState(over);
            ctx.VSSetShader(vs); ctx.PSSetShader(psCompor); ctx.PSSetConstantBuffer(0, cb); ctx.PSSetSampler(0, linear);
            ctx.PSSetShaderResource(0, rascSrv[k]);
            ctx.Draw(3, 0);
            ctx.PSSetShaderResource(0, null!);
        }
        else
        {
            if (atual != null && a > 0.0005f) Clipe(atual, a * opac, comp, over, W, H, dia);
            else if (saindo != null && b > 0.0005f) Clipe(saindo, b * opac, comp, over, W, H, dia);
        }
    }

    /// <summary>
    /// Compõe em <paramref name="comp"/>: as camadas do ao vivo, da 0 para cima (só se
    /// <paramref name="camadas"/>), e por cima a segurança — preto com o logo no centro, ou só preto.
    /// </summary>
    public void Desenhar(ID3D11RenderTargetView comp, int W, int H, long agora, bool camadas)
    {
        // Tick work (bands, fades, videos, audio) runs once per drawn frame, before anything is
        // drawn.
        Atualizar(agora);
        // Local time of day in seconds drives the clock, countdowns and blinking.
        double dia = DateTime.Now.TimeOfDay.TotalSeconds;
        if (camadas)
        {
            for (int n = 0; n <= NCamadas; n++)
            {
                var L = Camadas[n];
                if (L.Vazia || L.Bypass || L.Opacidade <= 0) continue;
                // Every live layer reuses scratch 0. This works because each one is composited
                // before the next begins.
                DesenharCamada(L.Atual, L.Saindo, (float)L.Fusao(agora), L.FusaoS > 0, L.Opacidade, comp, W, H, dia, 0);
            }
        }
        if (SegOn)
        {
            CamadaCb cbSeg = default;
            cbSeg.RX = W; cbSeg.RY = H; cbSeg.Peso = 1.0f;
            cbSeg.TemImg = SegImg != null && !SegPreto ? 1 : 0;
            cbSeg.IX = SegImg?.W ?? 1; cbSeg.IY = SegImg?.H ?? 1;
            Cb(cbSeg);
            var ctx = g.Ctx;
            ctx.OMSetRenderTargets(comp);
            ctx.RSSetViewport(0, 0, W, H);
            // A null blend state replaces: safety mode writes opaque black (or the logo on black)
            // over everything.
            ctx.OMSetBlendState(null!);                               // (substitui)
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(vs); ctx.PSSetShader(psSeg); ctx.PSSetConstantBuffer(0, cb); ctx.PSSetSampler(0, linear);
            ctx.PSSetShaderResource(0, SegImg?.Srv);
            ctx.Draw(3, 0);
            ctx.PSSetShaderResource(0, null!);
        }
        // The blend state is reset so later passes start from replace.
        g.Ctx.OMSetBlendState(null!);
    }

    /// <summary>O quadro foi apresentado: marca quando a segurança chegou na tela.</summary>
    public void Apresentado(long quadro)
    {
        // Only the first presented frame after safety turns on is stamped.
        if (SegOn && SegNoArQpc == 0)
        {
            SegNoArQpc = Stopwatch.GetTimestamp(); SegQuadro = quadro;
            Log.E($"segurança no ar no quadro {quadro}: {(SegNoArQpc - SegPedidoQpc) * 1000.0 / Stopwatch.Frequency:0.0} ms depois do pedido (qpc {SegNoArQpc})");
        }
    }

    /// <summary>
    /// A miniatura da composição e a prévia, cada uma a cada <see cref="MiniCada"/> quadros (alternadas),
    /// entregues na memória compartilhada quando cabem nela.
    /// </summary>
    public void Miniatura(ID3D11ShaderResourceView comp, int W, int H, long quadro, long agora)
    {
        if (mini.Mem != null && quadro % MiniCada == 0)
        {
            var (w, h) = TamMini(W, H);
            // 4 bytes per pixel. For example, 480×270 needs 518,400 bytes, and a memory too small
            // for it is skipped silently.
            if ((long)w * h * 4 <= mini.Mem.Capacidade)
            {
                mini.Garantir(g.Device, w, h);
                Reduzir(comp, W, H, mini);
                mini.Entregar(g.Ctx, 0);
            }
        }
        // With `MiniCada` = 5, the thumbnail goes out on frames 0, 5, 10… and the preview on 2, 7,
        // 12…. With 1 they share every frame.
        if (prev.Mem != null && quadro % MiniCada == MiniCada / 2)
        {
            var (w, h) = TamMini(W, H);
            if ((long)w * h * 4 <= prev.Mem.Capacidade)
            {
                prev.Garantir(g.Device, w, h);
                DesenharPrevia(prev.Rtv!, w, h, agora);
                prev.Entregar(g.Ctx, 8);
            }
        }
    }

    /// <summary>Tamanho da miniatura: no máximo <paramref name="lado"/> em cada dimensão, com a proporção do destino (mínimo 16).</summary>
    public static (int W, int H) TamMini(int W, int H, int lado = 480)
    {
        // For example, 1920×1080 gives 480×270, while 1080×1920 first gives 480×853 and is then
        // capped to 270×480. Neither side goes below 16.
        int w = Math.Min(lado, W), h = (int)Math.Round((double)w * H / W);
        if (h > lado) { h = lado; w = (int)Math.Round((double)h * W / H); }
        return (Math.Max(16, w), Math.Max(16, h));
    }

    /// <summary>Reduz o composto no retrato (média de 4×4 amostras da área de cada pixel).</summary>
    private void Reduzir(ID3D11ShaderResourceView comp, int W, int H, Retrato r)
    {
        var ctx = g.Ctx;
        Cb(new CamadaCb { RX = r.W, RY = r.H, IX = W, IY = H, Peso = 1 });
        ctx.OMSetRenderTargets(r.Rtv!);
        ctx.RSSetViewport(0, 0, r.W, r.H);
        ctx.OMSetBlendState(null!);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(vs); ctx.PSSetShader(psReduz); ctx.PSSetConstantBuffer(0, cb); ctx.PSSetSampler(0, linear);
        ctx.PSSetShaderResource(0, comp);
        ctx.Draw(3, 0);
        ctx.PSSetShaderResource(0, null!);
    }

    /// <summary>A prévia: cada camada mostra o ao vivo (se segue) ou o clipe da prévia, com a opacidade do ao vivo.</summary>
    public void DesenharPrevia(ID3D11RenderTargetView alvo, int W, int H, long agora)
    {
        double dia = DateTime.Now.TimeOfDay.TotalSeconds;           // igual ao do ao vivo
        g.Ctx.ClearRenderTargetView(alvo, new Vortice.Mathematics.Color4(0, 0, 0, 1));
        for (int n = 0; n <= NCamadas; n++)
        {
            var L = Camadas[n];
            var P = Prev[n];
            // The live layer's bypass and opacity also govern the preview.
            if (L.Bypass || L.Opacidade <= 0) continue;          // desativada não aparece na prévia
            if (P.Segue)
            {
                // The preview uses scratch 1 so it does not disturb live scratch 0.
                if (!L.Vazia) DesenharCamada(L.Atual, L.Saindo, (float)L.Fusao(agora), L.FusaoS > 0, L.Opacidade, alvo, W, H, dia, 1);
            }
            else if (P.Atual != null)
                Clipe(P.Atual, L.Opacidade, alvo, over, W, H, dia);
        }
        g.Ctx.OMSetBlendState(null!);
    }

    /// <summary>Uma foto da composição reduzida para <paramref name="w"/>×<paramref name="h"/>, lida na hora.</summary>
    public byte[] Foto(ID3D11ShaderResourceView comp, int W, int H, int w, int h)
    {
        foto.Garantir(g.Device, w, h);
        Reduzir(comp, W, H, foto);
        return foto.LerJa(g.Ctx);
    }

    /// <summary>
    /// A miniatura de um vídeo: o pronto da biblioteca ou, senão, o que está no ar com esse id.
    /// null = o vídeo não está pronto.
    /// </summary>
    public byte[]? MiniaturaVideo(string id, int w, int h)
    {
        // A ready video in the library comes first. Otherwise the live layer-0 video with this id
        // is used.
        VideoM? rv = Bib.Prontos.TryGetValue(id, out var por) && por.Pronta ? por
                   : Camadas[CamadaVideo].Atual?.Video is { } at && at.F.Id == id && at.Pronta ? at : null;
        if (rv == null) return null;
        vmini.Garantir(g.Device, w, h);
        g.Ctx.ClearRenderTargetView(vmini.Rtv!, new Vortice.Mathematics.Color4(0, 0, 0, 1));
        var clipe = new ClipeM { Id = "mini" };
        var dados = clipe.P; dados.Modo = 9; clipe.P = dados;
        clipe.Video = rv;
        try { Clipe(clipe, 1.0f, vmini.Rtv!, over, w, h, 0); }
        finally { clipe.Video = null; }                                    // o vídeo não é deste clipe temporário
        g.Ctx.OMSetBlendState(null!);
        return vmini.LerJa(g.Ctx);
    }

    /// <summary>Alguma camada está em dissolvência?</summary>
    public bool Fundindo(long agora)
    {
        for (int n = 0; n <= NCamadas; n++)
        { var L = Camadas[n]; if (L.Saindo != null && L.Fusao(agora) < 1) return true; }
        return false;
    }

    /// <summary>Desliga a miniatura.</summary>
    public void SemMiniatura() => mini.Dispose();

    /// <summary>Desliga a prévia e solta os clipes dela.</summary>
    public void SemPrevia()
    {
        prev.Dispose();
        for (int n = 0; n <= NCamadas; n++)
        {
            var P = Prev[n];
            P.Atual?.Dispose(); P.Atual = null; P.Segue = true;
        }
    }

    public void Dispose()
    {
        for (int n = 0; n <= NCamadas; n++) Camadas[n]?.Dispose();   // antes do Bib.LiberarGpu(): os clipes soltam as fontes
        foreach (var e in atlas.Values) { e?.Item2.Dispose(); e?.Item1.Dispose(); }
        atlas.Clear();
        for (int n = 0; n <= NCamadas; n++) Prev[n]?.Dispose();
        Bib.LiberarGpu();
        SegImg?.Dispose(); SegMem?.Dispose();
        SemMiniatura(); prev.Dispose(); foto.Dispose(); vmini.Dispose();
        for (int k = 0; k < 2; k++) { rascSrv[k]?.Dispose(); rascRtv[k]?.Dispose(); rasc[k]?.Dispose(); }
        cb.Dispose(); over.Dispose(); soma.Dispose(); linear.Dispose();
        psCamada.Dispose(); psCompor.Dispose(); psSeg.Dispose(); psReduz.Dispose(); vs.Dispose();
    }

    internal static void AproximarTarja(ClipeM? c, float passo)
    {
        // Moves toward the target by at most `passo` and never overshoots it.
        if (c != null && c.TarjaAtual != c.TarjaAlvo)
            c.TarjaAtual = c.TarjaAlvo > c.TarjaAtual
                ? Math.Min(c.TarjaAlvo, c.TarjaAtual + passo)
                : Math.Max(c.TarjaAlvo, c.TarjaAtual - passo);
    }

    /// <summary>Os 5 shaders compilados em paralelo, uma vez só.</summary>
    private static Task<byte[][]>? pre;

    public static void Precompilar()
    {
        // `AsOrdered` keeps the results in list order. The constructor takes index 0 as the vertex
        // shader and 1–4 as camada, compor, seguranca and reduz.
        pre ??= Task.Run(() => new (string Nome, string Alvo)[]
        {
            ("vs", "vs_5_0"), ("camada", "ps_5_0"), ("compor", "ps_5_0"), ("seguranca", "ps_5_0"), ("reduz", "ps_5_0"),
        }.AsParallel().AsOrdered().Select(x => Compiler.Compile(Hlsl, x.Nome, "camadas.hlsl", x.Alvo).ToArray()).ToArray());
    }

    // ---- Shaders -----------------------------------------------------------
    //
    // Coordenadas de ISF: (0,0) embaixo à esquerda.

    private const string Hlsl = @"Texture2D img : register(t0);
Texture2D fonte : register(t1);
Texture2D img2 : register(t2);
SamplerState sl : register(s0);
cbuffer C : register(b0) {
  float2 R; float2 isz; float2 fsz; float agoraS; float peso;
  float modoF, pausadoF, comSegundosF, cantoF;
  float alvo, restante, aviso, tarja;
  float4 cor, corAviso, corFim, fundo;
  float numY, numAltura, tamanho, margem;
  float colunas, quadros, troca, temImg;
  float vfmt, vus, vvs, vbias;
};
struct V { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
V vs(uint id : SV_VertexID)
{
    float2 t = float2((id << 1) & 2, id & 2);
    V o; o.pos = float4(t.x * 2 - 1, 1 - t.y * 2, 0, 1); o.uv = t; return o;
}
// ---- patch ""DorveFen Evento"" (DorveFenEvento.fs) em HLSL: coordenadas do ISF, (0,0) embaixo à esquerda ----
float agora() { return agoraS; }
float faltam() { float d = alvo - agora(); if (d < -43200.0) d += 86400.0; if (d > 43200.0) d -= 86400.0; return d; }
float4 over(float4 base, float4 top) { return top + base * (1.0 - top.a); }
float4 pm(float4 c) { return float4(c.rgb * c.a, c.a); }
float4 px_img(float2 uv) { return img.SampleLevel(sl, float2(uv.x, 1.0 - uv.y), 0); }
float4 amostra(float2 uv) { if (temImg < 0.5 || uv.x < 0.0 || uv.y < 0.0 || uv.x > 1.0 || uv.y > 1.0) return 0; return pm(px_img(uv)); }
static float horas, minutos, segundos; static bool neg, mostraH, h2, mostraS;
float glifo(float i) {
  float k = 0.0;
  if (neg) { if (i == k) return 11.0; k += 1.0; }
  if (mostraH) {
    if (h2) { if (i == k) return floor(horas / 10.0); k += 1.0; }
    if (i == k) return fmod(horas, 10.0); k += 1.0;
    if (i == k) return 10.0; k += 1.0;
  }
  if (i == k) return floor(minutos / 10.0); k += 1.0;
  if (i == k) return fmod(minutos, 10.0); k += 1.0;
  if (mostraS) {
    if (i == k) return 10.0; k += 1.0;
    if (i == k) return floor(segundos / 10.0); k += 1.0;
    if (i == k) return fmod(segundos, 10.0); k += 1.0;
  }
  return -1.0;
}
float avanco(float g) { return g == 10.0 ? 0.5 : 1.0; }
float seg(float2 p, float2 a, float2 b, float r) { float2 pa = p - a, ba = b - a; float h = saturate(dot(pa, ba) / dot(ba, ba)); return length(pa - ba * h) - r; }
float seteSeg(float g, float2 p) {
  p = (p - 0.5); p.x *= 0.62;
  float r = 0.055, w = 0.19, h = 0.40, d = 1e5;
  if (g == 10.0) return min(length(p - float2(0.0, 0.17)), length(p - float2(0.0, -0.17))) - 0.07;
  if (g == 11.0) return seg(p, float2(-w, 0.0), float2(w, 0.0), r);
  float n = g;
  bool A = n != 1.0 && n != 4.0, B = n != 5.0 && n != 6.0, C = n != 2.0, D = n != 1.0 && n != 4.0 && n != 7.0;
  bool E = n == 0.0 || n == 2.0 || n == 6.0 || n == 8.0, F = n != 1.0 && n != 2.0 && n != 3.0 && n != 7.0, G = n != 0.0 && n != 1.0 && n != 7.0;
  float gap = 0.03;
  if (A) d = min(d, seg(p, float2(-w + gap, h), float2(w - gap, h), r));
  if (B) d = min(d, seg(p, float2(w, h - gap), float2(w, gap), r));
  if (C) d = min(d, seg(p, float2(w, -gap), float2(w, -h + gap), r));
  if (D) d = min(d, seg(p, float2(-w + gap, -h), float2(w - gap, -h), r));
  if (E) d = min(d, seg(p, float2(-w, -gap), float2(-w, -h + gap), r));
  if (F) d = min(d, seg(p, float2(-w, h - gap), float2(-w, gap), r));
  if (G) d = min(d, seg(p, float2(-w + gap, 0.0), float2(w - gap, 0.0), r));
  return d;
}
float numeros(float2 px) {
  bool atlas = fsz.x >= 24.0;
  float aspecto = atlas ? (fsz.x / 12.0) / fsz.y : 0.62;
  float gh = numAltura * R.y;
  if (gh < 1.0) return 0.0;
  float cw = gh * aspecto, total = 0.0;
  [loop] for (int i = 0; i < 10; i++) { float g = glifo((float)i); if (g < 0.0) break; total += avanco(g); }
  float x0 = 0.5 * R.x - 0.5 * total * cw, y0 = numY * R.y - 0.5 * gh;
  float lx = (px.x - x0) / cw, ly = (px.y - y0) / gh;
  if (ly < 0.0 || ly > 1.0 || lx < 0.0 || lx > total) return 0.0;
  float acc = 0.0;
  [loop] for (int j = 0; j < 10; j++) {
    float g = glifo((float)j); if (g < 0.0) break;
    float a = avanco(g);
    if (lx < acc + a) {
      float u = (lx - acc) / a;
      if (atlas) { float uc = a < 1.0 ? 0.25 + 0.5 * u : u; return fonte.SampleLevel(sl, float2((g + uc) / 12.0, 1.0 - ly), 0).a; }
      float2 p = float2(a < 1.0 ? 0.25 + 0.5 * u : u, ly);
      float d = seteSeg(g, p), aa = 1.5 / gh;
      return 1.0 - smoothstep(-aa, aa, d);
    }
    acc += a;
  }
  return 0.0;
}
void tempo(float t, bool relogio) {
  neg = t < 0.0; float a = abs(t);
  horas = floor(a / 3600.0); minutos = floor(fmod(a, 3600.0) / 60.0); segundos = floor(fmod(a, 60.0));
  if (relogio) { mostraH = true; h2 = true; mostraS = comSegundosF > 0.5; }
  else { mostraH = horas > 0.0; h2 = horas >= 10.0; mostraS = true; }
}
float4 noCanto(float2 px) {
  float2 is2 = max(isz, 1.0);
  float bh = tamanho * R.y, bw = bh * is2.x / is2.y, m = margem * R.y;
  if (bw > R.x - 2.0 * m) { bw = R.x - 2.0 * m; bh = bw * is2.y / is2.x; }
  int canto = (int)(cantoF + 0.5); float2 o;
  if (canto == 0) o = float2(m, R.y - m - bh);
  else if (canto == 1) o = float2(R.x - m - bw, R.y - m - bh);
  else if (canto == 2) o = float2(m, m);
  else if (canto == 3) o = float2(R.x - m - bw, m);
  else o = 0.5 * (R - float2(bw, bh));
  return amostra((px - o) / float2(bw, bh));
}
float4 inteira(float2 uv) {
  float2 is2 = max(isz, 1.0); float s = min(R.x / is2.x, R.y / is2.y);
  float2 d = is2 * s, o = 0.5 * (R - d);
  return amostra((uv * R - o) / d);
}
// vídeo DXV (blocos BC na placa): cabe inteiro na composição, sem distorcer; HQ = YCoCg (Y/alfa + Co/Cg ½)
float3 ycocg(float y, float2 cc) { float co = cc.x - vbias, cg = cc.y - vbias; return saturate(float3(y + co - cg, y + cg, y - co - cg)); }
float4 video(float2 uv) {
  if (temImg < 0.5) return 0;
  float2 is2 = max(isz, 1.0); float s = min(R.x / is2.x, R.y / is2.y);
  float2 d = is2 * s, o = 0.5 * (R - d), q = (uv * R - o) / d;
  if (q.x < 0.0 || q.y < 0.0 || q.x > 1.0 || q.y > 1.0) return 0;
  float2 t = float2(q.x, 1.0 - q.y) * float2(vus, vvs);
  float4 a = img.SampleLevel(sl, t, 0);
  int f = (int)(vfmt + 0.5);
  if (f == 0) return float4(a.rgb, 1);
  if (f == 1) return a; // DXV com alfa: já pré-multiplicado
  float2 cc = img2.SampleLevel(sl, t, 0).rg;
  if (f == 2) return float4(ycocg(a.r, cc), 1);
  float al = a.g; return float4(ycocg(a.r, cc) * al, al);
}
float4 camada(V i) : SV_Target
{
  float2 px = float2(i.pos.x, R.y - i.pos.y), uv = px / R;
  int modo = (int)(modoF + 0.5);
  float4 bg = pm(fundo), c = 0;
  if (modo == 0 || modo == 1 || modo == 8) {
    float rem = (modo == 0 && pausadoF > 0.5) ? restante : faltam();
    if (modo != 0) rem = max(rem, 0.0);
    float t = rem > 0.0 ? ceil(rem - 0.0005) : -floor(-rem + 0.0005);
    tempo(t, false);
    if (t == 0.0) neg = false;
    float4 k = cor; bool pisca = false;
    if (modo == 0) { if (rem <= 0.0) { k = corFim; pisca = pausadoF < 0.5; } else if (rem <= aviso) k = corAviso; }
    c = over(bg, modo == 8 ? inteira(uv) : amostra(uv));
    float v = numeros(px);
    if (pisca && frac(agora()) >= 0.5) v *= 0.15;
    c = over(c, pm(float4(k.rgb, k.a * v)));
  }
  else if (modo == 2) { tempo(floor(agora()), true); c = over(over(bg, amostra(uv)), pm(float4(cor.rgb, cor.a * numeros(px)))); }
  else if (modo == 3) {
    float v = smoothstep(0.0, 1.0, saturate(tarja));
    float4 s = amostra(float2(uv.x, uv.y + (1.0 - v) * 0.12));
    float wipe = smoothstep(uv.x - 0.08, uv.x, v * 1.1);
    c = s * v * wipe;
  }
  else if (modo == 4 || modo == 5) c = noCanto(px);
  else if (modo == 6) {
    float n = max(1.0, floor(quadros + 0.5)), cols = max(1.0, floor(colunas + 0.5)), rows = ceil(n / cols);
    float t = agora() / max(troca, 0.001), idx = fmod(floor(t), n), prev = fmod(idx - 1.0 + n, n);
    float f = frac(t) * troca, a = n > 1.0 ? smoothstep(0.0, 0.8, f) : 1.0;
    float2 cA = float2(fmod(idx, cols), floor(idx / cols)), cB = float2(fmod(prev, cols), floor(prev / cols));
    // (o ISF lê com y para cima; aqui a textura tem a linha 0 em cima)
    float2 sA = float2((cA.x + uv.x) / cols, (cA.y + 1.0 - uv.y) / rows);
    float2 sB = float2((cB.x + uv.x) / cols, (cB.y + 1.0 - uv.y) / rows);
    float4 imgA = temImg > 0.5 ? pm(img.SampleLevel(sl, sA, 0)) : 0, imgB = temImg > 0.5 ? pm(img.SampleLevel(sl, sB, 0)) : 0;
    c = over(bg, lerp(imgB, imgA, a));
  }
  else if (modo == 9) c = video(uv);
  else c = over(bg, inteira(uv));
  return c * peso;
}
// camada em fusão (rascunho, pré-multiplicado) → composição, com a opacidade da camada
float4 compor(V i) : SV_Target { return img.SampleLevel(sl, i.uv, 0) * peso; }
// segurança: preto e, se houver, o logo inteiro no centro (até 60% da tela, sem distorcer)
float4 seguranca(V i) : SV_Target
{
  float4 c = float4(0, 0, 0, 1);
  if (temImg > 0.5) {
    float2 is2 = max(isz, 1.0), box = R * 0.6; float s = min(box.x / is2.x, box.y / is2.y);
    float2 d = is2 * s, o = 0.5 * (R - d), q = (i.pos.xy - o) / d;
    if (q.x >= 0 && q.y >= 0 && q.x <= 1 && q.y <= 1) { float4 l = img.SampleLevel(sl, q, 0); c = float4(l.rgb * l.a, 1); }
  }
  return c;
}
// miniatura: média de 4×4 amostras da área de cada pixel
float4 reduz(V i) : SV_Target
{
  float2 passo = 1.0 / isz; float4 s = 0;
  [unroll] for (int y = 0; y < 4; y++) [unroll] for (int x = 0; x < 4; x++) s += img.SampleLevel(sl, i.uv + (float2(x, y) - 1.5) * 0.25 * passo, 0);
  return float4(s.rgb / 16.0, 1);
}";
}
