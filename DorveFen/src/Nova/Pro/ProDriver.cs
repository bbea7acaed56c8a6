using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DorveFen.Nova.Pro;

/// Driver da linha VX Pro / VC Pro (produtos <i>pro</i> dos IDs Nova).
///   • LOCAL: o PC e a processadora na mesma rede — API REST em
///     http://ip:8088/unico/v1/ (candidatos http:8088, http:8080, http:8081, https:19998,
///     https:443) (<see cref="ProCliente"/>).
///   • REMOTO: a API é alcançada através do UCenter (porta 19999) (<see cref="ProProcessador"/>).
/// Aparelho encontrado pela varredura já traz o caminho exato (<see cref="RotaPro"/>), para o
/// "Testar" não precisar redescobrir nada.
public sealed partial class ProDriver : IDriver
{
    public string Linha => LinhaIds.Pro;

    /// <summary>Nome de cada modelo da linha pro pelo ID Nova.</summary>
    internal static readonly Dictionary<int, string> Modelos = new()
    {
        [25129] = "VX400 Pro",
        [25130] = "VX600 Pro",
        [25131] = "VX1000 Pro",
        [25132] = "VX2000 Pro",
        [25127] = "VC6 Pro",
        [25128] = "VC10 Pro",
        [25163] = "VC16 Pro",
        [25162] = "VC24 Pro",
    };

    internal static readonly Dictionary<int, int> Portas = new()
    {
        [25129] = 4, [25130] = 6, [25131] = 10, [25132] = 20,
        [25127] = 6, [25128] = 10, [25163] = 16, [25162] = 24,
    };

    // Aparelhos vistos pela varredura: o endereço exato da API varia, então o driver guarda a
    // rota boa de cada um em vez de redescobrir a cada operação.
    private static readonly ConcurrentDictionary<string, RotaPro> rotas = new();

    internal static readonly (string linkType, int port)[] Candidatos =
    {
        ("http", 8088), ("http", 8080), ("http", 8081), ("https", 19998), ("https", 443),
    };

    /// <summary>Nome do modelo a partir do <c>modelId</c> do aparelho —
    /// inclusive de modelos que não estão no <see cref="Modelos"/>.</summary>
    internal static string NomeModelo(int id) =>
        Modelos.TryGetValue(id, out var n) ? n : Suportados.NomeDoId(id);

