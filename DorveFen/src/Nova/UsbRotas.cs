using System.Text.Json;
using DorveFen.Nova.Classic;
using static DorveFen.Nova.Classic.CapturaUsb;
using static DorveFen.Nova.Classic.DevolverUsb;

namespace DorveFen.Nova;

/// <summary>Rotas do modo Novo para o transporte USB da NovaStar: situação, liberar e devolver o USB ao NovaLCT e a leitura de uma captura USB.</summary>
public static class UsbRotas
{
    // ------------------------------------------------------------------ json

    private static string Str(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Only a JSON `true` counts. The string "true", the number 1, a missing key or a non-object
    /// body all give false.
    /// </summary>
    private static bool Bool(JsonElement d, string k) =>
        d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    // ------------------------------------------------------------------ rotas

    /// <summary>Rotas do USB do modo Novo. As bloqueantes (falam com o Windows e com o NovaLCT) rodam fora da thread da interface.</summary>
    public static async Task<object?> Rota(string method, string rota, JsonElement d) => rota switch
    {
        "nova/usb/estado"        => await Task.Run(Estado),
        "nova/usb/pasta-drivers" => AbrirPastaDrivers(),
        "nova/usb/referencia"    => await Task.Run(() => Referencia(d)),
        "nova/usb/liberar"       => await Task.Run(() => Liberar(Bool(d, "executar"))),
        "nova/usb/auto"          => UsbAuto.Rota(method, d),
        "nova/usb/devolver"      => await Task.Run(() => Devolver(Bool(d, "admin"))),
        "nova/usb/devolver-a"    => await Task.Run(() => DevolverA(Str(d, "caminho"), Bool(d, "admin"))),
        "nova/usb/servidores"    => new { ok = true,
                                          servidores  = Servidores(),
                                          instalados  = Instalados(),
                                          abertosPeloDorveFen = DevolverUsb.AbertosPeloDorveFen.Select(a =>
                                              new { nome = a.Nome, pid = a.Pid, caminho = a.Caminho }) },
        "nova/usb/quem-reabre"   => await Task.Run(QuemReabre),
        "nova/usb/fechar-programa" => await Task.Run(() => UsbWindows.FecharPrograma(
                                          d.ValueKind == JsonValueKind.Object && d.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pid) ? pid : 0)),
        "nova/usb/parar-servico"   => await Task.Run(() => UsbWindows.PararServico(Str(d, "nome"))),
        _                        => Resultado.Erro("Rota desconhecida: " + rota),
    };

