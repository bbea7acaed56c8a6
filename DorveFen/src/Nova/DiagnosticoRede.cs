/*
 * Runs a read-only connection check between this PC and a video processor, and returns a text
 * report whose advice section is placed first. Rota sends USB routes to the WMI scans and every
 * other route to Rodar. Rodar reads the network adapters first, then starts several collectors at
 * once: a UDP 4001 listener, an mDNS query, a PowerShell query, the firewall read, the service and
 * process scan, the local UCenter query, the USB scan and probes of the typed and remembered IPs.
 * When all of them finish, it probes up to six more IPs taken from announcements and the UCenter
 * list. It writes the report, and Concluir turns the same results into advice lines. The static
 * HttpClient `web` is shared by every HTTP call, and response bodies pass through Limpar before
 * they reach the report.
 */
using System.Diagnostics;
using System.Management;
using DorveFen.Nova.Classic;
using DorveFen.Nova.Pro;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace DorveFen.Nova;
/// <summary>Diagnóstico de conexão: audita placas de rede, IPs, gateway, programas NovaStar/UCenter deste PC,
/// firewall do Windows, ESCUTA a porta UDP 4001 (anúncio da VX Pro), consulta mDNS, pinga e tenta as portas
/// TCP/HTTP nos IPs que indicam a processadora (anúncio, UCenter 127.0.0.1:19999, digitado, lembrado).
/// Só lê: não escreve nada na processadora, não mexe em placa/firewall/serviço.</summary>
public static class DiagnosticoRede
{
    /// <summary>
    /// Sondar connects to every one of these ports on each IP. 5200 and 5500 are only tested for a
    /// TCP connect and get no HTTP request. 443 and 19998 are queried over https. 19999 gets the
    /// UCenter device-list request. Concluir treats an IP whose only open port is 5200 as a classic
    /// VX.
    /// </summary>
    private static readonly int[] PortasTcp = { 8088, 8080, 8081, 19999, 19998, 80, 443, 5500, 5200 };
    /// <summary>
    /// Shared by UCenterLocal and by every Get call, including concurrent ones. No proxy is used. A
    /// certificate is accepted when it has no policy error or when ProCliente.IpLocal accepts the
    /// request host. The 3 s timeout is why Get reports a cancelled request as "tempo esgotado (3
    /// s)".
    /// </summary>
    private static readonly System.Net.Http.HttpClient web = new(new System.Net.Http.HttpClientHandler
    { UseProxy = false, ServerCertificateCustomValidationCallback = (req, cert, chain, err) => err == System.Net.Security.SslPolicyErrors.None || ProCliente.IpLocal(req.RequestUri?.Host) })
    { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Prints one compressed JSON object with short keys that PowerShellInfo reads. p holds the
    /// connection profiles (alias, category, name). u holds the UDP endpoints on local port 4001
    /// with their owning PID and process name. v holds up to 30 IPv4 neighbours in a live state,
    /// leaving out addresses that start with 224, 239 or 255 or end in .255. Errors are silenced,
    /// so a cmdlet that fails gives an empty array instead of stopping the script.
    /// </summary>
    private const string ScriptPs =
        "$ErrorActionPreference='SilentlyContinue'\r\n" +
        "[Console]::OutputEncoding=[Text.Encoding]::UTF8\r\n" +
        "$p=@(Get-NetConnectionProfile | ForEach-Object { @{a=$_.InterfaceAlias;c=[string]$_.NetworkCategory;n=$_.Name} })\r\n" +
        "$u=@(Get-NetUDPEndpoint -LocalPort 4001 | ForEach-Object { @{e=[string]$_.LocalAddress;pid=$_.OwningProcess;p=(Get-Process -Id $_.OwningProcess).ProcessName} })\r\n" +
        "$v=@(Get-NetNeighbor -AddressFamily IPv4 | Where-Object { $_.State -in 'Reachable','Stale','Delay','Probe' -and $_.IPAddress -notmatch '^(224|239|255)\\.|\\.255$' } | Select-Object -First 30 | ForEach-Object { @{a=$_.InterfaceAlias;i=$_.IPAddress;m=$_.LinkLayerAddress;s=[string]$_.State} })\r\n" +
        "@{p=$p;u=$u;v=$v} | ConvertTo-Json -Depth 4 -Compress";

    /// <summary>
    /// The two USB routes run their blocking WMI scans on the thread pool. Any other route runs the
    /// full diagnostic. The "endereco" value is used only when d is a JSON object and that property
    /// is a string. In every other case Rodar receives "" and no typed IP is probed.
    /// </summary>
    public static async Task<object?> Rota(string rota, JsonElement d)
    {
        if (rota == "nova/usb") return await Task.Run(Usb);
        if (rota == "nova/usb-todos") return await Task.Run(UsbTodos);
        string endereco = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("endereco", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        return await Rodar(endereco.Trim());
    }

    /// <summary>Varredura completa da árvore USB pelo VID:PID (só os dispositivos relevantes), com driver,
    /// serviço e assinatura já conhecida. Só lê o WMI.</summary>
    public static object UsbTodos()
    {
        // Lists every USB PnP device that Suportados.UsbRelevante accepts, together with its
        // driver state and any signature Suportados already knows for its VID:PID.
        var itens = new List<object?>();
        string? erro = null;
        try
        {
            // The WMI query only narrows the list to USB device IDs. Which devices count as
            // relevant is decided by Suportados.UsbRelevante below.
            using var s = new ManagementObjectSearcher("SELECT Name,DeviceID,ConfigManagerErrorCode,Service,PNPClass,Manufacturer FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'");
            var vistos = new HashSet<string>();
            foreach (ManagementObject os in s.Get())
                using (os)
                {
                    var did = os["DeviceID"]?.ToString() ?? "";
                    var nome = os["Name"]?.ToString() ?? "";
                    var servico = os["Service"]?.ToString() ?? "";
                    if (!Suportados.UsbRelevante(did, nome, servico)) continue;
                    var (vid, pid) = Suportados.VidPid(did)!.Value;
                    // The key is upper-case hex padded to four digits, for example "0483:5720".
                    var chave = $"{vid:X4}:{pid:X4}";
                    // The dedupe key joins VID:PID with the full DeviceID, so only an exact repeat
                    // of the same device instance is skipped. Two devices with the same VID:PID
                    // are both listed.
                    if (!vistos.Add(chave + "|" + did)) continue;
                    // A null error code is read as 0. The driver then counts as present only when
                    // a service name is also set.
                    var erroCodigo = Convert.ToInt32(os["ConfigManagerErrorCode"] ?? 0);
                    var ja = Suportados.Assinatura(vid, pid);
                    itens.Add(new
                    {
                        vidpid = chave, nome, fabricante = os["Manufacturer"]?.ToString() ?? "", classe = os["PNPClass"]?.ToString() ?? "",
                        driver = erroCodigo == 0 && servico != "", servico, codigoErro = erroCodigo,
                        assinatura = ja == null ? null : new { ja.Oque, ja.Confianca, ja.Fonte }
                    });
                }
        }
        catch (Exception ex) { erro = "Não consegui ler a lista de USB do Windows: " + ex.Message; }
        // When WMI fails partway, ok is false but the items gathered before the failure are still
        // returned.
        return new { ok = erro == null, itens, erro };
    }

    /// <summary>Aparelhos USB NovaStar (0483:5720) e adaptadores USB-serial (CP210x/FTDI), com driver, id e dica;
    /// se o MarsServerProvider ou o NovaLCT está aberto; e os avisos de USB do processador clássico.</summary>
    public static object Usb()
    {
        var itens = new List<object?>(); var ids = new StringBuilder(); string? erroUsb = null;
        try
        {
            // The NovaStar VID/PID may appear anywhere in the DeviceID. CP210x (VID_10C4) and FTDI
            // (VID_0403) adapters must sit under a USB device ID.
            using var s = new ManagementObjectSearcher("SELECT Name,DeviceID,Status,ConfigManagerErrorCode,Service,PNPClass,Manufacturer FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_0483&PID_5720%' OR DeviceID LIKE 'USB%VID_10C4%' OR DeviceID LIKE 'USB%VID_0403%'");
            foreach (ManagementObject os in s.Get())
                using (os)
                {
                    var did = os["DeviceID"]?.ToString() ?? ""; var nome = os["Name"]?.ToString() ?? "";
                    var erro = Convert.ToInt32(os["ConfigManagerErrorCode"] ?? 0); var servico = os["Service"]?.ToString() ?? "";
                    var nova = did.Contains("VID_0483&PID_5720", StringComparison.OrdinalIgnoreCase);
                    if (!nova && !did.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) continue; // o LIKE pega hubs/portas
                    // Same driver rule as UsbTodos: error code 0 and a non-empty service name.
                    var driver = erro == 0 && servico != "";
                    // The hint depends on two facts. Without a driver, a NovaStar device gets the
                    // driver-install text and a serial adapter gets a generic line. With a driver,
                    // NovaStar gets an empty hint and a serial adapter gets a note that DorveFen
                    // does not use it.
                    itens.Add(new
                    {
                        tipo = nova ? "novastar" : "serial", nome, id = did, driver, servico, codigoErro = erro,
                        estado = os["Status"]?.ToString() ?? "", classe = os["PNPClass"]?.ToString() ?? "",
                        dica = !driver ? (nova ? "Driver USB da NovaStar não instalado (libusb0): instale o \"NovaLCT Driver\" oficial e replugue." : "Adaptador USB-serial sem driver.")
                            : (nova ? "" : "Adaptador USB-serial (CP210x/FTDI): pode ser uma controladora NovaStar antiga; o DorveFen não usa este caminho.")
                    });
                    // Each device adds its DeviceID and error code followed by ';'. Plugging or
                    // unplugging a device, or a change in its driver error, therefore changes the
                    // returned assinatura string.
                    ids.Append(did).Append(erro).Append(';');
                }
        }
        catch (Exception ex) { erroUsb = "Não consegui ler a lista de USB do Windows: " + ex.Message; }
        // The flag is true if a MarsServerProvider process exists or if any process name starts
        // with NovaLCT. A process whose name cannot be read counts as false. Every Process object
        // is disposed in finally.
        bool novaLct = ProcessoAberto("MarsServerProvider") || Process.GetProcesses().Any(p => { try { return p.ProcessName.StartsWith("NovaLCT", StringComparison.OrdinalIgnoreCase); } catch { return false; } finally { p.Dispose(); } });
        // Only classic-processor warnings that start with USB or mention NovaLCT are passed on.
        var usbAvisos = ProcessadorClassico.UltimosAvisos.Where(a => a.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || a.Contains("NovaLCT")).ToList();
        // ok is always true here. A WMI failure appears only in erro, and the process check and
        // warnings are still returned.
        return new { ok = true, itens, novaLct, avisos = usbAvisos, assinatura = ids.ToString(), erro = erroUsb };
    }

    /// <summary>
    /// Disposes every handle returned for the name. Any exception is read as "not running".
    /// </summary>
    private static bool ProcessoAberto(string nome)
    {
        try { var ps = Process.GetProcessesByName(nome); var v = ps.Length > 0; foreach (var p in ps) p.Dispose(); return v; } catch { return false; }
    }

    /// <summary>
    /// Gathers every source, probes the candidate IPs, then builds the report text and a short
    /// summary. The report text is redacted by Limpar.
    /// </summary>
    public static async Task<object?> Rodar(string endereco)
    {
        // The elapsed time goes into the report footer and the log line.
        var t0 = Stopwatch.StartNew();
        // Adapters are read before anything else because Mdns needs their addresses and every
        // range check below uses them.
        var placas = LerPlacas();
        // IP digitado (aceita IP:porta) e IP lembrado (a processadora que o DorveFen já conectou) entram nos testes
        // mesmo quando o anúncio não chega ao notebook.
        string? digitado = null;
        if (endereco != "")
        {
            var s = endereco.Replace("http://", "").Replace("https://", "").TrimEnd('/');
            var c = s.LastIndexOf(':'); if (c > 0) s = s[..c]; // aceita IP:porta, descarta a porta
            // Only an IPv4 literal is kept. A host name or an IPv6 address leaves digitado null,
            // so nothing typed is probed.
            if (IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork) digitado = ip.ToString();
        }
        // Processadora desta sessão mesmo já desconectada = última conectada (Rotas.Ultimo).
        var conectada = Rotas.Conectado; var lembrada = conectada ?? Rotas.Ultimo;
        string? ipLembrado = null;
        if (lembrada != null)
        {
            // The stored address loses its port in the same way. The remembered IP is dropped when
            // it equals the typed one, so the same IP is never probed twice.
            var t = lembrada.Endereco; var k = t.LastIndexOf(':'); if (k > 0) t = t[..k];
            if (IPAddress.TryParse(t, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() != digitado) ipLembrado = ip.ToString();
        }

        // Every collector starts here and they run concurrently. The total wait is set by the
        // slowest one: the 4 s UDP listen, the PowerShell call capped at 12 s, or the IP probes.
        var tUdp = OuvirUdp4001(TimeSpan.FromSeconds(4));
        var tMdns = Mdns(placas, TimeSpan.FromSeconds(2.5));
        var tPs = PowerShellInfo();
        var tFw = Task.Run(Firewall);
        var tSv = Task.Run(Servicos);
        var tUc = UCenterLocal();
        var tUsb = Task.Run(Usb);
        // A missing IP becomes an already finished null task, so WhenAll and .Result below handle
        // every case the same way.
        var tDig = digitado != null ? Sondar(digitado, "digitado") : Task.FromResult<Sonda?>(null);
        var tLem = ipLembrado != null ? Sondar(ipLembrado, conectada != null ? "processadora conectada agora" : "última processadora conectada") : Task.FromResult<Sonda?>(null);

        // All of these tasks are complete after this await, so the .Result reads below do not
        // block.
        await Task.WhenAll(tUdp, tMdns, tPs, tFw, tSv, tUc, tUsb, tDig, tLem);
        var (udpOcupada, udpErro, anuncios) = tUdp.Result;
        var (ucOk, ucLista, ucErro) = tUc.Result;

        // IPs candidatos: anúncio e lista do UCenter (digitado e lembrado já foram sondados à parte).
        var candidatos = new List<(string ip, string origem)>();
        // Announcers come first. UCenter IPs are then added only when non-empty, not loopback and
        // not already in the list.
        foreach (var a in anuncios.Keys) candidatos.Add((a, "anúncio UDP 4001"));
        foreach (var (ip, _) in ucLista)
            if (ip != "" && ip != "127.0.0.1" && !candidatos.Any(x => x.ip == ip)) candidatos.Add((ip, "lista do UCenter local"));
        // The typed and remembered IPs are removed here because they were already probed. At most
        // six candidates remain. For example, with eight announcers only the first six in
        // dictionary order are probed.
        candidatos = candidatos.Where(a => a.ip != digitado && a.ip != ipLembrado).Take(6).ToList();
        // All candidate probes run in parallel. Null results are filtered out.
        var sondas = (await Task.WhenAll(candidatos.Select(a => Sondar(a.ip, a.origem)))).Where(s => s != null).Cast<Sonda>().ToList();
        // The remembered probe is inserted at the front and the typed probe is then inserted
        // before it. The typed IP is therefore listed first and the remembered IP second.
        if (tLem.Result != null) sondas.Insert(0, tLem.Result);
        if (tDig.Result != null) sondas.Insert(0, tDig.Result);

        // ---------- Relatório ----------
        var sb = new StringBuilder();
        // Neighbour lines (viz) come back from PowerShell together with the profiles and UDP
        // owners.
        var (perfis, udp, viz, psErro) = tPs.Result;
        var fwAvisos = tFw.Result.avisos;
        var servicos = tSv.Result;
        sb.AppendLine($"DorveFen {VersaoPrograma()} · diagnóstico de conexão · {DateTime.Now:dd/MM/yyyy HH:mm:ss} · {Environment.OSVersion.VersionString}");
        sb.AppendLine("Executável: " + Environment.ProcessPath);
        sb.AppendLine();
        sb.AppendLine("== Processadora no DorveFen ==");
        if (lembrada == null) sb.AppendLine("- Nenhuma processadora conectada nesta sessão.");
        else sb.AppendLine($"- {(conectada != null ? "Conectada agora" : "Última conectada (desconectada agora)")}: {lembrada.Modelo} · {lembrada.Endereco}{(lembrada.Firmware != "" ? " · firmware " + lembrada.Firmware : "")}");
        sb.AppendLine();
        sb.AppendLine("== Placas de rede do notebook ==");
        foreach (var p in placas)
        {
            // When no profile matches the adapter name, the default tuple has a null category,
            // which is printed as "–".
            var perfil = perfis.FirstOrDefault(x => x.nome == p.Nome);
            sb.AppendLine($"- {p.Nome} [{p.Tipo}] {p.Status}{(p.Mbps > 0 ? $" {p.Mbps} Mb/s" : "")} · {p.Desc}");
            sb.AppendLine("    IPv4: " + (p.Ips.Count == 0 ? "nenhum" : string.Join(", ", p.Ips.Select(x => $"{x.ip}/{x.prefixo} (máscara {Mascara(x.prefixo)})"))) + (p.Dhcp ? " · DHCP" : " · IP fixo"));
            // The Windows category names are translated, and any unknown category is shown as it
            // stands. The profile (network) name is appended only when present.
            sb.AppendLine($"    Gateway: {(p.Gw.Count == 0 ? "–" : string.Join(", ", p.Gw))} · Perfil do Windows: {(perfil.categoria switch { "Public" => "Pública", "Private" => "Privada", "DomainAuthenticated" => "Domínio", null => "–", _ => perfil.categoria })}{(perfil.profile != null ? " (" + perfil.profile + ")" : "")}");
        }
        if (psErro != null) sb.AppendLine("  (perfis de rede: " + psErro + ")");
        sb.AppendLine();
        sb.AppendLine("== Programas NovaStar neste PC ==");
        foreach (var l in servicos) sb.AppendLine("- " + l);
        sb.AppendLine();
        sb.AppendLine("== Porta UDP 4001 (anúncio das VX Pro) ==");
        // The flag comes from the exclusive-bind test inside OuvirUdp4001.
        sb.AppendLine(udpOcupada ? "- Já estava aberta por outro programa (o DorveFen escuta junto, compartilhando)." : "- Livre (só o DorveFen escutando).");
        foreach (var l in udp) sb.AppendLine("    em uso por: " + l);
        if (udpErro != null) sb.AppendLine("- ERRO ao escutar: " + udpErro);
        if (anuncios.Count == 0) sb.AppendLine("- Nenhum anúncio recebido em 4 s.");
        // For each sender the report shows the packet count, up to four distinct sizes, and an
        // interpretation, hex dump and text dump of the first packet only.
        foreach (var (ip, (n, tams, primeiros)) in anuncios)
            sb.AppendLine($"- {ip}: {n} pacote(s), {string.Join("/", tams.Distinct().Take(4))} bytes · " + Interp(primeiros) + $"\n    primeiros 64 bytes: {Hex(primeiros, 64)}\n    texto: {Txt(primeiros, 64)}");

        sb.AppendLine();
        sb.AppendLine("== mDNS (_workstation._tcp, _http._tcp) ==");
        var mdns = tMdns.Result;
        if (mdns.Count == 0) sb.AppendLine("- Nenhuma resposta em 2,5 s.");
        foreach (var (ip, nomes) in mdns)
            sb.AppendLine($"- {ip}: " + string.Join(", ", nomes.Take(4)));

        sb.AppendLine();
        sb.AppendLine("== Firewall do Windows ==");
        foreach (var l in fwAvisos) sb.AppendLine("- " + l);

        sb.AppendLine();
        sb.AppendLine("== UCenter deste PC (127.0.0.1:19999) ==");
        if (!ucOk) sb.AppendLine("- " + (ucErro ?? "não respondeu"));
        else if (ucLista.Count == 0) sb.AppendLine("- respondeu, lista de aparelhos vazia");
        foreach (var (_, texto) in ucLista) sb.AppendLine("- " + texto);

        sb.AppendLine();
        sb.AppendLine("== USB ==");
        // The anonymous object from Usb is turned into a JsonNode so its properties can be read by
        // name. The indexers below depend on the property names itens, nome, id, driver, servico,
        // codigoErro and novaLct in Usb.
        var relUsbNode = System.Text.Json.JsonSerializer.SerializeToNode(tUsb.Result)!;
        var usbItens = relUsbNode["itens"]!.AsArray();
        if (usbItens.Count == 0) sb.AppendLine("- Nenhum aparelho USB NovaStar (0483:5720) nem adaptador USB-serial ligado.");
        foreach (var item in usbItens)
            sb.AppendLine($"- {item!["nome"]} · {item!["id"]} · driver {(item["driver"]!.GetValue<bool>() ? "ok (" + item!["servico"] + ")" : "AUSENTE (código " + item!["codigoErro"] + ")")}");
        if (relUsbNode["novaLct"]!.GetValue<bool>()) sb.AppendLine("- MarsServerProvider aberto (serviço da NovaStar do NovaLCT/Unico; pode rodar sem a janela do NovaLCT): ele segura o USB da processadora.");

        sb.AppendLine();
        sb.AppendLine("== Testes por IP ==");
        if (sondas.Count == 0) sb.AppendLine("- Nenhum IP para testar (nenhum anúncio, nada no UCenter e nenhum IP digitado).");
        foreach (var s in sondas)
        {
            sb.AppendLine($"- {s.Ip} ({s.Origem}) · ping {(s.Ping ? $"ok {s.PingMs} ms" : "sem resposta")} · {FaixaTexto(s.Ip, placas)}");
            sb.AppendLine("    TCP abertas: " + (s.Abertas.Count == 0 ? "nenhuma" : string.Join(", ", s.Abertas)));
            if (s.Fechadas.Count > 0) sb.AppendLine("    TCP fechadas/sem resposta: " + string.Join(", ", s.Fechadas));
            foreach (var h in s.Http) sb.AppendLine("    " + h);
        }

        sb.AppendLine();
        // Shown only after a mapping test has recorded its lines in ProProcessador.
        var mapping = ProProcessador.UltimoTesteMapping;
        if (mapping != null)
        {
            sb.AppendLine("== Último \"Testar mapping\" ==");
            foreach (var l in mapping) sb.AppendLine("- " + l);
            sb.AppendLine();
        }
        sb.AppendLine("== Últimos erros de comando na processadora (o que ela respondeu) ==");
        // These are the processor's replies kept by ProCliente. When the list is empty, the report
        // asks the user to try a command and run the check again.
        var errosLed = ProCliente.UltimosErros();
        if (errosLed.Length == 0) sb.AppendLine("- Nenhum erro registrado nesta sessão (tente um comando, ex.: brilho, e rode o diagnóstico de novo).");
        foreach (var l in errosLed) sb.AppendLine("- " + l);
        sb.AppendLine();
        sb.AppendLine($"(coletado em {t0.Elapsed.TotalSeconds:0.0} s)");

        // The advice is built from the same collected values as the detail sections, so the two
        // always agree.
        var conclusao = Concluir(placas, tPs.Result, tFw.Result, servicos, udpOcupada, udpErro, anuncios, ucOk, ucLista, sondas, digitado, usbItens, relUsbNode["novaLct"]!.GetValue<bool>());
        var conc = new StringBuilder("CONCLUSÃO\n"); foreach (var c in conclusao) conc.AppendLine("• " + c);
        // The conclusion goes above the details, and the whole text is redacted before it is
        // returned.
        var relatorio = conc + "\n" + sb;
        MainForm.Log($"nova: diagnóstico em {t0.Elapsed.TotalSeconds:0.0} s; anúncios {anuncios.Count}; ips testados {sondas.Count}");
        // resumo.api lists the IPs where at least one HTTP line was marked "API OK" by Get.
        return new
        {
            ok = true, conclusao, texto = Limpar(relatorio),
            resumo = new
            {
                anuncios = anuncios.Keys.ToArray(),
                ucenter = ucOk, ucenterAparelhos = ucLista.Count,
                api = sondas.Where(s => s.Http.Any(h => h.Contains("API OK"))).Select(s => s.Ip).ToArray()
            }
        };
    }

    /// <summary>
    /// Appends advice lines in a fixed order. Each rule is checked on its own, so several lines can
    /// appear together. A generic line is added only when no rule fired.
    /// </summary>
    private static List<string> Concluir(List<Placa> placas, (List<(string nome, string? categoria, string? profile)> perfis, List<string> udp, List<string> viz, string? psErro) ps, (List<string> avisos, bool publicaLigada, bool regraBloqueia, bool publicaPermitida, bool regraDesteExe, bool pastaTemp) fw, List<string> servicos, bool udpOcupada, string? udpErro, Dictionary<string, (int n, List<int> tams, byte[] primeiros)> anuncios, bool ucOk, List<(string ip, string texto)> ucLista, List<Sonda> sondas, string? digitado, JsonArray usb, bool novaLct)
    {
        var d = new List<string>();
        // A cable adapter counts only when it is Ethernet and Up.
        var cabo = placas.Where(p => p.Tipo == "Ethernet" && p.Status == "Up").ToList();
        var okHttp = sondas.Where(s => s.Http.Any(h => h.Contains("API OK"))).ToList();
        var ipsSondados = sondas.Select(s => s.Ip).ToList();
        if (okHttp.Count > 0)
        {
            // The port of each success is the first token of its HTTP line. For example, "8088 GET
            // /unico/v1/node/summary → HTTP 200 API OK …" gives "8088".
            d.Add("A API da processadora respondeu em " + string.Join(", ", okHttp.Select(s => s.Ip + " (" + string.Join("/", s.Http.Where(h => h.Contains("API OK")).Select(h => h.Split(' ')[0])) + ")")) + ". A conexão deve funcionar: clique em Procurar e Conectar. Se ainda falhar, envie este relatório para a equipe.");
        }
        // This fires only when there is no live cable, no API reply and no announcement. The text
        // then depends on whether any Ethernet adapter exists at all (disconnected) or none does.
        if (cabo.Count == 0 && okHttp.Count == 0 && anuncios.Count == 0)
            d.Add(placas.Any(p => p.Tipo == "Ethernet") ? "A placa de rede com cabo (Ethernet) está DESCONECTADA: ligue o cabo do notebook na porta ETHERNET de controle da processadora (não nas saídas para os painéis) ou num switch da mesma rede."
                : "O notebook não tem placa de rede com cabo ativa (só Wi-Fi?). Use um adaptador USB-Ethernet e ligue na porta ETHERNET de controle da processadora.");
        // Link-local processor addresses are the probed 169.254 IPs that answered ping or opened a
        // port, plus any 169.254 announcers, with duplicates removed.
        var ll = sondas.Where(s => s.Ip.StartsWith("169.254.") && (s.Ping || s.Abertas.Count > 0)).Select(s => s.Ip).Concat(anuncios.Keys.Where(a => a.StartsWith("169.254."))).Distinct().ToList();
        var cabo169 = cabo.Where(p => p.Ips.Any(x => x.ip.ToString().StartsWith("169.254."))).ToList();
        // Runs once for each live cable adapter that holds a 169.254 address.
        foreach (var p in cabo169)
        {
            if (ll.Count > 0)
            {
                var o = ll[0].Split('.');
                d.Add($"OK: ligação direta pelo cabo (link-local). A placa \"{p.Nome}\" está em 169.254.x.x (IP automático, sem DHCP) e a processadora responde em {string.Join(", ", ll)}, na mesma faixa: a conexão funciona assim. Só uma recomendação para estabilidade (não é erro): IP fixo evita que o endereço mude ao religar; se quiser fixar, use um IP da mesma faixa no notebook (ex.: 169.254.{o[2]}.200, máscara 255.255.0.0, sem gateway) ou mude a processadora e o notebook juntos.");
            }
            else
            {
                string dica;
                var outraEthernet = MesmaFaixa(placas, "192.168.0.10", p.Nome);
                if (outraEthernet != null)
                    dica = $"A placa \"{p.Nome}\" está com IP automático 169.254.x.x, e a placa \"{outraEthernet.Value.placa}\"{NomeRede(ps, outraEthernet.Value.placa)} já está em {outraEthernet.Value.ip}, a mesma faixa do padrão NovaStar (192.168.0.x). Não coloque 192.168.0.20 no cabo com ela ligada: com duas placas na mesma faixa o Windows usa só uma, e a processadora não responde ou a internet cai. Desligue o {outraEthernet.Value.placa} durante o teste e então coloque no cabo o IP fixo 192.168.0.20, máscara 255.255.255.0, sem gateway.";
                else
                    dica = "A placa \"" + p.Nome + "\" está com IP automático 169.254.x.x (sem DHCP na rede da processadora). Coloque IP fixo no notebook na faixa da processadora (padrão de fábrica NovaStar: 192.168.0.10 → use 192.168.0.20, máscara 255.255.255.0, sem gateway).";
                d.Add(dica);
            }
        }
        // One line is added for each pair of adapters that FaixasIp reports as sharing a range.
        foreach (var (a, b, faixa) in FaixasRepetidas(placas))
            d.Add($"As placas \"{a}\" e \"{b}\" estão na mesma faixa ({faixa}): o Windows manda tudo dessa faixa por uma só, e a processadora pode não responder pela placa certa. Desligue a que não leva até a processadora (em geral o Wi-Fi) enquanto controla pelo cabo.");
        foreach (var s in sondas.Where(s => s.Http.Any(h => h.Contains("API OK"))))
        {
            // An IP where the API answered is flagged when the adapter whose subnet contains it is
            // Wi-Fi.
            var faixa = Faixa(s.Ip, placas);
            if (faixa != null && placas.FirstOrDefault(p => p.Nome == faixa)?.Tipo == "Wi-Fi")
                d.Add($"A processadora em {s.Ip} responde pela placa \"{faixa}\"{NomeRede(ps, faixa)}, não pelo cabo: ela está ligada na rede do local. Funciona, mas se o roteador cair o controle cai junto. No show, prefira o cabo direto na porta ETHERNET de controle.");
        }
        var uc = ucLista.Select(x => x.ip).ToList();
        // Every probed or UCenter IP that lies outside all live adapter subnets gets a "different
        // ranges" line with a suggested /24 address.
        foreach (var u in ipsSondados.Concat(uc).Where(x => x != "" && x != "127.0.0.1").Distinct())
        {
            if (Faixa(u, placas) == null)
            {
                // The laptop address shown prefers the first non-link-local cable address, then
                // any cable address, then "(sem IP)".
                var meu = cabo.SelectMany(p => p.Ips).Select(x => x.ip.ToString()).FirstOrDefault(x => !x.StartsWith("169.254.")) ?? cabo.SelectMany(p => p.Ips).Select(x => x.ip.ToString()).FirstOrDefault() ?? "(sem IP)";
                var f = u.Split('.');
                d.Add($"A processadora está em {u} e o notebook em {meu}: faixas diferentes. Mude o IP do notebook para {f[0]}.{f[1]}.{f[2]}.x (ex.: {f[0]}.{f[1]}.{f[2]}.{(f[3] == "200" ? "201" : "200")}), máscara 255.255.255.0, sem gateway.");
            }
        }
        // With no announcement and no API reply, exactly one cause is chosen, in priority order: a
        // listen error, then a blocking rule, then a Public cable profile without a Public allow
        // rule, then a generic hint.
        if (anuncios.Count == 0 && okHttp.Count == 0)
        {
            // Reads true when any live cable adapter's Windows profile category is Public.
            var caboPublico = cabo.Any(p => ps.perfis.Any(x => x.nome == p.Nome && x.categoria == "Public"));
            if (udpErro != null) d.Add("O DorveFen não conseguiu escutar a porta UDP 4001 (" + udpErro + "). Feche outros programas que usam essa porta e tente de novo.");
            else if (fw.regraBloqueia) d.Add("Nenhum anúncio recebido: o Firewall do Windows tem uma regra BLOQUEANDO o DorveFen. Abra \"Permitir um aplicativo pelo Firewall do Windows\", marque o DorveFen em Privada e Pública (ou apague a regra de bloqueio) e procure de novo.");
            else if (fw.publicaLigada && caboPublico && !fw.publicaPermitida) d.Add("Nenhum anúncio recebido: a rede do cabo está como PÚBLICA e o Firewall do Windows bloqueia a entrada do DorveFen nela. Mude a rede para Privada (Configurações › Rede › Ethernet › Perfil de rede: Privada) ou libere o DorveFen no Firewall, e procure de novo. Se ainda assim nada aparecer, o cabo está na porta errada da processadora.");
            else d.Add("Nenhum anúncio recebido: o cabo pode estar na porta errada (use a porta ETHERNET de controle, não as saídas dos painéis), a processadora pode estar desligada/iniciando, ou o Firewall/antivírus está bloqueando. Se souber o IP da processadora, digite no campo e rode o diagnóstico de novo.");
        }
        // These IPs are in a local subnet but opened no port. Whether they answered ping decides
        // which explanation is shown.
        foreach (var s in sondas.Where(s => s.Abertas.Count == 0 && Faixa(s.Ip, placas) != null))
            d.Add(s.Ip + " está na mesma faixa, mas não abriu nenhuma porta" + (s.Ping ? " (o ping responde: o aparelho existe, mas não é uma VX Pro ou o serviço não subiu — espere 1 minuto após ligar)" : " e não responde ao ping: confira o cabo, o IP (pode estar duplicado) e se a processadora terminou de ligar") + ".");
        // These IPs opened ports but gave no API reply. An IP whose only open port is exactly 5200
        // is named a classic VX, and any other set asks for the report to be sent.
        foreach (var s in sondas.Where(s => s.Abertas.Count > 0 && !s.Http.Any(h => h.Contains("API OK"))))
            d.Add(s.Abertas.SequenceEqual(new[] { "5200" }) ? s.Ip + " só abre a porta 5200: é uma VX CLÁSSICA (linha \"VX clássica\"), não VX Pro."
                : s.Ip + " abre as portas " + string.Join(", ", s.Abertas) + ", mas a API da VX Pro não respondeu. Envie este relatório para a equipe.");
        if (ucOk && ucLista.Count > 0)
        {
            // The simulator check compares the IP with 127.0.0.1. It does not look at the
            // "virtual" serial number.
            bool soSimulador = ucLista.All(x => x.ip == "127.0.0.1");
            if (soSimulador && anuncios.Count > 0) d.Add("O Unico/UCenter deste PC só vê simuladores, mas há aparelho anunciando na rede: o DorveFen tenta direto e pelo UCenter do próprio aparelho.");
        }
        if (fw.pastaTemp) d.Add("O DorveFen está rodando de uma pasta temporária (de dentro de um .zip?). O Windows esquece a liberação do firewall a cada vez: instale/extraia o DorveFen numa pasta fixa.");
        // Fires when any USB item of type novastar has driver false.
        if (usb.Any(u => u?["tipo"]?.ToString() == "novastar" && !u["driver"]!.GetValue<bool>())) d.Add("Há processadora NovaStar no USB sem driver: instale o \"NovaLCT Driver\" oficial (libusb0) e replugue. Para VX Pro, use o cabo de REDE na porta Ethernet de controle.");
        if (novaLct)
        {
            // The MarsServerProvider advice is added only when a NovaStar USB device is also
            // present, because otherwise it holds nothing of interest.
            if (usb.Any(u => u?["tipo"]?.ToString() == "novastar")) d.Add("O MarsServerProvider (serviço da NovaStar usado pelo NovaLCT e pelo Unico; pode estar rodando sem a janela do NovaLCT) segura o USB da processadora. Em Processadora › O que está conectado, use \"Liberar o USB para o DorveFen\" (ou feche o NovaLCT pela bandeja › Exit). A conexão pela rede não é afetada.");
        }
        if (d.Count == 0) d.Add("Nada de errado encontrado na rede do notebook. Digite o IP da processadora no campo e rode o diagnóstico de novo, ou envie este relatório para a equipe.");
        return d;
    }

    // ---------- coleta ----------
    private sealed record Placa(string Nome, string Desc, string Tipo, string Status, long Mbps, string Mac, bool Dhcp, List<(System.Net.IPAddress ip, int prefixo)> Ips, List<string> Gw);

    /// <summary>
    /// Lists the non-loopback, non-tunnel adapters with their type, status, speed, MAC, DHCP flag,
    /// IPv4 addresses with prefix, and IPv4 gateways.
    /// </summary>
    private static List<Placa> LerPlacas()
    {
        var res = new List<Placa>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                string tipo = ni.NetworkInterfaceType switch
                {
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit
                        or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx
                        or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet => "Ethernet",
                    _ => ni.NetworkInterfaceType.ToString()
                };
                var desc = ni.Description;
                // Any adapter whose description or name matches one of these words is relabelled
                // "virtual", whatever its interface type.
                if (Regex.IsMatch(desc + " " + ni.Name, "Hyper-V|Virtual|VPN|TAP-|Loopback|VMware|VirtualBox|WAN Miniport|Bluetooth|Wi-Fi Direct", RegexOptions.IgnoreCase)) tipo = "virtual";
                // Virtual adapters are kept only while Up, so a live VPN or Hyper-V adapter still
                // counts in the range checks.
                if (tipo == "virtual" && ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var props = ni.GetIPProperties();
                bool dhcp = false;
                // When reading the IPv4 properties throws, dhcp stays false and the report shows
                // "IP fixo".
                try { dhcp = props.GetIPv4Properties()?.IsDhcpEnabled ?? false; } catch { }
                // Speed is converted from bit/s to Mb/s only for adapters that are Up. For any
                // other adapter it is 0 and the report omits it.
                res.Add(new(
                    ni.Name, desc, tipo, ni.OperationalStatus.ToString(),
                    ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up ? ni.Speed / 1000000 : 0,
                    string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))), dhcp,
                    props.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => (a.Address, a.PrefixLength)).ToList(),
                    props.GatewayAddresses.Where(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(g => g.Address.ToString()).ToList()));
            }
        }
        catch (Exception ex) { MainForm.Log("nova: diagnóstico placas: " + ex.Message); }
        // Sorted with Ethernet first, then Wi-Fi, then the rest. Within each group, Up adapters
        // come first. A failure is logged and the adapters read so far are returned.
        return res.OrderBy(p => p.Tipo == "Ethernet" ? 0 : p.Tipo == "Wi-Fi" ? 1 : 2).ThenBy(p => p.Status != "Up" ? 1 : 0).ToList();
    }

    private static string Mascara(int prefixo)
    {
        // Prefix 0 is handled separately because C# masks a 32-bit shift count to its low five
        // bits, so shifting by 32 would leave all ones. For example, prefix 24 gives 0xFFFFFF00,
        // which is 255.255.255.0.
        uint m = prefixo == 0 ? 0 : 0xFFFFFFFFu << (32 - prefixo);
        return $"{m >> 24}.{(m >> 16) & 255}.{(m >> 8) & 255}.{m & 255}";
    }
    /// <summary>
    /// Packs the four IPv4 octets big-endian into a uint, so subnet masks can be applied with a
    /// bitwise AND.
    /// </summary>
    private static uint U(System.Net.IPAddress ip) { var b = ip.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
    private static string? Faixa(string ip, List<Placa> placas)
    {
        if (!System.Net.IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
        foreach (var p in placas.Where(p => p.Status == "Up"))
            foreach (var (i, pre) in p.Ips) { uint m = pre == 0 ? 0 : 0xFFFFFFFFu << (32 - pre); if ((U(i) & m) == (U(addr) & m)) return p.Nome; }
        return null;
    }
    /// <summary>
    /// Flattens each adapter address into FaixasIp.IpPlaca, so the shared range helpers see one
    /// entry per address with its adapter's name, type and up state.
    /// </summary>
    private static IEnumerable<FaixasIp.IpPlaca> IpsDe(List<Placa> placas) => placas.SelectMany(p => p.Ips.Select(x => new FaixasIp.IpPlaca(p.Nome, p.Tipo, p.Status == "Up", x.ip, x.prefixo)));
    private static (string placa, string ip)? MesmaFaixa(List<Placa> placas, string ip, string exceto) => FaixasIp.MesmaFaixa(IpsDe(placas), ip, exceto);
    private static List<(string a, string b, string faixa)> FaixasRepetidas(List<Placa> placas) => FaixasIp.Repetidas(IpsDe(placas));

    /// <summary>Nome da rede (perfil do Windows) ligada à placa, para a mensagem; vazio se não houver.</summary>
    private static string NomeRede((List<(string nome, string? categoria, string? profile)> perfis, List<string> udp, List<string> viz, string? psErro) ps, string placa)
    {
        // A missing profile yields the default tuple, whose profile is null, so the result is "".
        var rede = ps.perfis.FirstOrDefault(x => x.nome == placa).profile;
        return string.IsNullOrEmpty(rede) ? "" : " (rede \"" + rede + "\")";
    }

    // ---------- leitura do sistema ----------
    /// <summary>Versão de exibição do programa.</summary>
    internal static string VersaoPrograma() => FaixasIp.Rotulo(Application.ProductVersion);

    /// <summary>
    /// Loopback is reported as this PC before any subnet check, since no adapter subnet in the list
    /// contains it.
    /// </summary>
    private static string FaixaTexto(string ip, List<Placa> placas)
    {
        if (ip == "127.0.0.1") return "este PC";
        var faixa = Faixa(ip, placas);
        return faixa == null ? "FORA da faixa de todas as placas do notebook" : "mesma faixa da placa \"" + faixa + "\"";
    }

    /// <summary>
    /// Listens on UDP 4001 for the given time and groups the packets by sender IPv4. For each
    /// sender it keeps the count, every packet size and the first packet's bytes.
    /// </summary>
    private static async Task<(bool ocupada, string? erro, Dictionary<string, (int n, List<int> tams, byte[] primeiros)> res)> OuvirUdp4001(TimeSpan tempo)
    {
        var res = new Dictionary<string, (int, List<int>, byte[])>();
        bool ocupada = false; string? erro = null;
        // An exclusive bind is tried first. If it fails with SocketException, another program
        // already holds the port. The test socket is disposed straight away so the shared bind
        // below can take the port.
        try { using var teste = new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 4001)); } catch (SocketException) { ocupada = true; }
        try
        {
            using var u = new UdpClient(); // ReuseAddress: divide a porta com outros programas que já a escutam
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 4001));
            // The token ends both the pending ReceiveAsync and the loop once the time has passed.
            using var cts = new CancellationTokenSource(tempo);
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var r = await u.ReceiveAsync(cts.Token);
                    // The sender address is mapped to IPv4 so dual-mode results compare equal to
                    // the other dotted strings.
                    var ip = r.RemoteEndPoint.Address.MapToIPv4().ToString();
                    // Packets from 240.* senders are discarded.
                    if (ip.StartsWith("240.")) continue;
                    // The tuple is a value type, so the updated count must be written back. The
                    // size list is shared by reference and grows in place.
                    if (res.TryGetValue(ip, out var cur)) { cur.Item2.Add(r.Buffer.Length); res[ip] = (cur.Item1 + 1, cur.Item2, cur.Item3); }
                    else res[ip] = (1, new List<int> { r.Buffer.Length }, r.Buffer);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { }
            }
        }
        catch (Exception ex) { erro = ex.Message; }
        // erro is set only when the shared bind or the setup fails. Receive errors are swallowed
        // and the loop goes on.
        return (ocupada, erro, res);
    }

    private static string Hex(byte[] b, int n) => string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
    /// <summary>
    /// Printable ASCII (32–126) is kept and every other byte becomes '.'.
    /// </summary>
    private static string Txt(byte[] b, int n) => new(b.Take(n).Select(x => x >= 32 && x < 127 ? (char)x : '.').ToArray());
    private static string Interp(byte[] b)
    {
        var (sn, modelo, porta) = ProDriver.LerAnuncio(b);
        // Labelled as a "NOVA" frame when the first four bytes are the ASCII letters N, O, V, A.
        // Serial number, model and HTTP port come from ProDriver.LerAnuncio and are shown only
        // when it found something.
        var leg = b.Length >= 4 && b[0] == 'N' && b[1] == 'O' && b[2] == 'V' && b[3] == 'A' ? "quadro \"NOVA\"" : "formato desconhecido";
        return (sn != "" || modelo != 0 ? $"{leg}; SN {sn}, {ProDriver.NomeModelo(modelo)}" + (porta > 0 ? $", porta HTTP {porta}" : "") : leg);
    }

    /// <summary>
    /// Sends one mDNS PTR query from each IPv4 address of every Up adapter. It then collects
    /// name-like strings from the replies, keyed by sender IP, until the time runs out.
    /// </summary>
    private static async Task<Dictionary<string, List<string>>> Mdns(List<Placa> placas, TimeSpan tempo)
    {
        var res = new Dictionary<string, List<string>>();
        var socks = new List<UdpClient>();
        try
        {
            var pergunta = ConsultaDns("_workstation._tcp.local", "_http._tcp.local");
            foreach (var ip in placas.Where(p => p.Status == "Up").SelectMany(p => p.Ips).Select(x => x.ip))
            {
                try
                {
                    // Binding to the adapter address with an ephemeral port, and naming it as the
                    // multicast interface, makes each query leave through that adapter. An address
                    // that fails is skipped.
                    var u = new UdpClient(new System.Net.IPEndPoint(ip, 0));
                    u.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ip.GetAddressBytes());
                    socks.Add(u);
                    await u.SendAsync(pergunta, new System.Net.IPEndPoint(System.Net.IPAddress.Parse("224.0.0.251"), 5353));
                }
                catch { }
            }
            using var cts = new CancellationTokenSource(tempo);
            // All sockets are read concurrently. Each receive loop ends when the token cancels,
            // and the resulting exception is swallowed.
            await Task.WhenAll(socks.Select(async u =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        var r = await u.ReceiveAsync(cts.Token);
                        var ip = r.RemoteEndPoint.Address.ToString();
                        // Non-printable bytes become spaces, then runs of four or more name
                        // characters are taken. "local" and entries starting with "_tcp" are
                        // dropped, and at most six names are kept per reply.
                        var nomes = Regex.Matches(System.Text.Encoding.ASCII.GetString(r.Buffer.Select(b => b < 32 || b >= 127 ? (byte)' ' : b).ToArray()), @"[A-Za-z0-9_\-\[\]\:\.]{4,}")
                            .Select(m => m.Value).Where(v => v != "local" && !v.StartsWith("_tcp")).Distinct().Take(6).ToList();
                        // The lock is needed because several receive loops write at once. The
                        // first reply from an IP wins and later ones are ignored.
                        lock (res) { if (!res.ContainsKey(ip)) res[ip] = nomes; }
                    }
                }
                catch { }
            }));
        }
        catch (Exception ex) { MainForm.Log("nova: mDNS: " + ex.Message); }
        finally { foreach (var u in socks) u.Dispose(); }
        return res;
    }

    /// <summary>
    /// Builds a DNS query packet with one PTR question for each name.
    /// </summary>
    private static byte[] ConsultaDns(params string[] nomes)
    {
        // Twelve header bytes: ID 0, flags 0, then QDCOUNT, whose low byte is the number of names,
        // so more than 255 names would overflow it.
        var b = new List<byte> { 0, 0, 0, 0, 0, (byte)nomes.Length, 0, 0, 0, 0, 0, 0 }; // QDCOUNT = nomes
        foreach (var n in nomes)
        {
            // Each label is written as its length in one byte followed by its ASCII bytes. For
            // example, "_http._tcp.local" becomes 5 "_http" 4 "_tcp" 5 "local" 0.
            foreach (var r in n.Split('.')) { b.Add((byte)r.Length); b.AddRange(System.Text.Encoding.ASCII.GetBytes(r)); }
            // Type 12 is PTR. Class 0x8001 is IN with the top bit set, which under mDNS asks for a
            // unicast reply.
            b.Add(0); b.AddRange(new byte[] { 0, 12, 0x80, 1 });
        }
        return b.ToArray();
    }

    /// <summary>
    /// Runs ScriptPs and turns its JSON into the profile list, the UDP 4001 owner lines and the
    /// neighbour lines. On failure, the partial lists are returned together with the error text.
    /// </summary>
    private static async Task<(List<(string nome, string? categoria, string? profile)> perfis, List<string> udp, List<string> viz, string? erro)> PowerShellInfo()
    {
        var perfis = new List<(string, string?, string?)>(); var udp = new List<string>(); var viz = new List<string>(); string? err = null;
        try
        {
            // -EncodedCommand takes base64 of UTF-16LE text, so the script runs without any
            // command-line quoting.
            var si = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(
                ScriptPs)))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // A saída é lida em paralelo com a espera, para o PowerShell não travar com o buffer cheio.
            using var p = Process.Start(si)!;
            var saida = p.StandardOutput.ReadToEndAsync();
            // The process gets 12 s. After that, the whole process tree is killed and the lists
            // stay empty.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch { } return (perfis, udp, viz, "PowerShell demorou demais"); }
            var j = JsonNode.Parse((await saida).Trim());
            foreach (var x in Lista(j?["p"])) perfis.Add((x?["a"]?.ToString() ?? "", x?["c"]?.ToString(), x?["n"]?.ToString()));
            var meuPid = Environment.ProcessId.ToString();
            // This process's own 4001 endpoint is left out, since OuvirUdp4001 is listening at the
            // same moment.
            foreach (var x in Lista(j?["u"]).Where(x => x?["pid"]?.ToString() != meuPid)) udp.Add($"{x?["p"]} (PID {x?["pid"]}) em {x?["e"]}");
            foreach (var x in Lista(j?["v"])) viz.Add($"{x?["i"]} [{x?["m"]}] {x?["s"]} em {x?["a"]}");
        }
        catch (Exception ex) { err = ex.Message; }
        return (perfis, udp, viz, err);
    }
    /// <summary>
    /// Accepts an array, a single object (treated as one element), or anything else (treated as
    /// empty), so the loops above work whatever shape a key has.
    /// </summary>
    private static IEnumerable<JsonNode?> Lista(JsonNode? n) => n is JsonArray a ? a : n is JsonObject o ? new[] { o } : Array.Empty<JsonNode?>();

    /// <summary>Firewall do Windows pela API COM (HNetCfg.FwPolicy2): estado de cada perfil e as regras do DorveFen
    /// (até 12), marcando regra de entrada ativa deste executável que bloqueia ou libera UDP na rede Pública.</summary>
    private static (List<string> avisos, bool publicaLigada, bool regraBloqueia, bool publicaPermitida, bool regraDesteExe, bool pastaTemp) Firewall()
    {
        // Counts as public-on only when profile bit 4 is enabled. The other flags are set by the
        // rule loop.
        var avisos = new List<string>(); bool publicaLigada = false, regraBloqueia = false, publicaPermitida = false, regraDesteExe = false;
        var exeAtual = Environment.ProcessPath ?? "";
        // The path counts as temporary when it is under the temp folder or contains ".zip"
        // anywhere.
        bool pastaTemp = exeAtual.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase) || exeAtual.Contains(".zip", StringComparison.OrdinalIgnoreCase);
        try
        {
            // When the ProgID is not registered, the method returns only the notice and the
            // pastaTemp flag.
            var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (t == null) { avisos.Add("API do firewall indisponível"); return (avisos, false, false, false, false, pastaTemp); }
            dynamic fw = Activator.CreateInstance(t)!;
            // A bitmask of the active profiles: 1 Domain, 2 Private, 4 Public.
            int atual = (int)fw.CurrentProfileTypes;
            foreach (var (bit, nome) in new[] { (1, "Domínio"), (2, "Privada"), (4, "Pública") })
            {
                // Each profile property is indexed by the profile bit. In DefaultInboundAction, 0
                // means block and 1 means allow.
                bool on = (bool)fw.FirewallEnabled[bit]; bool bl = (bool)fw.BlockAllInboundTraffic[bit]; int act = (int)fw.DefaultInboundAction[bit];
                if (bit == 4 && on) publicaLigada = true;
                avisos.Add($"Perfil {nome}: {(on ? "ligado" : "DESLIGADO")}{((atual & bit) != 0 ? " (ativo agora)" : "")}{(bl ? " · BLOQUEIA TODA ENTRADA" : "")} · entrada padrão {(act == 0 ? "bloquear" : "permitir")}");
            }
            var nomeExe = Path.GetFileName(exeAtual);
            int qtd = 0;
            // Every rule is enumerated. A rule is kept when its application path ends with this
            // exe's file name or with DorveFen.exe, or when its name contains DorveFen.
            foreach (object rObj in (System.Collections.IEnumerable)fw.Rules)
            {
                dynamic r = rObj;
                string app = r.ApplicationName ?? "";
                string nomeRegra = r.Name ?? "";
                // A rule matches by this exe's file name, by the literal DorveFen.exe name, or by
                // "DorveFen" in the rule name.
                if (!app.EndsWith("\\" + nomeExe, StringComparison.OrdinalIgnoreCase) && !app.EndsWith(@"\DorveFen.exe", StringComparison.OrdinalIgnoreCase)
                    && !nomeRegra.Contains("DorveFen", StringComparison.OrdinalIgnoreCase)) continue;
                // Counting goes on past 12 so the total is known, but only the first 12 matches
                // are described or checked for flags.
                if (++qtd > 12) continue;
                int dir = (int)r.Direction;
                int acao = (int)r.Action;
                int perfis = (int)r.Profiles;
                int proto = (int)r.Protocol;
                bool ativa = (bool)r.Enabled;
                bool esteExe = app.Equals(exeAtual, StringComparison.OrdinalIgnoreCase);
                // int.MaxValue means the rule applies to all profiles. Otherwise the listed names
                // come from bits 1, 2 and 4.
                string listaPerfis = perfis == int.MaxValue ? "todos" : string.Join("+", new[] { (1, "Domínio"), (2, "Privada"), (4, "Pública") }.Where(x => (perfis & x.Item1) != 0).Select(x => x.Item2));
                // Protocol numbers: 256 any, 17 UDP, 6 TCP. Any other number is printed as it
                // stands.
                string protoTexto = proto switch { 256 => "qualquer", 17 => "UDP", 6 => "TCP", _ => proto.ToString() };
                avisos.Add($"Regra \"{nomeRegra}\": {(dir == 1 ? "entrada" : "saída")} · {(acao == 1 ? "PERMITIR" : "BLOQUEAR")} · {protoTexto} · perfis {listaPerfis} · {(ativa ? "ativa" : "desativada")}{(esteExe ? " · este executável" : " · outro caminho: " + app)}");
                // Only an enabled inbound rule whose path equals this exact executable sets the
                // flags. Rules for another copy of DorveFen.exe are listed but do not count.
                if (ativa && dir == 1 && esteExe)
                {
                    regraDesteExe = true;
                    bool udpOuQualquer = proto is 17 or 256;
                    if (acao == 0 && udpOuQualquer) regraBloqueia = true;
                    // The Public allow flag needs an allow action, UDP or any protocol, and the
                    // Public bit in the rule's profiles.
                    if (acao == 1 && udpOuQualquer && (perfis & 4) != 0) publicaPermitida = true;
                }
            }
            if (qtd == 0) avisos.Add("Nenhuma regra para o DorveFen (na primeira busca o Windows deveria perguntar \"Permitir acesso\").");
            else if (qtd > 12) avisos.Add($"(+{qtd - 12} regras do DorveFen não listadas)");
            // Shown only when DorveFen rules exist but none is an enabled inbound rule for this
            // exact path.
            if (!regraDesteExe && qtd > 0) avisos.Add("Nenhuma regra de entrada ativa aponta para ESTE executável: " + exeAtual);
            if (pastaTemp) avisos.Add("Atenção: o DorveFen roda de uma pasta temporária; a liberação do firewall vale só para este caminho.");
        }
        catch (Exception ex) { avisos.Add("Não consegui ler o firewall: " + ex.Message); }
        return (avisos, publicaLigada, regraBloqueia, publicaPermitida, regraDesteExe, pastaTemp);
    }

    /// <summary>Serviços do UCenter/Unico/NovaStar no Windows, instalação do Unico e programas NovaStar abertos.</summary>
    private static List<string> Servicos()
    {
        var avisos = new List<string>();
        try
        {
            // Any service whose name contains UCenter, Unico or Nova is listed with its state,
            // start mode and image path.
            using var s = new System.Management.ManagementObjectSearcher("SELECT Name,State,StartMode,PathName FROM Win32_Service WHERE Name LIKE '%UCenter%' OR Name LIKE '%Unico%' OR Name LIKE '%Nova%'");
            int n = 0;
            foreach (System.Management.ManagementObject o in s.Get())
                using (o) { n++; avisos.Add($"Serviço {o["Name"]}: {o["State"]} (início {o["StartMode"]}) · {o["PathName"]}"); }
            if (n == 0) avisos.Add($"Serviço UCenter: não instalado (Unico não instalado neste PC — normal; o DorveFen não depende dele).");
        }
        catch (Exception ex) { avisos.Add("Serviços: " + ex.Message); }
        var programas = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Both spellings of the vendor folder are checked under Program Files. The first existing
        // path wins.
        var unico = new[] { Path.Combine(programas, "Nova Star", "Unico", "unico", "unico.exe"), Path.Combine(programas, "NovaStar", "Unico", "unico", "unico.exe") }
            .FirstOrDefault(File.Exists);
        avisos.Add("Unico.exe: " + (unico != null ? "instalado (" + unico + ")" : "não encontrado em Arquivos de Programas"));
        // A process is reported when its name starts with any of these prefixes, compared
        // case-insensitively.
        var nomes = new[] { "unico", "UServer", "ucenter_win", "MarsServerProvider", "marsproxy", "NovaLCT", "NovaLCT-Mars" };
        var lista = new List<string>();
        foreach (var p in Process.GetProcesses())
        {
            try { var nm = p.ProcessName; if (nomes.Any(x => nm.StartsWith(x, StringComparison.OrdinalIgnoreCase))) lista.Add(nm); } catch { }
            finally { p.Dispose(); }
        }
        // Repeated names are grouped with a count. For example, two "unico" processes show as
        // "unico ×2".
        avisos.Add("Abertos agora: " + (lista.Count == 0 ? "nenhum (Unico, UServer, NovaLCT, MarsServerProvider fechados)" : string.Join(", ", lista.GroupBy(x => x).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key))));
        if (lista.Any(x => x.StartsWith("UServer", StringComparison.OrdinalIgnoreCase))) avisos.Add("UServer aberto = simulador do Unico rodando neste PC.");
        if (lista.Any(x => x.StartsWith("MarsServerProvider", StringComparison.OrdinalIgnoreCase))) avisos.Add("MarsServerProvider aberto (serviço da NovaStar usado pelo NovaLCT/Unico, pode rodar sem a janela do NovaLCT): segura o USB das processadoras.");
        return avisos;
    }

    /// <summary>
    /// Asks the UCenter on this PC for its device list and returns one (ip, text) pair per device.
    /// </summary>
    private static async Task<(bool ok, List<(string ip, string texto)> lista, string? erro)> UCenterLocal()
    {
        var res = new List<(string, string)>();
        try
        {
            // A short 800 ms port check comes first, so a PC without Unico is reported as normal
            // without waiting for the HTTP timeout.
            if (!await ProDriver.PortaAberta("127.0.0.1", 19999, 800)) return (false, res, "não está rodando (porta 19999 fechada) — normal sem o Unico instalado");
            using var r = await web.GetAsync("http://127.0.0.1:19999/unico/v1/ucenter/device-list?clientType=0");
            var j = JsonNode.Parse(await r.Content.ReadAsStringAsync());
            // A missing data.list is read as an empty list, which the report shows as an empty
            // device list.
            var arr = j?["data"]?["list"]?.AsArray() ?? new JsonArray();
            foreach (var d in arr)
            {
                if (d == null) continue;
                // The serial number is read from "SN" first, then from "sn".
                var ip = d["ip"]?.ToString() ?? ""; var sn = d["SN"]?.ToString() ?? d["sn"]?.ToString() ?? "";
                var ls = string.Join(", ", (d["protocols"]?.AsArray() ?? new JsonArray()).Select(p => $"{p?["linkType"]} {p?["port"]}"));
                // A serial number starting with "virtual" is marked as a simulator. A non-numeric
                // modelId throws and ends in the catch below.
                res.Add((ip, $"{ProDriver.NomeModelo(d["modelId"]?.GetValue<int>() ?? 0)} · {d["deviceName"]} · {ip} · SN {sn}{(sn.StartsWith("virtual") ? " (simulador)" : "")} · online {d["online"]} · {ls}"));
            }
            return (true, res, null);
        }
        catch (Exception ex) { return (false, res, "erro: " + ex.Message); }
    }

    // ---------- sondagem de IP ----------
    private sealed record Sonda(string Ip, string Origem, bool Ping, long PingMs, List<string> Abertas, List<string> Fechadas, List<string> Http);

    /// <summary>
    /// Probes one IP: ping, TCP connects to every port in PortasTcp, then HTTP requests on the open
    /// ports. Everything is returned as a Sonda.
    /// </summary>
    private static async Task<Sonda?> Sondar(string ip, string origem)
    {
        bool ping = false; long ms = 0;
        // Até duas tentativas de ping, em paralelo com a sondagem das portas TCP.
        var tPing = Task.Run(async () => { for (int i = 0; i < 2 && !ping; i++) try { using var p = new Ping(); var r = await p.SendPingAsync(ip, 1000); if (r.Status == IPStatus.Success) { ping = true; ms = r.RoundtripTime; } } catch { } });
        var abertas = new List<int>(); var fechadas = new List<string>();
        // All ports are tried in parallel with 1.5 s each. The lock guards the two shared lists.
        await Task.WhenAll(PortasTcp.Select(async p =>
        {
            var (aberta, motivo) = await Tcp(ip, p, 1500);
            lock (abertas) { if (aberta) abertas.Add(p); else fechadas.Add($"{p} ({motivo})"); }
        }));
        await tPing;
        // Sorting means the HTTP lines come out in port order.
        abertas.Sort();
        var http = new List<string>();
        foreach (var p in abertas)
        {
            if (p == 5200 || p == 5500) continue;
            // Only 443 and 19998 are queried over https.
            bool tls = p == 443 || p == 19998;
            string esquema = tls ? "https" : "http";
            if (p == 19999)
                http.Add($"{p} GET ucenter/device-list → " + await Get($"http://{ip}:{p}/unico/v1/ucenter/device-list?clientType=0"));
            else
            {
                // The path under /unico/v1 is tried first. The bare /node/summary path is tried
                // only when the first answer is not marked API OK.
                var a = await Get($"{esquema}://{ip}:{p}/unico/v1/node/summary?nodeId=1");
                http.Add($"{p} GET /unico/v1/node/summary → {a}");
                if (!a.Contains("API OK")) http.Add($"{p} GET /node/summary → " + await Get($"{esquema}://{ip}:{p}/node/summary?nodeId=1"));
            }
        }
        // The forwarding request always targets port 8088 on the same IP and sends it as headers.
        if (abertas.Contains(19999))
            // Via UCenter: o endereço/porta passam como CABEÇALHOS (ip/port/protocol), não na rota.
            http.Add("19999 repasse (ip/port 8088) node/summary → " + await Get($"http://{ip}:19999/unico/v1/node/summary?nodeId=1", (ip, 8088)));
        // Closed ports are sorted by the number before the reason. For example, "8080 (recusada)"
        // sorts as 8080.
        return new Sonda(ip, origem, ping, ms, abertas.Select(x => x.ToString()).ToList(), fechadas.OrderBy(x => int.Parse(x.Split(' ')[0])).ToList(), http);
    }

    /// <summary>
    /// Tries one TCP connect within ms milliseconds. On failure the reason is "sem resposta" after
    /// a timeout, "recusada" after a refusal, or else the socket error code or exception type name.
    /// </summary>
    private static async Task<(bool, string)> Tcp(string ip, int porta, int ms)
    {
        try
        {
            using var t = new TcpClient();
            using var cts = new CancellationTokenSource(ms);
            await t.ConnectAsync(ip, porta, cts.Token);
            return (true, "");
        }
        catch (OperationCanceledException) { return (false, "sem resposta"); }
        catch (SocketException ex) { return (false, ex.SocketErrorCode == SocketError.ConnectionRefused ? "recusada" : ex.SocketErrorCode.ToString()); }
        catch (Exception ex) { return (false, ex.GetType().Name); }
    }

    /// <summary>GET por HTTP ou HTTPS (certificado auto-assinado da processadora é aceito em IP local) e devolve
    /// status + começo do corpo, SANITIZADO (senha e token nunca saem do PC).
    /// Via UCenter (via != null): cabeçalhos ip/port/protocol na própria chamada.</summary>
    private static async Task<string> Get(string url, (string ip, int porta)? via = null)
    {
        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            // Every request carries the ClientType: 0 header.
            req.Headers.TryAddWithoutValidation("ClientType", "0");
            // In forwarding mode the target ip, port and protocol travel as headers while the URL
            // points at the UCenter.
            if (via.HasValue) { req.Headers.TryAddWithoutValidation("ip", via.Value.ip); req.Headers.TryAddWithoutValidation("port", via.Value.porta.ToString()); req.Headers.TryAddWithoutValidation("protocol", "http"); }
            using var r = await web.SendAsync(req);
            var txt = await r.Content.ReadAsStringAsync();
            bool ok = false;
            // The reply is marked API OK only when it is JSON with code "0" and data holding
            // either modelId or list. Bodies that are not JSON stay unmarked.
            try { var j = JsonNode.Parse(txt); ok = j?["code"]?.ToString() == "0" && (j["data"]?["modelId"] != null || j["data"]?["list"] != null); } catch { }
            // Whitespace is collapsed, secret fields are masked, and the text is cut to 300
            // characters with an ellipsis.
            var corpo = Limpar(Regex.Replace(txt, @"\s+", " "));
            return $"HTTP {(int)r.StatusCode}{(ok ? " API OK" : "")} · {(corpo.Length > 300 ? corpo[..300] + "…" : corpo)}";
        }
        catch (TaskCanceledException) { return "tempo esgotado (3 s)"; }
        catch (HttpRequestException ex) { return "erro: " + (ex.InnerException?.Message ?? ex.Message); }
        catch (Exception ex) { return "erro: " + ex.Message; }
    }

    /// <summary>
    /// Masks the string value of any JSON key named password, passwd, pwd, token, accessToken,
    /// access_token, secret or key, ignoring case. For example, "token": "abc" becomes "token":
    /// "***". Non-string values are left unchanged.
    /// </summary>
    private static string Limpar(string s) => Regex.Replace(s, "(\"(?:password|passwd|pwd|token|accessToken|access_token|secret|key)\"\\s*:\\s*)\"[^\"]*\"", "$1\"***\"", RegexOptions.IgnoreCase);
}
