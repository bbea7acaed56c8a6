using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorveFen;

// Plateia Interativa: uma sala de perguntas aberta pela internet, pela rede local
// ou so na mesa do operador. A fila, a moderacao e o estado ficam aqui.
static class Plateia
{
    static readonly PlateiaFila fila = new PlateiaFila();
    static readonly PlateiaApi api = new PlateiaApi("https://servidor.example", null, null);
    static readonly object lk = new object();
    static PlateiaServidor? srv;                  // o servidor na rede local

    /// <summary>
    /// Volatile because the network server reads it through the lambda, outside the lock.
    /// </summary>
    static volatile string diretor = "{}";        // ultimo estado do diretor
    static string modo = "";                      // "" | "internet" | "local" | "operador"
    static string codigo = "", token = "", link = "", modLink = "", waTexto = "", erro = "";
    static long expira, erroEm, okEm, desde;
    static int geracao;                           // muda quando fecha/troca, para os laços antigos cancelarem

    static (string titulo, bool moderacao) ultimoAbrir = ("", true);
    static readonly ConcurrentQueue<(string id, string status, string? texto)> paraEnviar
        = new ConcurrentQueue<(string, string, string?)>();
    static int avisando, puxando, enviando;

    static Plateia()
    {
        // Pergunta remota mudada pelo operador com a sala na internet: empurra para o servidor.
        fila.Mudado += p =>
        {
            // Only questions from the server are pushed, and only while the room is on the
            // internet. Local questions stay on the desk.
            if (p.Remota && modo == "internet")
            {
                // Text is sent only for edited questions. A status-only change travels with a null
                // text.
                paraEnviar.Enqueue((p.Id, p.Status, p.EditadaAt > 0 ? p.Texto : null));
                _ = Task.Run(Enviar);
            }
        };
        // Avisa a mesa, juntando as novidades que chegam dentro de 250 ms.
        fila.Novidade += Avisar;
    }

    static void Avisar()
    {
        // Only one notice is pending at a time, so every novidade in the next 250 ms shares it.
        // The flag is cleared before AvisarMesa runs, so a novidade arriving after the clear
        // schedules a fresh notice rather than being lost.
        if (Interlocked.Exchange(ref avisando, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(250);
            Interlocked.Exchange(ref avisando, 0);
            MainForm.AvisarMesa("{\"plateia\":1}");
        });
    }

    static byte[]? Arquivo(string p) => Pack.Files != null && Pack.Files.TryGetValue(p, out var b) ? b : null;

    static long Agora => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ---------------------------------------------------- rotas /api/plateia (handle)

    // GET plateia/estado -> { ... }
    // POST plateia/abrir {modo internet|local|operador, titulo, moderacao, limpar, lang}
    // POST plateia/retomar {codigo, token, titulo, moderacao, link, mod_link, wa_texto, expira}
    //     -> estado | { ok:false, erro: invalido }
    // POST plateia/fechar -> estado (encerra a sala; as perguntas ficam)
    // POST plateia/tentar -> estado
    // POST plateia/acao { id, status, texto? } -> estado | { ok:false, erro: pergunta }
    // POST plateia/adicionar { texto, [nome] }
    // POST plateia/moderacao { on } | plateia/titulo { titulo } | plateia/limpar
    // POST plateia/rede { on, porta, codigos?, lang } -> estado | { ok:false, erro, porta?, estado }
    // POST plateia/codigos -> codigos novos no servidor da rede local
    // POST plateia/diretor { ...json } -> { ok }  (o estado do diretor, guardado no lado da mesa)