    // ---- Procurar ----
    // A listagem do UCenter corre primeiro e vale sozinha; a escuta dos anúncios roda em
    // paralelo e só acrescenta o que a listagem não viu.
    public async Task<IEnumerable<Aparelho>> Procurar(CancellationToken ct)
    {
        var lista = new List<Aparelho>();
        // The listener starts before the UCenter call so its 2.5 s window overlaps that request.
        // It is only awaited after the list is built, so the search takes about as long as the
        // slower of the two.
        var escuta = OuvirAnuncios(TimeSpan.FromSeconds(2.5), ct);  // anúncios UDP 4001 da rede
        // 1) O UCenter do PC (127.0.0.1:19999) já conhece os aparelhos da rede
        //    (device-list traz o IP de cada um).
        JsonNode? d = null;
        try
        {
            using var uc = new ProCliente("127.0.0.1", 19999, "http");
            d = await uc.Get("ucenter/device-list?clientType=0", 3);
        }
        catch (ProCliente.ErroApi) { /* sem UCenter ou sem nenhum aparelho cadastrado */ }

        var n = d?["list"]?.AsArray() ?? new JsonArray();
        // Os aparelhos da LISTA vão em paralelo: cada um abre a API dele (até um timeout de 3 s),
        // e em série a listagem de N aparelhos levava N × 3 s; assim custa o do mais demorado.
        foreach (var x in await Task.WhenAll(n.Where(x => x != null).Select(x => Montar(x, true))))
            if (x != null) lista.Add(x);

        // 2) Anúncios UDP 4001 que ouvimos acima: cada aparelho anuncia o IP e a porta da API.
        //    Quem já veio pelo UCenter fica; o resto consulta a API do próprio IP.
        var ips = await escuta;
        var jaTem = new HashSet<string>(lista.Select(a => a.Endereco.Split(':')[0]));
        var extras = await Task.WhenAll(ips.Where(x => !jaTem.Contains(x.Key)).Select(async x =>
        {
            var (sn, modelo, porta) = x.Value;
            try
            {
                // O anúncio já diz em qual porta a API dele escuta: uma consulta só basta.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                // With no port in the announcement, porta 0 reaches PorEndereco and it sweeps all
                // candidate ports within the same 5 s budget.
                var enderecoAnunciado = porta > 0 ? $"{x.Key}:{porta}" : x.Key;
                var achado = await PorEndereco(enderecoAnunciado, cts.Token);
                if (achado != null) return achado;
            }
            catch (Exception e) { MainForm.Log("nova: anúncio de " + x.Key + " sem API: " + e.Message); }
            // A API não respondeu mas o aparelho anunciou: aparece assim mesmo (como "achado na rede").
            var id = "pro:" + (sn != "" ? sn : "ip-" + x.Key);
            var modeloNome = modelo > 0 ? NomeModelo(modelo) : "VX Pro / VC Pro (anúncio na rede)";
            return new Aparelho(id, LinhaIds.Pro, modeloNome, "anunciou na rede, mas a API ainda não respondeu",
                $"{x.Key}:{(porta > 0 ? porta : 8088)}", sn, "");
        }));
        // An empty serial matches nothing here, so two serial-less devices are both kept as long
        // as their Ids differ.
        foreach (var a in extras)
            if (a != null && !lista.Any(x => x.Id == a.Id || (a.Serie != ""  && x.Serie  == a.Serie)))
                lista.Add(a);
        return lista;
    }

    /// <summary>Ouve os anúncios UDP 4001 da rede por um tempo e devolve IP → (série,
    /// modelId, porta da API) lidos do corpo JSON de cada anúncio.</summary>
    private static async Task<Dictionary<string, (string sn, int modelo, int porta)>> OuvirAnuncios(
        TimeSpan tempo, CancellationToken ct)
    {
        var ips = new Dictionary<string, (string sn, int modelo, int porta)>();
        try
        {
            using var u = new UdpClient();
            // ReuseAddress has to be set before Bind. Without it, Bind fails when another program
            // already holds 4001, and the outer catch returns an empty dictionary.
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);  // divide a porta 4001 com quem mais a escuta
            u.Client.Bind(new IPEndPoint(IPAddress.Any, 4001));
            using var fim = CancellationTokenSource.CreateLinkedTokenSource(ct);
            fim.CancelAfter(tempo);
            // The loop has no time check of its own. Cancelling fim makes ReceiveAsync throw
            // OperationCanceledException, and that exception is what ends the loop.
            while (!fim.IsCancellationRequested)
            {
                try
                {
                    var r = await u.ReceiveAsync(fim.Token);
                    // MapToIPv4 gives the same dotted string that the device-list "ip" field and
                    // the jaTem lookup compare against.
                    var ip = r.RemoteEndPoint.Address.MapToIPv4().ToString();
                    if (ip.StartsWith("240.") || ip.StartsWith("127.")) continue;  // próprio PC
                    var (sn, modelo, porta) = LerAnuncio(r.Buffer);
                    // Prefere o anúncio que trouxe série.
                    if (!ips.TryGetValue(ip, out var atual) || (atual.sn == "" && sn != ""))
                        ips[ip] = (sn, modelo, porta);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { /* ICMP unreachable de algum host antes do datagrama — ignora */ }
            }
        }
        catch (Exception e) { MainForm.Log("nova: escuta UDP 4001: " + e.Message); }
        return ips;
    }