    /// <summary>Pasta onde o NovaLCT guarda os drivers USB: a primeira das pastas conhecidas que existir.</summary>
    public static string? PastaDrivers()
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The first existing folder wins. The NovaUSBDriver subfolder is checked before its parent
        // Source folder, so the more specific folder is opened when both exist.
        foreach (string pasta in new[]
        {
            Path.Combine(roaming, "Nova Star", "NovaLCT", "Source", "NovaUSBDriver"),
            Path.Combine(windows, "NovaUSBDriver"),
            Path.Combine(roaming, "Nova Star", "NovaLCT", "Source"),
        })
            if (Directory.Exists(pasta)) return pasta;
        // This is null when none of the folders exist, and AbrirPastaDrivers turns that into an
        // error answer.
        return null;
    }

    /// <summary>Situação do USB: driver, processadoras vistas, quem segura o aparelho e o que falta pra gravar. Só leitura.</summary>
    static object Estado()
    {
        // Only ErroClassico marks the driver as missing. Other exceptions from the listing
        // propagate.
        bool listou = true; string erroUsb = "";
        List<string> usb = new();
        try { usb = ProcessadorClassico.ListarUsb(); } catch (ErroClassico e) { listou = false; erroUsb = e.Message; }

        bool viuHw         = NovaLctEmbutido.UsbNovaStarPresente();
        bool novaLctAberto   = TransporteUsb.NovaLctAberto();
        var conectadoAgora = Rotas.Conectado;                                // a conexão aberta pelas rotas /nova
        // A connection is reported only when its address is USB. A network connection yields null
        // here.
        var conectadoUsb   = conectadoAgora != null && ProcessadorClassico.EhUsb(conectadoAgora.Endereco) ? conectadoAgora : null;
        // An unknown or null model name maps to id 0 through ModeloId.
        var modeloConectado = conectadoAgora == null ? null : Modelos.AcharUsb(ModeloId(conectadoAgora.Modelo));
        var gravador       = modeloConectado == null ? null : GravadoresTela.Para(modeloConectado);

        var avisos = new List<string>();
        // The driver warning needs the hardware to be seen while the listing failed. With no
        // device plugged in, a failed listing produces no warning.
        if (viuHw && !listou)
            avisos.Add("Driver USB da NovaStar não encontrado (libusb0). Instale o \"NovaLCT Driver\" oficial e plugue a processadora.");
        // The NovaLCT warning appears only when some device is visible, either listed or detected.
        if (novaLctAberto && (usb.Count > 0 || viuHw))
            avisos.Add(TransporteUsb.MsgNovaLct);

        return new
        {
            ok               = true,
            driver           = listou,
            erroDriver       = erroUsb,
            presente         = viuHw,
            aparelhos        = usb,
            novaLct          = novaLctAberto,
            pastaDrivers     = PastaDrivers(),
            conectado        = conectadoUsb,
            emUso            = ProcessadorClassico.UsbAbertos,
            segurando        = Segurando().Select(p => p.Nome).Distinct(),
            unico            = Aberto("unico"),
            soDorveFen        = UsbAuto.SoDorveFen,
            desconexaoPedida = LiberarSozinho.DesconexaoPedida,
            liberarSozinho   = UsbAuto.Ligado || UsbAuto.SoDorveFen,
            devolver         = new
            {
                pendente     = DevolverUsb.Pendente,
                precisaAdmin = DevolverUsb.PrecisaAdmin,
                processos    = DevolverUsb.Anotados.Select(a => a.Nome),
                escolher     = DevolverUsb.PrecisaEscolher,
            },
            servidores       = Servidores(),
            instalados       = Instalados(),
            programasNova    = Reabridores(DevolverUsb.ProgramasAbertos(novaLctAberto)),
            gravador         = new
            {
                disponivel = gravador != null,
                nome       = gravador?.Nome ?? "",
                fonte      = gravador?.Fonte ?? "",
                motivo     = gravador != null ? "" : GravadoresTela.MotivoSem(conectadoAgora?.Modelo ?? "processadora"),
            },
            avisos,
        };
    }

    /// <summary>Quem segura o aparelho agora. Uma leitura na hora.</summary>
    static List<ProcUsb> Segurando() => DevolverUsb.Segurando();

    static bool Aberto(string nome)
    {
        // Each Process handle is disposed after counting. Any failure in the lookup counts as not
        // running.
        try { var q = System.Diagnostics.Process.GetProcessesByName(nome); bool a = q.Length > 0; foreach (var p in q) p.Dispose(); return a; }
        catch { return false; }
    }

    static object Reabridores(List<Reabridor> l) => l
        .Select(r => new { tipo = r.Tipo, nome = r.Nome, detalhe = r.Detalhe, pid = r.Pid })
        .ToList();

    /// <summary>Solta o USB: sem <paramref name="executar"/> só mostra o plano; com ele encerra quem segura o aparelho e confere o resultado.</summary>
    static object Liberar(bool executar)
    {
        var segurando = Segurando();
        bool unicoAberto  = Aberto("unico");
        bool ucenterAberto    = Aberto("ucenter_win");
        // Só encerra o que é da sessão deste usuário; o de outra sessão só é listado.
        var meus = segurando.Where(p => p.MinhaSessao).ToList();
        // Processes from other sessions are reported by distinct name only. They are never passed
        // to the stop step.
        var deOutro = segurando.Where(p => !p.MinhaSessao).Select(p => p.Nome).Distinct().ToList();
        // Plan mode only reads. Nothing is ended, and the page can show the list before asking to
        // execute.
        if (!executar)
            return new { ok = true, plano = true, processos = meus.Select(p => new { nome = p.Nome, pid = p.Pid }), deOutro, unico = unicoAberto,
                         ucenter = ucenterAberto, segura = TransporteUsb.NovaLctAberto(), devolve = true };

        // Stop first, then poll every 300 ms for up to 6 s, which is about 20 checks. The answer
        // is returned either way, freed or not.
        var r = DevolverUsb.Liberar();

        // Espera até 6 s o aparelho ser solto.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (TransporteUsb.NovaLctAberto() && sw.ElapsedMilliseconds < 6000) Thread.Sleep(300);

        // This check runs after the wait, so `voltou` lists what reopened during those seconds.
        var (voltou, reabridores) = DevolverUsb.ConferirSeVoltou();
        int encontrados = 0;
        string erroUsb = "";
        try { encontrados = ProcessadorClassico.ListarUsb().Count; } catch (Exception e) { erroUsb = e.Message; }

        // Reserves are taken only when nothing came back. The tasks are started without being
        // awaited, so the answer does not wait for them.
        if (voltou.Count == 0)
        {
            foreach (var a in CaminhoDuplo.Ativos.Where(a => !a.ReservaPronta))
                _ = Task.Run(a.PegarReserva);
        }
        if (voltou.Count > 0)
            MainForm.Log("nova/usb: depois de liberar, voltou sozinho: "
                + string.Join(", ", voltou)
                + (reabridores.Count > 0 ? " — quem reabre: " + string.Join("; ", reabridores.Select(q => $"{q.Tipo} {q.Nome}")) : ""));

        string motivo = "";
        // The error text is set only when every attempt failed and nothing was ended. With 1 ended
        // and 2 failed, `ok` is true and `erro` is empty.
        if (r.Falhou.Count > 0 && r.Encerrados.Count == 0)
            motivo = "O Windows não deixou encerrar: " + string.Join("; ", r.Falhou)
                   + ". Feche o NovaLCT pela bandeja (Exit) ou abra o DorveFen como administrador.";
        return new
        {
            ok           = r.Falhou.Count == 0 || r.Encerrados.Count > 0,
            encerrados   = r.Encerrados,      // o que caiu de verdade
            falhou       = r.Falhou,          // o que o Windows não deixou encerrar
            deOutro      = r.DeOutro,         // servidores de outro usuário
            voltou,                            // o que reabriu sozinho antes desta conferência
            quem         = Reabridores(reabridores),
            unico        = unicoAberto,
            ucenter      = ucenterAberto,
            livre        = !TransporteUsb.NovaLctAberto(),
            aparelhos    = encontrados,       // quantas processadoras foram achadas agora
            erroUsb,                          // por que não achou, se não achou
            devolve      = DevolverUsb.Pendente,
            erro         = motivo,
        };
    }

    /// <summary>Devolve o USB ao NovaLCT: fecha a conexão USB aberta pelas rotas /nova, solta as reservas e pede a devolução.</summary>
    static object Devolver(bool admin)
    {
        // The USB connection opened by the /nova routes is closed before reserves are dropped and
        // the handback is requested. That connection would otherwise still hold the device.
        var conectado = Rotas.Conectado;
        if (conectado != null && ProcessadorClassico.EhUsb(conectado.Endereco))
            Rotas.Executar("POST", "nova/fechar", default);
        CaminhoDuplo.SoltarReservas("Devolver o USB ao NovaLCT");
        var r = DevolverUsb.Devolver(admin, "botão Devolver o USB ao NovaLCT");
        return new
        {
            ok                = r.Ok,
            nada              = r.Nada,
            reabertos         = r.Reabertos,
            jaRodando         = r.JaRodando,
            precisaAdmin      = r.PrecisaAdmin,
            cancelado         = r.Cancelado,
            erro              = r.Erro,
            pendente          = DevolverUsb.Pendente,
        };
    }

    /// <summary>Servidores do NovaLCT abertos agora.</summary>
    static object Servidores() => DevolverUsb.Servidores()
        .Select(s => new { nome = s.Nome, pid = s.Pid, caminho = s.Caminho, pasta = s.Pasta, minhaSessao = s.MinhaSessao, abertoPeloDorveFen = s.AbertoPeloDorveFen })
        .ToList();

    /// <summary>Instalações do NovaLCT encontradas neste computador.</summary>
    static object Instalados() => DevolverUsb.Instalados()
        .Select(i => new { programa = i.Programa, caminho = i.Caminho })
        .ToList();

    /// <summary>Encerra o servidor do NovaLCT que o usuário escolheu na lista, depois de soltar o nosso transporte e as reservas.</summary>
    static object DevolverA(string caminho, bool admin)
    {
        // Unlike Devolver, this path releases our transport without triggering the general
        // handback, because the target is the server the user picked.
        Rotas.SoltarSemDevolver();
        CaminhoDuplo.SoltarReservas("Devolver o USB à NovaStar");
        var r = DevolverUsb.DevolverA(caminho, admin);
        return new
        {
            ok            = r.Ok,
            erro          = r.Erro,
            encerrados    = r.Encerrados,
            precisaAdmin  = r.PrecisaAdmin,
            cancelado     = r.Cancelado,
            programa      = r.Programa,
            outro         = r.Outro,
            mensagem      = r.Ok ? $"Servidor do {r.Outro} encerrado; o {r.Programa} pode conectar." : "",
            ficou         = r.Ficou.Select(s => new { nome = s.Nome, pid = s.Pid, caminho = s.Caminho, pasta = s.Pasta, abertoPeloDorveFen = s.AbertoPeloDorveFen }),
        };
    }

    /// <summary>Quem segura o USB da NovaStar agora nesta sessão e quem o reabre. Só diagnóstico; nunca mexe em nada.</summary>
    static object QuemReabre()
    {
        // Only this session is diagnosed, matching what Liberar is able to end.
        var daSessao = Segurando().Where(p => p.MinhaSessao).ToList();
        return new
        {
            ok        = true,
            segurando = daSessao.Select(p => new { nome = p.Nome, pid = p.Pid, caminho = p.Caminho, pai = p.PaiNome }),
            quem      = Reabridores(DevolverUsb.QuemReabre(daSessao)),
        };
    }

    /// <summary>Modelo pelo nome: 0 se não achar.</summary>
    static ushort ModeloId(string? nome) => Suportados.Modelos.FirstOrDefault(m => m.Nome == nome)?.Id ?? 0;

    /// <summary>Abre a pasta de drivers do NovaLCT no Explorer.</summary>
    static object AbrirPastaDrivers()
    {
        string? pasta = PastaDrivers();
        if (pasta == null)
            return new { ok = false, erro = "Não achei a pasta de drivers do NovaLCT neste computador. Instale o NovaLCT oficial (ele traz o \"NovaLCT Driver\")." };

        // The path is quoted so that folders with spaces, such as "Nova Star", reach Explorer as
        // one argument.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{pasta}\"") { UseShellExecute = true }); }
        catch (Exception e) { return new { ok = false, erro = "Não abriu o Explorer: " + e.Message, caminho = pasta }; }

        MainForm.Log($"nova/usb: abriu a pasta de drivers {pasta}");
        return new { ok = true, caminho = pasta };
    }

    // ------------------------------------------------------ captura USB

    const long MaxCaptura = 512 * 1024 * 1024;

    /// <summary>Lê uma captura USB (USBPcap / Wireshark) e grava o resumo do protocolo em disco, em JSON e em texto.</summary>
    static object Referencia(JsonElement d)
    {
        // Whitespace is trimmed before the quotes so that a pasted path like ` "C:\cap.pcapng" `
        // becomes `C:\cap.pcapng`. Spaces inside the quotes are kept.
        string caminho = Str(d, "caminho").Trim().Trim('"');
        if (Bool(d, "escolher"))
        {
            // This method runs inside Task.Run, so the file dialog is marshalled to the UI thread
            // and its result is handed back here.
            caminho = ProgramaEmbutido.Ui(() =>
            {
                using var ofd = new System.Windows.Forms.OpenFileDialog
                {
                    Title       = "Escolher a captura USB do NovaLCT (USBPcap / Wireshark)",
                    Filter      = "Capturas (*.pcapng;*.pcap)|*.pcapng;*.pcap|Todos os arquivos (*.*)|*.*",
                    CheckFileExists = true,
                };
                // Cancel or closing the dialog gives "", which the next check turns into the
                // `cancelado` answer.
                return ofd.ShowDialog(ProgramaEmbutido.Form()) == System.Windows.Forms.DialogResult.OK ? ofd.FileName : "";
            });
            // This answer carries `cancelado` so the page can tell a closed dialog from a request
            // that sent no path.
            if (caminho == "") return new { ok = false, cancelado = true, erro = "Nenhum arquivo escolhido." };
        }
        if (caminho == "") return new { ok = false, erro = "Escolha o arquivo da captura (.pcapng)." };
        if (!File.Exists(caminho)) return new { ok = false, erro = "Arquivo não encontrado: " + caminho };

        long tam = new FileInfo(caminho).Length;
        // The cap is 512 × 1024 × 1024 = 536,870,912 bytes, because the whole file is read into
        // memory below. The message uses integer division, so 600,000,000 bytes shows as 572 MB.
        if (tam > MaxCaptura)
            return new { ok = false, erro = $"Captura grande demais ({tam / 1048576} MB). Capture só o Send to HW/Save (alguns segundos) ou filtre no Wireshark e salve de novo." };

        Analise analise;
        // Only ErroCaptura becomes an error answer. Any other exception from reading or parsing
        // propagates to the caller.
        try { analise = CapturaUsb.Analisar(File.ReadAllBytes(caminho)); }
        catch (ErroCaptura e) { return new { ok = false, erro = e.Message }; }

        string pasta = Path.Combine(ArquivoTela.Pasta(), "referencias");
        Directory.CreateDirectory(pasta);
        // Characters Windows rejects in file names are dropped, and the result may be empty, in
        // which case the file name starts with "-".
        string nome = string.Concat(Path.GetFileNameWithoutExtension(caminho).Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        // The name is cut to 50 characters, leaving room for the timestamp and extension.
        if (nome.Length > 50) nome = nome.Substring(0, 50);
        // The timestamp has one-second resolution, so two reads of the same file within one second
        // write to the same pair of files.
        string destino = Path.Combine(pasta, $"{nome}-{DateTime.Now:yyyyMMdd-HHmmss}");

        // Duas saídas do mesmo resumo: o JSON e o .txt pra abrir na mão.
        var resumo = CapturaUsb.Resumo(analise, 4000);
        File.WriteAllText(destino + ".json", System.Text.Json.JsonSerializer.Serialize(
            new { origem = caminho, lidoEm = DateTime.Now, resumo },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // The .json file is written before the .txt file. If this write throws, the .json file
        // stays on disk.
        File.WriteAllText(destino + ".txt", CapturaUsb.Relatorio(analise, caminho));

        MainForm.Log($"nova/usb: referência lida de {caminho}: {analise.Transacoes.Count} transações, {analise.Escritas.Count()} escritas");
        return new { ok = true, origem = caminho, json = destino + ".json", txt = destino + ".txt", pasta, resumo };
    }
}