    public static object? Rota(string method, string rota, JsonElement d)
    {
        switch (method)
        {
            case "GET" when rota == "plateia/estado": return Estado();
            case "POST" when rota == "plateia/abrir":
                // Moderation stays on unless the field is literally false. A missing field, a
                // string or a number all mean on.
                return Abrir(S(d, "modo"), S(d, "titulo"),
                    !d.TryGetProperty("moderacao", out var mm) || mm.ValueKind != JsonValueKind.False,
                    B(d, "limpar"), S(d, "lang"));
            case "POST" when rota == "plateia/retomar": return Retomar(d);
            case "POST" when rota == "plateia/fechar": return Fechar();
            case "POST" when rota == "plateia/tentar": return Tentar();
            case "POST" when rota == "plateia/acao":
                var txt = d.TryGetProperty("texto", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                return fila.Mudar(S(d, "id"), S(d, "status"), txt, "operador") ? Estado() : (object)new { ok = false, erro = "pergunta" };
            case "POST" when rota == "plateia/adicionar": return Adicionar(S(d, "texto"), S(d, "nome"));
            case "POST" when rota == "plateia/moderacao": fila.Moderacao = B(d, "on"); return Estado();
            case "POST" when rota == "plateia/titulo": fila.Titulo = PlateiaFila.Limpar(S(d, "titulo"), 80); return Estado();
            case "POST" when rota == "plateia/limpar": fila.Limpar(); return Estado();
            case "POST" when rota == "plateia/rede": return Rede(d);
            case "POST" when rota == "plateia/codigos":
                lock (lk) srv?.TrocarCodigos();
                return Estado();
            case "POST" when rota == "plateia/diretor":
                if (d.ValueKind == JsonValueKind.Object)
                {
                    var js = d.GetRawText();
                    // A payload over 256 KiB is ignored and the previous state is kept, but the
                    // call still answers ok.
                    if (js.Length <= 256 * 1024) diretor = js;
                    if (srv != null && d.TryGetProperty("lang", out var la) && la.ValueKind == JsonValueKind.String)
                        srv.Lang = la.GetString() ?? "pt-BR";                   // idioma do diretor
                }
                return new { ok = true };
        }
        return new { ok = false, erro = "rota" };
    }

    // ---------------------------------------------------------------- acoes