    /// <summary>Lê um datagrama 4001: corpo JSON com SN/modelId e a porta da API (protocol http).
    /// Tenta de trás pra diante — há anúncios com lixo após o fechamento do JSON.</summary>
    internal static (string sn, int modelo, int porta) LerAnuncio(byte[] b)
    {
        var sn = "";
        var modelo = 0;
        var porta = 0;
        try
        {
            var txt = Encoding.UTF8.GetString(b);
            // Each '{' is tried as a start. For each start, the inner loop tries every '}' from
            // the last one backwards until a slice parses. Example: in {"SN":"A"}xx} the whole
            // text fails, then the slice ending at the first '}' parses.
            for (var i = txt.IndexOf('{'); i >= 0 && i < txt.Length; i = txt.IndexOf('{', i + 1))
            {
                var fim = txt.LastIndexOf('}');
                // No '}' after this '{' means no later '{' can close either.
                if (fim <= i) break;
                JsonNode? j = null;
                for (var k = fim; k > i && j == null; k = txt.LastIndexOf('}', k - 1))
                {
                    try { j = JsonNode.Parse(txt[i..(k + 1)]); } catch { /* fecha no '}' anterior */ }
                }
                if (j is not JsonObject o) continue;
                // PascalCase primeiro: as chaves são case-sensitive e o aparelho manda "SN".
                sn = o["SN"]?.ToString() ?? o["sn"]?.ToString() ?? sn;
                if (int.TryParse(o["modelId"]?.ToString(), out var m)) modelo = m;
                // Only the first "http" entry's port is taken. "https" entries are ignored, so
                // porta stays 0 for an https-only announcement.
                foreach (var p in o["protocols"] as JsonArray ?? new JsonArray())
                    if (p?["linkType"]?.ToString() == "http" &&
                        int.TryParse(p["port"]?.ToString(), out var pt)) { porta = pt; break; }
                // The loop stops at the first object that gave a serial or a modelId. Otherwise it
                // moves on to the next '{', e.g. a nested object.
                if (sn != "" || modelo != 0) break;
            }
        }
        catch { /* anúncio de outro tipo — ignora */ }
        return (sn, modelo, porta);
    }

    /// <summary>Monta o Aparelho a partir de uma entrada do device-list do UCenter, descobrindo o
    /// endereço certo da API (a porta anunciada no IP direto, ou pelo UCenter local).</summary>
    private static async Task<Aparelho?> Montar(JsonNode x, bool doUCenterLocal)
    {
        var sn = x["SN"]?.ToString() ?? x["sn"]?.ToString() ?? "";
        var ip = x["ip"]?.ToString() ?? "";
        // Entries without serial or IP become null and are filtered out by the caller.
        if (sn == "" || ip == "") return null;
        // Rota inicial: o IP de cara e, se o UCenter anunciou alguma, a porta dele.
        int pHttp = 0, pHttps = 0;
        foreach (var p in x["protocols"]?.AsArray() ?? new JsonArray())
        {
            var l = p?["linkType"]?.ToString();
            if (l == "http" && pHttp == 0) pHttp = p!["port"]?.GetValue<int>() ?? 0;
            if (l == "https" && pHttps == 0) pHttps = p!["port"]?.GetValue<int>() ?? 0;
        }
        // Precedence is the first http port, then the first https port, then http 8088.
        var rota = pHttp > 0 ? new RotaPro("http", ip, pHttp, "/unico/v1/")
            : pHttps > 0     ? new RotaPro("https", ip, pHttps, "/unico/v1/")
            : new RotaPro("http", ip, 8088, "/unico/v1/");
        var modelo = x["modelId"]?.GetValue<int>() ?? 0;
        var fw = "";
        try
        {
            using var c = new ProCliente(rota);
            var s = await c.Get("node/summary?nodeId=1", 2);
            fw = s?["version"]?.ToString() ?? "";
        }
        catch (ProCliente.ErroApi) when (doUCenterLocal && ip != "127.0.0.1")
        {
            // O IP direto não respondeu (aparelho em outra rede/VLAN): tenta pelo UCenter local,
            // que encaminha ao aparelho. A listagem do UCenter confirma que o aparelho está lá.
            var viaUc = rota with { ProxyHost = "127.0.0.1", ProxyPorta = 19999 };
            try
            {
                using var c = new ProCliente(viaUc);
                var s = await c.Get("node/summary?nodeId=1", 3);
                fw = s?["version"]?.ToString() ?? "";
                // rota is switched to the proxied route only after it answered. Otherwise the
                // direct route is what gets stored in rotas.
                rota = viaUc;
            }
            catch { /* aparece como "achado na rede" com a rota do anúncio */ }
        }
        catch { /* aparece como "achado na rede", sem firmware */ }
        var nome = x["deviceName"]?.ToString() ?? "";
        if (sn.StartsWith("virtual")) nome += " (simulador)";
        var a = new Aparelho("pro:" + sn, LinhaIds.Pro, NomeModelo(modelo), nome,
            rota.Endereco, sn, fw);
        // The device is returned and remembered even when no firmware was read. A later discovery
        // of the same Id overwrites the route.
        rotas[a.Id] = rota;
        return a;
    }

