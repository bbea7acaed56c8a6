using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorveFen.Banco;
using DorveFen.Motor;
using Microsoft.Web.WebView2.Core;
using System.IO;
using WIN = System.Windows.Forms;

namespace DorveFen;

/// <summary>
/// A ponte entre a Mesa e o motor: buffers compartilhados com a página, miniaturas,
/// relatório de teste e atalhos globais. Sem ponte, as rotas respondem "sem_ponte".
/// </summary>
public static class MotorMesa
{
    // ---- casa: o único caminho de bytes grandes e a entrega das miniaturas ----

    static CoreWebView2 cw;
    static readonly object lk = new();
    static CoreWebView2SharedBuffer envio;
    static long envioBytes;
    static nint envioPtr;
    static CoreWebView2SharedBuffer miniBuf;
    static nint miniPtr;
    static Thread miniTh;
    static volatile bool miniOn;
    static CoreWebView2SharedBuffer prevBuf;
    static nint prevPtr;
    static volatile bool prevOn;
    static AtalhoGlobal atalho;
    static AtalhoGlobal atalhoPreto;

    /// <summary>quantas miniaturas saíram de verdade (o teste confere que é mais que uma)</summary>
    public static long MiniaturasEntregues;
    /// <summary>
    /// MiniCab is a 64-byte header in front of the pixels, and MiniMax is one 640x360 BGRA frame
    /// (640*360*4 = 921,600 bytes). Each shared buffer is therefore 921,664 bytes.
    /// </summary>
    const int MiniCab = 64, MiniMax = 640 * 360 * 4;

    // quantas prévias saíram pelo buffer compartilhado
    public static long PreviasEntregues;