    static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static bool B(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Fractional numbers are rounded, so 8732.6 becomes 8733. Anything non-numeric gives 0.
    /// </summary>
    static int N(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;

    // Guarda o erro e quando ele aconteceu.
    static void Falhou(string e) { erro = e; erroEm = Agora; }

    static object Abrir(string m, string titulo, bool moderacao, bool limpar, string lang)
    {
        bool valido = m == "internet" || m == "local" || m == "operador";
        if (!valido) return new { ok = false, erro = "modo" };
        // This also bumps the generation, stopping any earlier loop. Code and token survive until
        // overwritten below.
        FecharSala(zera: false);
        if (limpar) fila.Limpar();
        fila.Titulo = PlateiaFila.Limpar(titulo, 80);
        fila.Moderacao = moderacao;
        ultimoAbrir = (fila.Titulo, moderacao);
        lock (lk)
        {
            modo = m;
            erro = "";
            erroEm = 0;
            geracao++;
        }

        if (m == "operador") { fila.Aberta = true; return Estado(); }

        if (m == "local")
        {
            var e = LigarRede(0, (JsonElement?)null, lang);
            // If the network server cannot start, the mode goes back to empty and the sala stays
            // closed.
            if (e != null) { lock (lk) modo = ""; return new { ok = false, erro = e, estado = Estado() }; }
            lock (lk) if (srv != null) srv.PerguntaLigada = true;
            fila.Aberta = true;
            return Estado();
        }

        var lic = License.Current;
        if (lic is null) { lock (lk) modo = ""; Falhou("sem_licenca"); return new { ok = false, erro = "sem_licenca", estado = Estado() }; }
        var r = api.Abrir(lic.Token, License.MachineId(), fila.Titulo, moderacao).GetAwaiter().GetResult();
        if (!r.Ok)
        {
            lock (lk) { modo = ""; Falhou(r.Erro ?? "erro"); }
            MainForm.Log($"plateia abrir: {r.Status} {r.Erro}");
            return new { ok = false, erro = r.Erro, status = r.Status, estado = Estado() };
        }
        lock (lk)
        {
            modo = "internet";
            codigo = r.S("codigo") ?? ""; token = r.S("token") ?? "";
            link = r.S("link") ?? ""; modLink = r.S("mod_link") ?? ""; waTexto = r.S("wa_texto") ?? "";
            // desde = 0 makes the first pull fetch the full queue.
            expira = r.N("expira"); desde = 0; okEm = Agora;
        }
        fila.Aberta = true;
        Laco();
        MainForm.Log("plateia: sala " + codigo + " aberta");
        return Estado();
    }

    // Volta a uma sala que ja existe, com o codigo e o token salvos; o titulo e a moderacao
    // vem junto.
    static object Retomar(JsonElement d)
    {
        var cod = S(d, "codigo");
        var tok = S(d, "token");
        // Empty or oversized code or token is rejected before the current room is closed.
        if (cod.Length is 0 or > 40 || tok.Length is 0 or > 400) return new { ok = false, erro = "invalido" };
        FecharSala(zera: false);                                            // fecha a sala anterior e o laco para nao duplicar
        fila.Titulo = PlateiaFila.Limpar(S(d, "titulo"), 80);
        fila.Moderacao = !d.TryGetProperty("moderacao", out var m) || m.ValueKind != JsonValueKind.False;
        lock (lk)
        {
            modo = "internet";
            codigo = cod; token = tok;
            link = S(d, "link"); modLink = S(d, "mod_link"); waTexto = S(d, "wa_texto");
            // expira is kept only when it is an integer number; anything else becomes 0.
            expira = d.TryGetProperty("expira", out var ex) && ex.ValueKind == JsonValueKind.Number && ex.TryGetInt64(out var v) ? v : 0;
            desde = 0;
            erro = ""; geracao++;
        }
        fila.Aberta = true;
        Laco();
        return Estado();
    }

    static object Fechar()
    {
        string m, c, t; lock (lk) { m = modo; c = codigo; t = token; }
        if (m == "internet" && c.Length > 0)
        {
            var r = api.Fechar(c, t).GetAwaiter().GetResult();
            // 404 and 410 mean the room is already gone, so they are not logged.
            if (!r.Ok && r.Status != 410 && r.Status != 404) MainForm.Log("plateia fechar: " + r.Status);
        }
        FecharSala(zera: true);
        return Estado();
    }

    // Fecha a sala atual e descarta o que faltava enviar; com zera, esquece tambem os dados da sala.
    static void FecharSala(bool zera)
    {
        lock (lk)
        {
            geracao++;
            if (srv != null) srv.PerguntaLigada = false;
            modo = "";
            erro = ""; erroEm = 0;
            if (zera) { codigo = ""; token = ""; link = ""; modLink = ""; waTexto = ""; expira = 0; }
        }
        fila.Aberta = false;
        // Decisions not yet sent are discarded; they belong to the room being closed.
        while (paraEnviar.TryDequeue(out _)) { }
    }

    // Tenta de novo: recomeca o laco da sala na internet, ou reabre a sala depois de um erro
    // de conexao, servidor ou licenca.
    static object Tentar()
    {
        string m, e; lock (lk) { m = modo; e = erro; }
        // The old loop is stopped through the generation before a new one starts. This prevents
        // two loops from running for the same room.
        if (m == "internet") { lock (lk) { erro = ""; geracao++; } Laco(); return Estado(); }
        // Only these errors reopen the room, using the last title and moderation, without clearing
        // and with no language. "fechada" and other errors leave the state as it is.
        if (e is "sem_conexao" or "servidor" or "limite" or "sem_licenca" or "token" or "proibido")
            return Abrir("internet", ultimoAbrir.titulo, ultimoAbrir.moderacao, false, "");
        return Estado();
    }

    static object Adicionar(string texto, string nome)
    {
        var limpo = PlateiaFila.Limpar(texto, PlateiaFila.MaxTexto);
        if (limpo.Length == 0) return new { ok = false, erro = "vazia" };
        string m, c, t; lock (lk) { m = modo; c = codigo; t = token; }
        if (m == "internet")
        {
            var r = api.Adicionar(c, t, limpo, PlateiaFila.Limpar(nome, PlateiaFila.MaxNome)).GetAwaiter().GetResult();
            if (r.Ok)
            {
                var id = r.S("id");
                if (r.Corpo.TryGetProperty("pergunta", out var p) && p.ValueKind == JsonValueKind.Object)
                    fila.Mesclar(JsonDocument.Parse("[" + p.GetRawText() + "]").RootElement);
                else if (!string.IsNullOrEmpty(id))
                    fila.Adicionar(limpo, nome, "operador", id, true, fila.Moderacao ? "nova" : "aprovada", 0);
                // A pull is triggered so the queue picks up anything else the server holds.
                Puxar();
                return Estado();
            }
            // Status 0 means no answer came back. The question is kept only on this desk, and
            // "so_aqui" reports that it was not sent.
            if (r.Status == 0) return new { ok = fila.Adicionar(limpo, nome, "operador", null, false, null, 0) != null, erro = "so_aqui", estado = Estado() };
            return new { ok = false, erro = r.Erro, estado = Estado() };
        }
        // A null from Adicionar means the queue refused the question, reported as "cheia".
        return fila.Adicionar(limpo, nome, "operador", null, false, null, 0) != null ? Estado() : (object)new { ok = false, erro = "cheia" };
    }

    // ------------------------------------------------------------- internet: laco

    // Manda o que esta pendente e puxa a fila a cada 3 s; em falha a espera dobra ate 15 s.
    static void Laco()
    {
        // The generation is captured once. Any later Abrir, Retomar, Tentar, FecharSala or
        // AoFechar bumps it and ends this loop at its next check.
        int g; lock (lk) g = geracao;
        _ = Task.Run(async () =>
        {
            int espera = 3000;
            while (true)
            {
                lock (lk) if (g != geracao || modo != "internet") break;
                await Enviar();
                var ok = await Uma(g);
                // The wait doubles on each failure: 3000, 6000, 12000, then capped at 15000. One
                // success resets it to 3000.
                espera = ok ? 3000 : Math.Min(espera * 2, 15000);
                await Task.Delay(espera);
            }
        });
    }

    // Puxa a fila uma vez, fora do laco.
    static void Puxar() { int g; lock (lk) g = geracao; _ = Task.Run(() => Uma(g)); }

    static async Task<bool> Uma(int g)
    {
        // A second caller returns true without pulling. The loop treats that as success and keeps
        // the 3 s wait instead of backing off.
        if (Interlocked.Exchange(ref puxando, 1) == 1) return true;      // ninguem empilha chamadas
        try
        {
            string c, t; long d;
            lock (lk) { c = codigo; t = token; d = desde; }
            var r = await api.Fila(c, t, d > 0 ? d : null);
            // The sala may have been closed or swapped while the request was in flight. An answer
            // for an older generation is dropped without touching the queue or the error.
            lock (lk) if (g != geracao) return true;                             // mudou de sala enquanto chegava
            if (r.Ok)
            {
                var ag = r.N("agora");
                lock (lk)
                {
                    // Subtracting 1500 ms makes consecutive pulls overlap. With agora 100000, the
                    // next pull asks from 98500, so questions near the boundary can arrive twice
                    // rather than be missed.
                    if (ag > 0) desde = ag - 1500;                              // sobreposicao segura do relogio do servidor
                    okEm = Agora;
                    if (erro is "sem_conexao" or "servidor" or "limite") erro = "";
                }
                var corpo = r.Corpo;
                if (corpo.TryGetProperty("titulo", out var tit) && tit.ValueKind == JsonValueKind.String) fila.Titulo = tit.GetString() ?? fila.Titulo;
                if (corpo.TryGetProperty("perguntas", out var arr)) fila.Mesclar(arr);
                if (corpo.TryGetProperty("aberta", out var ab) && ab.ValueKind == JsonValueKind.False)
                {
                    // The server reports the room as closed. Bumping the generation stops the
                    // loop, and returning true keeps this from counting as a failure.
                    lock (lk) { Falhou("fechada"); geracao++; }                      // a sala acabou
                    fila.Aberta = false;
                    return true;
                }
                // Without moderation, remote questions still in "nova" are approved with source
                // "auto".
                if (!fila.Moderacao)                                            // sem moderacao: chegou, esta aprovada
                    foreach (var p in fila.Lista().Where(x => x.Remota && x.Status == "nova").ToArray())
                        fila.Mudar(p.Id, "aprovada", null, "auto");
                return true;
            }
            lock (lk)
            {
                Falhou(r.Erro ?? "erro");
                // After 401, 404 or 410 the loop stops for good. Only 410 also closes the local
                // queue. Tentar starts a new loop.
                if (r.Status == 401 || r.Status == 404 || r.Status == 410) geracao++;
            }
            if (r.Status == 410) fila.Aberta = false;
            MainForm.Log("plateia fila: " + r.Status + " " + r.Erro);
            return false;
        }
        finally { Interlocked.Exchange(ref puxando, 0); }
    }

    // Empurra, em ordem, as mudancas de status das perguntas remotas. Sem conexao, com o
    // servidor fora ou no limite, para e deixa o item na fila para a proxima volta.
    static async Task Enviar()
    {
        if (Interlocked.Exchange(ref enviando, 1) == 1) return;
        try
        {
            // Peek before dequeue keeps the order. A transient failure leaves the head item in
            // place, and everything behind it waits for the next round.
            while (paraEnviar.TryPeek(out var item))
            {
                string c, t; lock (lk) { c = codigo; t = token; }
                // With no room code there is nowhere to send, so the item is discarded.
                if (c.Length == 0) { paraEnviar.TryDequeue(out _); continue; }
                var r = await api.Status(c, t, item.id, item.status, item.texto);
                if (r.Status == 0 || r.Status >= 500 || r.Status == 429)       // fica na fila para tentar de novo
                {
                    lock (lk) Falhou(r.Erro ?? "erro");
                    return;
                }
                // Any other answer, including a 4xx refusal, removes the item. A refusal is only
                // logged and confirmed locally, never retried.
                paraEnviar.TryDequeue(out _);
                if (!r.Ok) { MainForm.Log($"plateia status: {r.Status} {r.Erro}"); fila.Confirmado(item.id); }
            }
        }
        finally { Interlocked.Exchange(ref enviando, 0); }
    }

    // -------------------------------------------------------------- rede local

    static string? LigarRede(int porta, JsonElement? cods, string lang)
    {
        string? cod(string key) => cods != null && cods.Value.ValueKind == JsonValueKind.Object
                && cods.Value.TryGetProperty(key, out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        lock (lk)
        {
            // A port outside 1024–65535, including the 0 sent by Abrir, falls back to the running
            // server's port or 8732.
            if (porta is < 1024 or > 65535) porta = srv?.Porta ?? 8732;
            if (srv != null && srv.Porta != porta) { srv.Parar(); srv = null; }   // mudou de porta: recomeca
            if (srv != null) return null;                                  // ja ligado
            var s = new PlateiaServidor(porta, fila, () => diretor, Arquivo,
                cod("pergunta"), cod("moderar"), cod("diretor"), null);
            if (lang.Length > 0) s.Lang = lang;
            if (!s.Iniciar()) { MainForm.Log("plateia rede: " + s.Erro); return s.Erro == "porta" ? "porta" : "rede"; }
            // Only local mode turns on the question room. Network mode alone serves moderation and
            // director pages.
            s.PerguntaLigada = modo == "local";                            // so o modo local liga a sala de pergunta
            srv = s;
            MainForm.Log($"plateia rede: ligado na porta {s.Porta}");
            return null;
        }
    }

    static object Rede(JsonElement d)
    {
        // Turning the network off while the room is local also closes the room.
        if (!B(d, "on")) { lock (lk) { srv?.Parar(); srv = null; if (modo == "local") { modo = ""; fila.Aberta = false; } } return Estado(); }
        var porta = N(d, "porta");
        var e = LigarRede(porta, d.TryGetProperty("codigos", out var c) ? c : (JsonElement?)null, S(d, "lang"));
        return e switch
        {
            null => Estado(),
            _ => new { ok = false, erro = e, porta = porta is < 1024 or > 65535 ? 8732 : porta, estado = Estado() },
        };
    }

    // ------------------------------------------------------------------ estado

    static object Estado()
    {
        var ips = PalcoServidor.IpsLocais();
        // srv is read once so every field describes the same server. Urls and ConectadosDe run only when s
        // is not null.
        var s = srv;
        string[] Urls(string p) => ips.Select(i => $"http://{i.Item1}:{s!.Porta}/{p}?c={s.Codigo(p)}").ToArray();
        object ConectadosDe(string p) => s!.Conectados(p).Select(x =>
        {
            var (codigo, ap) = x;
            var ip = ap.Ip;
            return new { id = codigo, nome = ap.Nome, ip = ap.Ip, local = ip == "127.0.0.1" || ip == "::1" };
        }).ToArray();
        object rede = s != null && s.Ligado
            ? new { on = true, porta = s.Porta, pergunta = s.PerguntaLigada,
                    codigos = new { pergunta = s.Codigo("pergunta"), moderar = s.Codigo("moderar"), diretor = s.Codigo("diretor") },
                    urls = new { pergunta = Urls("pergunta"), moderar = Urls("moderar"), diretor = Urls("diretor") },
                    conectados = new { pergunta = s.Conectados("pergunta").Count, moderar = ConectadosDe("moderar"), diretor = ConectadosDe("diretor") } }
            : (object)new { on = false };
        // The sala fields are read under the lock so the snapshot is consistent across them.
        lock (lk)
            return new
            {
                ok = true,
                sala = new
                {
                    modo,
                    aberta = fila.Aberta,
                    codigo, token, link,
                    mod_link = modLink,
                    wa_texto = waTexto,
                    expira,
                    titulo = fila.Titulo,
                    moderacao = fila.Moderacao,
                    erro,
                    erroEm,
                    okEm,
                    enviando = paraEnviar.Count,                                           // decisoes que ainda nao chegaram ao servidor
                    licenca = License.Current != null,
                },
                versao = fila.Versao,
                contagem = fila.Contagem(),
                perguntas = fila.Json(true),
                rede,
                ips = ips.Select(i => new { ip = i.Item1, placa = i.Item2, gateway = i.Item3 }).ToArray(),
            };
    }

    public static void AoFechar()
    {
        // Bumping the generation stops any running loop before the network server is stopped.
        lock (lk) { geracao++; srv?.Parar(); srv = null; }
    }
}