    // ---- Endereço digitado ----
    public async Task<Aparelho?> PorEndereco(string endereco, CancellationToken ct)
    {
        endereco = endereco.Trim();
        // COM = serial RS‑232, USB = porta de comunicação central: não é caminho de rede do VX Pro.
        if (endereco.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
            endereco.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || endereco == "")
            return null;
        var (host, porta) = Separar(endereco);
        var (achado, _) = await Sondar(host, porta, ct);
        if (achado == null) return null;
        var (rota, s) = achado.Value;
        // Without "sn" in the summary, the host becomes the serial, and the Id becomes
        // "pro:<host>".
        var sn = s["sn"]?.ToString() ?? host;
        var modelo = s["modelId"]?.GetValue<int>() ?? 0;
        var nome = s["general"]?["name"]?.ToString() ?? "";
        if (sn.StartsWith("virtual")) nome += " (simulador)";
        var a = new Aparelho("pro:" + sn, LinhaIds.Pro, NomeModelo(modelo), nome, rota.Endereco, sn,
            s["version"]?.ToString() ?? "");
        rotas[a.Id] = rota;
        return a;
    }

    /// <summary>Separa "IP:porta" (ou só o IP) do endereço digitado; porta 0 = varre as portas.</summary>
    private static (string host, int porta) Separar(string endereco)
    {
        endereco = endereco.Trim();
        if (endereco.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) endereco = endereco[7..];
        if (endereco.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) endereco = endereco[8..];
        endereco = endereco.TrimEnd('/');
        var i = endereco.LastIndexOf(':');
        if (i > 0 && int.TryParse(endereco[(i + 1)..], out var p)) return (endereco[..i], p);
        return (endereco, 0);
    }