    /// <summary>
    /// Liga a casa numa WebView2 que JÁ EXISTE (a da Mesa), onde os buffers compartilhados
    /// são criados e entregues à página.
    /// </summary>
    public static void Attach(CoreWebView2 c)
    {
        cw = c;
        // arquivos só chegam à página por aqui: o WebView2 entrega o caminho do arquivo nos
        // additionalObjects. A página nunca escreve um caminho; ela manda a origem.
        c.WebMessageReceived += (_, a) =>
        {
            try
            {
                var arq = a.AdditionalObjects;
                if (arq is null || arq.Count == 0) return;
                // só aceita mensagens do mesmo host da página da Mesa
                if (!Uri.TryCreate(a.Source, UriKind.Absolute, out var origem)
                    || !Uri.TryCreate(c.Source, UriKind.Absolute, out var lar)
                    || origem.Host != lar.Host) return;
                using var doc = JsonDocument.Parse(a.WebMessageAsJson);
                var d = doc.RootElement;
                if (d.ValueKind != JsonValueKind.Object
                    || !d.TryGetProperty("motorArquivos", out var origemEl)) return;
                var caminhos = new List<string>();
                foreach (var o in arq)
                    if (o is CoreWebView2File f && !string.IsNullOrEmpty(f.Path)) caminhos.Add(f.Path);
                c.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    motorArquivos = new
                    {
                        origem = origemEl.ValueKind == JsonValueKind.Number ? origemEl.GetInt64() : 0L,
                        caminhos
                    }
                }));
            }
            catch (Exception ex) { MainForm.Log("motor: arquivos arrastados: " + ex.Message); }
        };
    }

    /// <summary>Rotas cujo trabalho pesado pode rodar na própria thread da página (que não roda JS do motor).</summary>
    public static bool NaThreadDaInterface(string rota) =>
        rota is "motor/buffer" or "motor/miniatura" or "motor/previa-mini";

    public static object? Rota(string method, string rota, JsonElement d)
    {
        var m = MotorPonte.Atual;
        try
        {
            switch (method, rota)
            {
                case ("POST", "motor/buffer"):
                    return Buffer(MotorProtocolo.S(d, "tipo", "envio"), (long)MotorProtocolo.N(d, "bytes", 0d));
                case ("POST", "motor/camada"):
                    if (m is null) return new { ok = false, erro = "sem_ponte" };
                    {
                        var o = JsonNode.Parse(d.GetRawText())!.AsObject();
                        // o quadro vem por aqui (canal F) ou no pedido, como buffer declarado
                        if (o["imagem"] is JsonObject im && im["w"] != null)
                        { o.Remove("imagem"); return ComEnvio(im, img => m.Camada(o, img)); }
                        return m.Camada(o, null);
                    }
                case ("POST", "motor/seguranca"):
                    // segurança ligada/desligada, com imagem opcional e a origem do pedido
                    if (m is null) return new { ok = false, erro = "sem_ponte" };
                    {
                        // A missing "on" becomes null and is passed through as null rather than as
                        // false.
                        var on = MotorProtocolo.Tem(d, "on") ? MotorProtocolo.B(d, "on", false) : (bool?)null;
                        var origem = MotorProtocolo.S(d, "origem", "mesa");
                        if (d.TryGetProperty("imagem", out var im) && im.ValueKind == JsonValueKind.Object)
                            return ComEnvio(JsonNode.Parse(im.GetRawText())!.AsObject(),
                                img => m.Seguranca(on, img, false, origem));
                        // An explicit "imagem": null is told apart from an absent "imagem" and
                        // reported to the engine as semImagem.
                        bool semImagem = d.TryGetProperty("imagem", out var im2) &&
                                         im2.ValueKind == JsonValueKind.Null;
                        return m.Seguranca(on, null, semImagem, origem);
                    }
                case ("POST", "motor/miniatura"):
                    return Miniatura(MotorProtocolo.B(d, "on", false));
                case ("POST", "motor/previa"):
                    if (m is null) return new { ok = false, erro = "sem_ponte" };
                    {
                        var o = JsonNode.Parse(d.GetRawText())!.AsObject();
                        if (o["imagem"] is JsonObject im && im["w"] != null)
                        { o.Remove("imagem"); return ComEnvio(im, img => m.Previa(o, img)); }
                        return m.Previa(o, null);
                    }
                case ("POST", "motor/previa-mini"):
                    // prévia na própria janela da Mesa
                    return PreviaMini(MotorProtocolo.B(d, "on", false));
                case ("POST", "motor/sombra"):
                    return m is null ? new { ok = false, erro = "sem_ponte" } : m.Sombra(d);
                case ("POST", "motor/sombra-foto"):
                    if (m is null) return new { ok = false, erro = "sem_ponte" };
                    if (!d.TryGetProperty("imagem", out var f) || f.ValueKind != JsonValueKind.Object)
                        return new { ok = false, erro = "imagem" };
                    return ComEnvio(JsonNode.Parse(f.GetRawText())!.AsObject(), img => m.SombraFoto(img));
                case ("GET", "motor/sombra"):
                    return m is null ? new { ok = false, erro = "sem_ponte" } : SombraTela(m);
                case ("POST", "motor/relatorio"):
                    return Relatorio(m, d);
                case ("POST", "motor/relatorio-enviar"):
                    return RelatorioEnviar(d);
                case ("POST", "motor/relatorio-abrir"):
                    return RelatorioAbrir(d);
                case ("POST", "motor/blackout"):
                    // a palavra blackout fica no protocolo pra não trocar rota de cliente antigo
                    if (m is null) return new { ok = false, erro = "sem_ponte" };
                    // Without "on" the route toggles: it aims at the opposite of the current
                    // black-safety state.
                    bool alvo = MotorProtocolo.Tem(d, "on") ? MotorProtocolo.B(d, "on", false) : !m.SegurancaPreto;
                    return m.Blackout(alvo, MotorProtocolo.S(d, "origem", "mesa"));
                case ("POST", "motor/atalho-blackout"):
                {
                    // atalho GLOBAL da Tela Preta
                    string t = MotorProtocolo.S(d, "tecla", "");
                    // A missing "solta2" passes null, which keeps whatever was set by an earlier
                    // request.
                    return AtalhoDoPreto(t, MotorProtocolo.Tem(d, "solta2") ? MotorProtocolo.B(d, "solta2", false) : null);
                }
                case ("GET", "motor/atalho-blackout"):
                    return EstadoAtalhoPreto();
                case ("POST", "motor/atalho"):
                    return Atalho(MotorProtocolo.S(d, "tecla", ""));
                case ("GET", "motor/atalho"):
                    return EstadoAtalho();
                case ("POST", "motor/video-escolher"):
                    return EscolherVideos();
                case ("GET", "motor/banco-videos"):
                    return BancoVideos();
            }
            // Unknown method/route pairs return null. Any exception inside a route becomes
            // ok=false with the exception message.
            return null;
        }
        catch (Exception ex)
        {
            MainForm.Log("motor: " + rota + ": " + ex.Message);
            return new { ok = false, erro = ex.Message };
        }
    }

    /// <summary>Seletor de arquivos da máquina para os vídeos da Mesa. Roda numa janela STA dedicada; devolve os caminhos da escolha.</summary>
    static object EscolherVideos()
    {
        string[] res = null;
        // OpenFileDialog needs an STA thread. Join blocks this route until the dialog closes. res
        // stays null on cancel, which produces the "cancelado" reply.
        var th = new Thread(() =>
        {
            using var dono = new WIN.Form
            {
                TopMost = true, ShowInTaskbar = false,
                StartPosition = WIN.FormStartPosition.Manual, Size = new Size(1, 1), Opacity = 0
            };
            var m = MotorPonte.MonitorDaMesa?.Invoke();
            // The invisible 1x1 owner is placed at the centre of the Mesa monitor, so the dialog
            // opens on that screen.
            if (m is { } mm) dono.Location = new Point(mm.X + mm.W / 2, mm.Y + mm.H / 2);
            dono.Show();   // janela mínima para o diálogo nascer focado e trazer para frente
            using var dlg = new WIN.OpenFileDialog
            {
                Title = "Vídeos para a Mesa",
                Multiselect = true,
                Filter = "Vídeos|" + string.Join(";", ExtVideo.Select(x => "*" + x)) + "|Todos os arquivos|*.*"
            };
            if (dlg.ShowDialog(dono) == WIN.DialogResult.OK) res = dlg.FileNames;
        });
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join();
        return res is null ? new { ok = false, erro = "cancelado" } : new { ok = true, arquivos = res };
    }

    // ---- banco de vídeos da Mesa (local, da própria máquina) ----

    static readonly string[] ExtVideo =
        [".mov", ".mp4", ".m4v", ".avi", ".mkv", ".webm", ".wmv", ".mxf", ".mpg", ".mpeg", ".ts", ".m2ts"];

    /// <summary>Os vídeos do banco local, com estado, tamanho e caminho, e se as chaves podem ser destrancadas.</summary>
    static object BancoVideos()
    {
        Rotas.Configurar();
        var (chavesOk, chavesMotivo) = Chaves.PodeDestrancar();
        var itens = Local.Itens().Select(kv => new
        {
            id = kv.Key,
            nome = kv.Value.Nome,
            estado = kv.Value.Estado,
            tamanho = kv.Value.Tamanho,
            caminho = Local.Caminho(kv.Key)
        }).OrderBy(i => i.nome).ToList();
        return new { ok = true, pode = chavesOk, motivo = chavesMotivo, videos = itens };
    }

    /// <summary>Envia uma camada; se o quadro da casa foi declarado, anexa como buffer em vez de base64.</summary>
    static object ComEnvio(JsonObject im, Func<MotorPonte.ImagemEntrada, object> usar)
    {
        int w = im["w"]?.GetValue<int>() ?? 0, h = im["h"]?.GetValue<int>() ?? 0;
        lock (lk)
        {
            if (envio is null) return new { ok = false, erro = "sem_buffer" };
            // The size check is done in long, so w*h*4 cannot overflow int. Because the frame must
            // fit in envioBytes (at most 1 GB), the stride w*4 also fits in an int.
            if (w < 1 || h < 1 || (long)w * h * 4 > envioBytes) return new { ok = false, erro = "tamanho" };
            // usar runs inside the lock, so Buffer cannot replace or dispose the shared buffer
            // while the engine is reading from envioPtr.
            return usar(new MotorPonte.ImagemEntrada(envioPtr, w * 4, w, h, true));
        }
    }

    // Buffer pré-alocado de envio (canal F), compartilhado e reutilizado: a página copia o
    // quadro direto para a memória compartilhada (sem base64). Cresce sob demanda.
    static object Buffer(string tipo, long bytes)
    {
        if (cw is not { }) return new { ok = false, erro = "sem_webview" };
        if (tipo != "envio") return new { ok = false, erro = "tipo" };
        if (bytes < 1 || bytes > 1024L * 1024 * 1024) return new { ok = false, erro = "tamanho" };
        lock (lk)
        {
            if (envio is null || envioBytes < bytes)
            {
                // Worked example: a 1920x1080 frame is 8,294,400 bytes. It is raised to the 8 MB
                // floor of 8,388,608, which is already a whole MB. A 3840x2160 frame is 33,177,600
                // bytes and rounds up to 32 MB (33,554,432).
                long novo = Math.Max(bytes, 8L * 1024 * 1024);   // folga de 8 MB (1080p de folga)
                novo = ((novo + 1048576 - 1) / 1048576) * 1048576;
                // The new buffer is created and envioPtr repointed before the old one is disposed.
                // Disposal errors are swallowed so a failed release does not undo the growth.
                var antigo = envio;
                envio = cw.Environment.CreateSharedBuffer((ulong)novo);
                envioBytes = novo;
                envioPtr = envio.Buffer;
                try { antigo?.Dispose(); } catch { }
            }
        }
        // The buffer is posted to the page again on every request, even when it did not grow. The
        // page always ends up holding the current buffer and its size.
        cw.PostSharedBufferToScript(envio, CoreWebView2SharedBufferAccess.ReadWrite,
            JsonSerializer.Serialize(new { motorBuffer = "envio", bytes = envioBytes }));
        return new { ok = true, bytes = envioBytes };
    }

    // ---- miniatura das telas ----

    /// <summary>
    /// Pede ao motor a entrega das miniaturas e entrega à página o buffer onde elas chegam.
    /// Buffer criado uma vez; a thread de cópia também.
    /// </summary>
    static object Miniatura(bool on)
    {
        var m = MotorPonte.Atual;
        if (m is null || cw is null) return new { ok = false, erro = "sem_ponte" };
        // The flag is set before the engine is asked, so turning off stops copying immediately
        // without waiting for the engine's reply.
        miniOn = on;
        // The engine call runs in the background and its result is not awaited, so this route
        // answers without waiting on the engine.
        _ = Task.Run(() => m.Miniatura(on)); // o motor confirma e começa a entregar
        if (!on) return new { ok = true, on };
        lock (lk)
        {
            if (miniBuf is null)
            {
                // The buffer is created once with the fixed maximum size and kept for the whole
                // session. Later on/off calls reuse it.
                miniBuf = cw.Environment.CreateSharedBuffer((ulong)(MiniCab + MiniMax));
                miniPtr = miniBuf.Buffer;
            }
        }
        cw.PostSharedBufferToScript(miniBuf, CoreWebView2SharedBufferAccess.ReadOnly,
            JsonSerializer.Serialize(new { motorBuffer = "miniatura", bytes = MiniCab + MiniMax }));
        // The copy thread starts only once, whichever of miniatura or previa-mini is turned on
        // first. It serves both buffers and is never stopped, only idled through miniOn and
        // prevOn.
        if (miniTh is null)
        {
            // copia os bytes da memória do motor para o buffer da página. É cópia pura: não
            // processa pixel, não desenha, não compara nada.
            miniTh = new Thread(CopiarMiniaturas) { IsBackground = true, Name = "miniatura do motor" };
            miniTh.Start();
        }
        return new { ok = true, on };
    }

    /// <summary>
    /// Cópia contínua das miniaturas e da prévia para os buffers da página, só quando a
    /// versão mudou e está fechada (par). Roda em thread própria.
    /// </summary>
    static void CopiarMiniaturas()
    {
        long miniVer = -1, prevVer = -1;
        int miniN = 0, prevN = 0;
        while (true)
        {
            // The 15 ms sleep caps polling at about 66 laps per second for both buffers together.
            // One thread serves both miniatures and preview.
            Thread.Sleep(15); // ~66 Hz
            // Resetting to -1 while off means the first lap after turning back on always copies,
            // even if the engine's version never changed.
            if (!miniOn) { miniVer = -1; }
            else Copiar(MotorPonte.Atual?.MemMiniatura, miniPtr, ref miniVer, ref miniN, true);
            if (!prevOn) { prevVer = -1; }
            else Copiar(MotorPonte.Atual?.MemPreviaMini, prevPtr, ref prevVer, ref prevN, false);
        }
    }
    static unsafe void Copiar(MemoriaImagem mm, nint b, ref long ultima, ref int n, bool programa)
    {
        try
        {
            if (mm is null || b == 0) return;

            long v = mm.Versao;
            // The version works like a sequence lock: an odd value means the engine is mid-write,
            // and 0 means nothing has been written yet. An unchanged value means the frame is
            // already copied. In all three cases this lap does nothing.
            if (v == ultima || (v & 1) != 0 || v == 0) return; // o motor está escrevendo agora
            byte* dst = (byte*)b;
            int* cab = (int*)dst;
            // a página lê o número do lance no cabeçalho (int 48)
            int k = n + 1;
            if (mm.Ler((ptr, w, h, st) =>
            {
                int tam = w * h * 4;
                // A frame larger than the fixed pixel area is dropped whole rather than truncated.
                // The header then keeps its previous values.
                if (tam > MiniMax) return;   // o motor não deveria mandar mais que 640x360
                // linha a linha: o passo da memória pode ser maior que w*4; na página as linhas vão juntas
                for (var y = 0; y < h; y++) System.Buffer.MemoryCopy((void*)(ptr + y * st), dst + MiniCab + y * w * 4, w * 4, w * 4);
                cab[0] = w; cab[1] = h; cab[2] = tam; cab[12] = k;
            }, out long lida))
            {
                // The stored value is the version Ler reports, not v. If the engine moved on
                // during the read, the next lap compares against what was actually copied.
                ultima = lida;
                n = k;
                if (programa) MiniaturasEntregues++; else PreviasEntregues++;
            }
        }
        catch (Exception ex) { MainForm.Log("motor: miniatura: " + ex.Message); Thread.Sleep(500); }
    }

    // ---- prévia na própria janela da Mesa ----

    /// <summary>
    /// Liga a prévia no motor e entrega à página o buffer compartilhado dela, copiado pela
    /// mesma thread das miniaturas.
    /// </summary>
    static object PreviaMini(bool on)
    {
        var m = MotorPonte.Atual;
        if (m is null || cw is null) return new { ok = false, erro = "sem_ponte" };
        prevOn = on;
        _ = Task.Run(() => m.PreviaMini(on));
        if (!on) return new { ok = true, on };
        lock (lk)
        {
            if (prevBuf is null)
            {
                prevBuf = cw.Environment.CreateSharedBuffer((ulong)(MiniCab + MiniMax));
                prevPtr = prevBuf.Buffer;
            }
        }
        cw.PostSharedBufferToScript(prevBuf, CoreWebView2SharedBufferAccess.ReadOnly,
            JsonSerializer.Serialize(new { motorBuffer = "previa", bytes = MiniCab + MiniMax }));
        if (miniTh is null)
        {
            miniTh = new Thread(CopiarMiniaturas) { IsBackground = true, Name = "miniatura do motor" };
            miniTh.Start();
        }
        return new { ok = true, on };
    }

    static long sombraVer = -1;
    static string sombraPng = "";

    /// <summary>
    /// Estado da sombra de tela e, quando há miniaturas, o PNG do que foi pedido.
    /// </summary>
    static object SombraTela(MotorPonte m)
    {
        JsonObject estado;
        try { estado = m.SombraEstado(20); }
        catch (Exception ex) { return new { ok = false, erro = ex.Message }; }
        var dados = m.SombraMiniaturas();
        if (dados is { } md)
        {
            // o PNG só se refaz quando as imagens mudaram
            long ver = md.Solicitada.Length ^ md.Solicitada[md.Solicitada.Length / 2]
                       ^ (md.Solicitada[md.Solicitada.Length / 3] << 8)
                       ^ ((estado["comparacoes"]?.GetValue<long>() ?? 0) << 16);
            if (ver != sombraVer)
            {
                sombraPng = "data:image/png;base64," +
                            Convert.ToBase64String(Png.Codificar(md.Solicitada, md.W, md.H, true));
                sombraVer = ver;
            }
        }
        return new
        {
            ok = true,
            sombra = estado,
            // sem miniaturas, a imagem some em vez de continuar mostrando o último quadro
            miniaturas = !dados.HasValue ? "" : sombraPng,
            partes = 3
        };
    }

    // ---- relatório de teste: o pacote vira pasta para abrir, compartilhar e enviar ----
    // A pasta vale mesmo com o motor desligado.

    static string PastaRelatorios =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     "DorveFen", "Relatorios do motor");

    /// <summary>Monta o pacote e abre a pasta do envio, salvo naoAbrir.</summary>
    static object Relatorio(MotorPonte m, JsonElement d)
    {
        // o relatório de teste é só da versão com o motor
        if (!Canal.Motor)
            return new { ok = false, erro = "canal", texto = "o relatório de teste é só da versão com o motor" };
        var relatorio = MontarRelatorio(m, d, out var imagens);
        var salvo = MotorRelatorio.Salvar(relatorio, imagens, PastaRelatorios);
        MainForm.Log($"motor: relatório salvo em {salvo.Pasta} ({imagens.Count} imagem(ns))");
        if (!MotorProtocolo.B(d, "naoAbrir", false)) AbrirPasta(salvo.Pasta);
        return new
        {
            ok = true, pasta = salvo.Pasta, json = salvo.Json, zip = salvo.Zip,
            resumo = relatorio["resumo"]?.GetValue<string>(), imagens = imagens.Count,
            avisos = relatorio["avisos"]?.DeepClone(),
            limite = MotorRelatorio.Conferir(relatorio, imagens, MotorRelatorio.EnviadosHoje(PastaRelatorios))
        };
    }

    /// <summary>Monta o relatório (o mesmo JSON do arquivo relatorio.json), para a rota e o teste.</summary>
    public static JsonObject MontarRelatorio(MotorPonte m, JsonElement d, out List<MotorRelatorio.Imagem> imagens)
    {
        imagens = [];
        var (ver, build) = MotorRelatorio.Versao(typeof(MotorMesa).Assembly.GetName().Version);
        var r = new JsonObject
        {
            ["tipo"] = "teste-motor",
            ["gerado"] = DateTimeOffset.Now.ToString("o"),
            ["versao"] = ver, ["build"] = build,
            ["canal"] = Canal.Atual,
            ["computador"] = Environment.MachineName,
            // o passo a passo que o operador rodou (nulo quando a página não manda)
            ["passos"] = d.TryGetProperty("passos", out var passos) ? JsonNode.Parse(passos.GetRawText()) : null,
            ["observacao"] = MotorProtocolo.S(d, "observacao", ""),
            ["mesa"] = d.TryGetProperty("mesa", out var mesa) ? JsonNode.Parse(mesa.GetRawText()) : null
        };
        JsonObject? maquina = null;
        if (m is not null)
        {
            r["ponte"] = JsonSerializer.SerializeToNode(m.Estado())!;
            r["saude"] = m.SaudeAtual;
            try
            {
                if (m.Conectado)
                {
                    // The machine query waits up to 8 s and the layers query up to 5 s. Each
                    // failure is isolated, so the report is still produced.
                    var mq = m.Pedir("maquina", null, 8000);
                    maquina = JsonNode.Parse(mq.GetRawText())!.AsObject();
                    maquina.Remove("ok");
                }
            }
            catch (Exception ex) { r["maquinaErro"] = ex.Message; }
            try { if (m.Conectado) r["camadas"] = JsonNode.Parse(m.Pedir("camadas", null, 5000).GetRawText()); }
            catch { /* sem as camadas o relatório sai do mesmo jeito */ }
            // estado da sombra, as divergências e, se pedido, a imagem das últimas quatro
            try
            {
                var sb = m.SombraEstado(0);
                r["sombra"] = sb;
                if (sb["ativa"]?.GetValue<bool>() == true)
                {
                    var divs = m.SombraDivergencias();
                    // Entries are removed from index 0 until the serialized array is at most
                    // 1,400,000 bytes. The array is re-serialized after each removal.
                    while (divs.Count > 0 && BytesUtf8(divs) > 1_400_000)
                        divs.RemoveAt(0);
                    r["divergencias"] = divs;
                    if (MotorProtocolo.B(d, "imagens", false))
                        foreach (var dv in divs.Reverse().Take(4))
                        {
                            string? arq = dv?["imagem"]?.GetValue<string>();
                            if (arq is null || !File.Exists(arq)) continue;
                            var bmp = Png.LerBmp32(arq);
                            if (bmp is null) continue;
                            byte[] png = Png.Codificar(bmp.Value.px, bmp.Value.w, bmp.Value.h, true);
                            if (png.Length <= 3 * 1024 * 1024)
                                imagens.Add(new MotorRelatorio.Imagem(
                                    $"divergencia-{dv!["n"]}.png", "image/png", png));
                        }
                }
            }
            catch (Exception ex) { r["sombraErro"] = ex.Message; }
        }
        // o resumo da máquina sai da coleta ao vivo
        r["maquinaCompleta"] = maquina;
        if (maquina is not null)
        {
            var tela = maquina["tela"] as JsonObject;
            // Hz: prefere o que a sombra mediu no Resolume; depois hzExato e por fim o inteiro
            double hz = r["sombra"]?["resolume"]?["hz"]?.GetValue<double>() ?? -1;
            // The order of preference is the Hz measured by the shadow, then hzExato, then the
            // integer hz, then 0. Any value of 0 or below moves to the next source.
            if (hz <= 0) hz = tela?["hzExato"]?.GetValue<double>() ?? tela?["hz"]?.GetValue<int>() ?? 0;
            r["maquina"] = new JsonObject
            {
                ["modelo"] = $"{maquina["fabricante"]} {maquina["modelo"]}".Trim(),
                ["cpu"] = maquina["cpu"]?.DeepClone(),
                ["gpu"] = maquina["gpu"]?.DeepClone(),
                ["driver"] = maquina["gpuDriver"]?.DeepClone(),
                ["energia"] = $"{maquina["tomada"]}, plano {maquina["planoEnergia"]?.GetValue<string>().Split(" {")[0]}, modo {maquina["modoEnergia"]}",
                ["hz"] = hz
            };
            // avisos da coleta sobem para o resumo
            r["avisos"] = maquina["avisos"]?.DeepClone() ?? new JsonArray();
        }
        else r["maquina"] = null;
        r["imagensMarcadas"] = MotorProtocolo.B(d, "imagens", false);
        r["resumo"] = MotorRelatorio.Resumo(r);
        return r;
    }

    /// <summary>Tamanho em bytes de um array JSON já montado (pra limitar o tamanho do relatório).</summary>
    static int BytesUtf8(JsonArray a) => System.Text.Encoding.UTF8.GetByteCount(a.ToJsonString());

    /// <summary>Manda o relatório de uma pasta para o site.</summary>
    static object RelatorioEnviar(JsonElement d)
    {
        // envio só existe na versão com o motor: fora dela a rota volta recusada
        if (!Canal.Motor)
            return new { ok = false, erro = "canal", texto = MotorRelatorio.Motivo(403, "canal") };
        string? pasta = PastaDentro(MotorProtocolo.S(d, "pasta", ""));
        if (pasta is null) return new { ok = false, erro = "pasta", texto = "relatório não encontrado" };
        var (relatorio, imagens) = MotorRelatorio.Ler(pasta);
        var (ver, build) = MotorRelatorio.Versao(typeof(MotorMesa).Assembly.GetName().Version);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var r = MotorRelatorio.Enviar(http, "https://fabricante.example", () => License.Current?.Token,
            // um 401 pode ser a licença renovada noutro computador: o envio renova uma vez e tenta de novo
            async () =>
            {
                string? antes = License.Current?.Token;
                // The retry is allowed only when the refresh succeeds and actually yields a
                // different token. An unchanged token stops a second attempt.
                return (await License.Refresh().ConfigureAwait(false)).Ok
                       && License.Current?.Token is { } novo && novo != antes;
            }, License.MachineId(),
            Canal.Atual, ver, build, relatorio, imagens, MotorRelatorio.EnviadosHoje(PastaRelatorios)).GetAwaiter().GetResult();
        // conta só o que o site recebeu de verdade; 429 é o site dizendo que já recebeu os de hoje, também conta
        if (r.Status == 200 || r.Status == 429) MotorRelatorio.ContarEnvio(PastaRelatorios);
        MainForm.Log("motor: relatório " + (r.Ok ? "ENVIADO (id " + r.Id + ")" :
            "não enviado: " + r.Status + " " + r.Erro) + " — " + pasta);
        try
        {
            // a resposta junto, com data: o registro do que o programa mandou e o que o site respondeu
            File.WriteAllText(Path.Combine(pasta, "envio.json"), JsonSerializer.Serialize(new
            {
                em = DateTimeOffset.Now, r.Ok, r.Status,
                r.Erro, r.Texto, r.Id, r.Renovou
            }));
        }
        catch { /* o registro no disco falha quieto; o JSON do programa já diz o que aconteceu */ }
        return new { ok = r.Ok, status = r.Status, erro = r.Erro, texto = r.Texto, id = r.Id, pasta };
    }

    /// <summary>Abre a pasta de um relatório salvo (confinada em PastaRelatorios); sem pasta, a pasta-mãe.</summary>
    static object RelatorioAbrir(JsonElement d)
    {
        string? dentro = PastaDentro(MotorProtocolo.S(d, "pasta", ""));
        if (dentro is null) { Directory.CreateDirectory(PastaRelatorios); dentro = PastaRelatorios; }
        AbrirPasta(dentro);
        return new { ok = true, pasta = dentro };
    }

    /// <summary>O caminho se for uma pasta de relatório do próprio programa, ou nulo (impede abrir qualquer lugar do disco).</summary>
    static string? PastaDentro(string p)
    {
        // An empty path is rejected here. RelatorioAbrir then falls back to the parent folder and
        // creates it if needed.
        if (p == "") return null;
        try
        {
            string full = Path.GetFullPath(p);
            // The trailing separator keeps a sibling such as "Relatorios do motor2" from passing
            // the prefix test. The folder must also contain relatorio.json.
            string raiz = Path.GetFullPath(PastaRelatorios) + Path.DirectorySeparatorChar;
            return full.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)
                   && Directory.Exists(full) && File.Exists(Path.Combine(full, "relatorio.json"))
                ? full : null;
        }
        catch { return null; }
    }

    static void AbrirPasta(string p)
    {
        // The path is quoted so folders with spaces reach explorer.exe as one argument.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + p + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { MainForm.Log("motor: abrir pasta: " + ex.Message); }
    }

    /// <summary>O atalho global da segurança: o programa registra a tecla no Windows e o disparo alterna a segurança direto na ponte do motor.</summary>
    static object Atalho(string tecla)
    {
        atalho ??= new AtalhoGlobal("atalho global (segurança)") { Disparou = AoAtalho };
        var (ok, erro) = atalho.Definir(tecla);
        MainForm.Log("motor: atalho da segurança \"" + tecla + "\": " +
                     (ok ? tecla == "" ? "desligado" : "registrado" : "FALHOU (" + erro + ")"));
        return EstadoAtalho(ok, erro);
    }
    /// <summary>
    /// ok is always true. The result of this request is in pedidoOk, and erro prefers the hotkey's
    /// own error over the one passed in.
    /// </summary>
    static object EstadoAtalho(bool ok = true, string erro = "") => new
    {
        ok = true,
        tecla = atalho?.Tecla ?? "",
        registrado = atalho?.Registrado ?? false,
        erro = atalho?.Erro ?? erro,
        disparos = atalho?.Disparos ?? 0L,
        pedidoOk = ok
    };

    /// <summary>Disparo do atalho: liga ou desliga a segurança direto na ponte do motor (a página pode estar minimizada).</summary>
    static void AoAtalho(long qpc)
    {
        var m = MotorPonte.Atual;
        if (m is null) return;   // sem motor no ar o atalho não faz nada
        // The hotkey toggles against the engine's current state, not against any state kept in
        // this class.
        bool alvo = !m.SegurancaLigada;
        MainForm.Log($"motor: atalho da segurança apertado (qpc {qpc}) → {(alvo ? "ligar" : "desligar")}");
        string json = JsonSerializer.Serialize(m.Seguranca(alvo, null, false, "atalho"));
        // The latency is measured from the key-press timestamp to the engine reply, not from the
        // start of this method.
        double ms = (Stopwatch.GetTimestamp() - qpc) * 1000.0 / Stopwatch.Frequency;
        MainForm.Log($"motor: atalho → motor respondeu em {ms:0.0} ms: {json}");
    }

    /// <summary>Atalho GLOBAL do preto: o disparo volta aqui e vira o blackout no motor.</summary>
    static object AtalhoDoPreto(string tecla, bool? solta2 = null)
    {
        if (solta2 is { } s2) pretoSolta2 = s2;
        // quando Recursos em teste desliga, o atalho registrado é solto
        if (!pretoEscutaRT)
        {
            // The settings listener is subscribed only once, however many times the route is
            // called.
            pretoEscutaRT = true;
            RecursosTeste.Mudou += on =>
            {
                if (on) return;
                try { atalhoPreto?.Definir(""); MainForm.Log("motor: Recursos em teste desligada: atalho do preto solto"); }
                catch { }
            };
        }
        // a regra decide se a tecla é aceita neste canal e com Recursos em teste
        string recusa = AtalhoPretoRegra.Decidir(tecla, Canal.Motor, RecursosTeste.Ligado);
        if (recusa != "")
        {
            // solta o que estava registrado e registra o motivo no log
            try { atalhoPreto?.Definir(""); } catch { }
            MainForm.Log($"motor: atalho do preto \"{tecla}\" RECUSADO ({recusa})");
            return new
            {
                ok = true, tecla = "", registrado = false, erro = recusa,
                disparos = atalhoPreto?.Disparos ?? 0L, pedidoOk = false,
                sugestao = AtalhoPretoRegra.Sugestao
            };
        }
        atalhoPreto ??= new AtalhoGlobal("atalho global (preto)") { Disparou = AoAtalhoPreto };
        var (ok, erro) = atalhoPreto.Definir(tecla);
        MainForm.Log("motor: atalho do preto \"" + tecla + "\": " +
                     (ok ? tecla == "" ? "desligado" : "registrado" : "FALHOU (" + erro + ")"));
        return EstadoAtalhoPreto(ok, erro);
    }
    static object EstadoAtalhoPreto(bool ok = true, string erro = "") => new
    {
        ok = true,
        tecla = atalhoPreto?.Tecla ?? "",
        registrado = atalhoPreto?.Registrado ?? false,
        erro = atalhoPreto?.Erro ?? erro,
        disparos = atalhoPreto?.Disparos ?? 0L,
        pedidoOk = ok
    };

    static bool pretoLigou;                 // esta instância ligou o preto por algum aperto
    static long pretoLigouQpc;              // o qpc em que ela ligou (o 2º aperto do par cai aqui)
    static bool pretoSolta2;                // verdadeiro: soltar exige um 2º aperto dentro do tempo; falso, soltar é direto no 1º aperto
    static bool pretoEscutaRT;              // a escuta de Recursos em teste já foi assinada
    static void AoAtalhoPreto(long qpc)
    {
        var m = MotorPonte.Atual;
        if (m is null) return;
        // 2ª camada de defesa: fora do canal motor ou sem Recursos em teste o atalho não faz nada
        if (!Canal.Motor || !RecursosTeste.Ligado)
        {
            MainForm.Log("motor: atalho do preto ignorado (fora do canal motor ou sem Recursos em teste)");
            return;
        }
        ModoSeg estado = SegurancaModo.De(m.SegurancaLigada, m.SegurancaPreto);
        // qpc values are Stopwatch ticks. For example, with Frequency 10,000,000 a gap of
        // 3,000,000 ticks is 300 ms. The value is -1 when this instance did not turn black on, so
        // the rule sees no pending pair.
        long msDoPar = pretoLigou ? (qpc - pretoLigouQpc) * 1000L / Stopwatch.Frequency : -1;
        bool ligar = AtalhoPretoRegra.AoApertar(estado, msDoPar, pretoSolta2).disparar;
        // The press time is recorded only on the transition into black. A repeat press while
        // already black does not restart the pair window.
        if (ligar) { if (estado != ModoSeg.Preto) { pretoLigou = true; pretoLigouQpc = qpc; } }
        else pretoLigou = false;
        MainForm.Log($"motor: atalho do preto apertado (qpc {qpc}) → {(ligar ? estado == ModoSeg.Preto ? "já está no preto: nada muda" : "PRETO" : "soltar (2 apertos)")}");
        if (ligar && estado == ModoSeg.Preto) return;   // já está no preto: nada muda
        string json = JsonSerializer.Serialize(m.Blackout(ligar, "atalho-preto"));
        double ms = (Stopwatch.GetTimestamp() - qpc) * 1000.0 / Stopwatch.Frequency;
        MainForm.Log($"motor: atalho do preto → motor respondeu em {ms:0.0} ms: {json}");
    }

    /// <summary>Solta os atalhos globais e para as cópias ao fechar.</summary>
    public static void AoFechar()
    {
        // The copy thread is not stopped here. Clearing both flags leaves it idle, and as a
        // background thread it does not hold the process open.
        try { atalho?.Dispose(); } catch { }
        try { atalhoPreto?.Dispose(); } catch { }
        atalho = null;
        atalhoPreto = null;
        miniOn = false;
        prevOn = false;
    }
}