    /// <summary>Sonda o host: a porta dada (se houver) vem primeiro, depois os
    /// <see cref="Candidatos"/>. Devolve a rota + o summary de quem respondeu e as observações.</summary>
    internal static async Task<((RotaPro rota, JsonObject summary)?, List<string> obs)> Sondar(string host, int portaDica, CancellationToken ct)
    {
        var obs = new List<string>();  // o que cada rota respondeu

        // Testa as portas antes, em paralelo: só as que abrem recebem os caminhos de API.
        var candidatos = new List<(string tipo, int porta)>();   // a porta dada tem prioridade
        if (portaDica > 0)
        {
            // Ports 443 and 19998 are assumed https and any other typed port http. The other
            // scheme is still tried in the loop below.
            candidatos.Add((portaDica is 443 or 19998 ? "https" : "http", portaDica));
        }
        // The typed port keeps first place, and a candidate with the same port is not added twice.
        foreach (var (tipo, porta) in Candidatos)
            if (!candidatos.Any(x => x.porta == porta))
                candidatos.Add((tipo, porta));

        var abertas = new HashSet<int>();
        // 19999 and 5200 are only probed, never tried as API routes. They drive the UCenter
        // fallback and the VX classic hint.
        var portas = candidatos.Select(c => c.porta)
            .Append(19999).Append(5200).Distinct().ToList();
        await Task.WhenAll(portas.Select(async p =>
        {
            // The probes finish concurrently on pool threads, so the HashSet needs the lock.
            if (await PortaAberta(host, p, 1500, ct))   // conexão TCP em rede real pode levar ~350 ms; 1,5 s é o tempo confortável
                lock (abertas) abertas.Add(p);
        }));
        // MensagemSemConexao searches obs for the text "nenhuma porta respondeu". Changing the
        // wording here breaks that message.
        obs.Add(abertas.Count == 0
            ? $"{host}: nenhuma porta respondeu ({string.Join(", ", portas)})"
            : $"{host}: portas abertas {string.Join(", ", abertas.OrderBy(x => x))}");

        foreach (var (tipo, porta) in candidatos.Where(c => abertas.Contains(c.porta)))
        {
            var desistir = false;
            var outro = tipo == "http" ? "https" : "http";
            foreach (var t in new[] { tipo, outro })
            {
                foreach (var prefixo in new[] { "/unico/v1/", "/" })
                {
                    var (achado, motivo) = await Testar(new RotaPro(t, host, porta, prefixo), obs);
                    if (achado != null) return (achado, obs);
                    // -2 skips both schemes on this port and moves on to the next port. -6 to -9
                    // skip only the remaining prefix for this scheme.
                    if (motivo == -2) { desistir = true; break; }  // certificado/login recusados também valem para a outra variante
                    if (motivo is -6 or -7 or -8 or -9) break;  // passa para a outra variante
                }
                if (desistir) break;
            }
        }

        // Aparelho detectado NÃO atendeu pelas portas HTTP/HTTPS?
        // UCenter do próprio aparelho (porta 19999) anunciando a porta da API.
        if (abertas.Contains(19999))
        {
            try
            {
                using var uc = new ProCliente(host, 19999, "http");
                var d = await uc.Get("ucenter/device-list?clientType=0", 3);
                var lista = d?["list"]?.AsArray() ?? new JsonArray();
                // Só a entrada do aparelho pedido: em rede cheia o device-list traz todas as outras
                // processadoras.
                var meu = lista.FirstOrDefault(i => i?["ip"]?.ToString() == host)
                          ?? (lista.Count == 1 ? lista[0] : null);
                int portaUc = 0;
                string proto = "http";
                foreach (var p in meu?["protocols"]?.AsArray() ?? new JsonArray())
                {
                    var l = p?["linkType"]?.ToString();
                    if ((l == "http" || l == "https") && portaUc == 0)
                    {
                        portaUc = p!["port"]?.GetValue<int>() ?? 0;
                        proto = l;
                    }
                }
                obs.Add($"UCenter do aparelho: {lista.Count} aparelho(s) na lista" + (portaUc > 0 ? $", porta anunciada {proto} {portaUc}" : ""));
                // An open announced port that is also a candidate was already tried in the loop
                // above.
                if (portaUc > 0 && !abertas.Contains(portaUc))
                {
                    var (rota, _) = await Testar(new RotaPro(proto, host, portaUc, "/unico/v1/"), obs);
                    if (rota != null) return (rota, obs);
                }
                // The device's own UCenter is used as proxy, first towards the host and then
                // towards 127.0.0.1. Distinct avoids testing the same pair twice when host is
                // loopback.
                foreach (var h in new[] { host, "127.0.0.1" }.Distinct())
                {
                    var (rota, _) = await Testar(new RotaPro(proto, h, portaUc > 0 ? portaUc : 8088, "/unico/v1/",
                        host, 19999), obs);
                    if (rota != null) return (rota, obs);
                }
            }
            catch (ProCliente.ErroApi e)
            {
                obs.Add($"UCenter do aparelho ({host}:19999): {e.Message}");
            }
        }

        // Pelo UCenter local, se ele estiver aberto no PC.
        if (!host.Equals("127.0.0.1") && await PortaAberta("127.0.0.1", 19999, 800, ct))
        {
            var (uAqui, _) = await Testar(new RotaPro("http", host, portaDica > 0 ? portaDica : 8088,
                "/unico/v1/", "127.0.0.1", 19999), obs);
            if (uAqui != null) return (uAqui, obs);
        }
        // VX clássica: só a porta 5200. Não é VX Pro — o motivo, não "não achado".
        if (abertas.Contains(5200) && abertas.Count == 1)
            obs.Add($"{host} só abre a porta 5200: parece uma VX CLÁSSICA (linha \"VX clássica\"), não uma VX Pro.");
        return (null, obs);
    }

    /// <summary>Consulta o summary numa rota. Motivo 0 = respondeu de verdade, 1 = sem modelo/série,
    /// código do erro da API, ou -3 em outra falha.</summary>
    private static async Task<((RotaPro rota, JsonObject summary)? achado, int motivo)> Testar(RotaPro rota, List<string> obs)
    {
        try
        {
            using var c = new ProCliente(rota);
            // Any other reply, including a non-object or an object without modelId and sn, counts
            // as motivo 1.
            if (await c.Get("node/summary?nodeId=1", 3) is JsonObject o && (o["modelId"] != null || o["sn"] != null))
            {
                var m = o["modelId"]?.GetValue<int>() ?? 0;
                // An unknown model is still accepted. Only a note is added to obs.
                if (m != 0 && !Modelos.ContainsKey(m))
                    obs.Add($"{rota}: modelo {m} não é VX Pro / VC Pro conhecido (aparelho de outra linha?) — usando mesmo assim.");
                return ((rota, o), 0);
            }
            obs.Add($"{rota}: respondeu, mas sem modelo/série");
            return (null, 1);
        }
        catch (ProCliente.ErroApi e)
        {
            obs.Add($"{rota}: {e.Message}");
            return (null, e.Code);
        }
        catch (Exception e)
        {
            obs.Add($"{rota}: {e.Message}");
            return (null, -3);
        }
    }

    /// <summary>
    /// Timeout, refusal and any other error all return false. ms is capped further by ct.
    /// </summary>
    internal static async Task<bool> PortaAberta(string host, int porta, int ms, CancellationToken ct = default)
    {
        try
        {
            using var t = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ms);
            await t.ConnectAsync(host, porta, cts.Token);
            return t.Connected;
        }
        catch { return false; }
    }

    /// <summary>Mensagem humana quando o "Testar" não conecta: porta/diagnóstico em vez do trace da API.</summary>
    private static string MensagemSemConexao(string host, Exception? ultimo, List<string> obs)
    {
        var pistas = string.Join("\n", obs.Where(x => x != ""));
        // The checks rely on the exact texts Sondar writes to obs, and the order decides which
        // message wins.
        if (pistas.Contains("nenhuma porta respondeu"))
            return $"A processadora em {host} não respondeu em nenhuma porta (tempo esgotado). " +
                   "Confira o cabo na porta ETHERNET de controle, a faixa de IP do notebook e use \"Diagnóstico de conexão\".";
        if (pistas.Contains("parece uma VX CLÁSSICA"))
            return $"{host} parece uma VX clássica (só a porta 5200 abriu), não uma VX Pro. Procure de novo: ela aparece na linha \"VX clássica\".";
        if (ultimo is ProCliente.ErroApi api && api.Code == -4)
            return $"Porta fechada: {host} recusou a conexão nas portas da API (8088/8080/8081/19998/443). " +
                   "Use \"Diagnóstico de conexão\" e mande o relatório.";
        return (ultimo?.Message ?? $"Não consegui falar com a API da processadora em {host}.") +
               " Use \"Diagnóstico de conexão\" e mande o relatório.";
    }

}
