/*
 * Answers the local video bank's GET and POST routes: showing status and the catalog, queuing
 * downloads, moving the video folder, saving settings, opening videos and removing them.
 * ExecutarAsync picks a handler by method and route, and every handler returns an anonymous object
 * that carries an ok flag. Downloads go through Baixador, and the worker calls back into
 * GarantirChave, Link and Instalar for each file. Static fields hold the folder-move progress, the
 * first-visit timestamp and the last automatic media refresh, and these stay in place across
 * requests. Key requests pass through one semaphore, so only one runs at a time.
 */
namespace DorveFen.Banco;

using System.Text.Json;

public static class Servico
{
    ///<summary>Renova a licenca. O padrao nao faz nada e devolve true.</summary>
    public static Func<Task<bool>> RenovarLicenca = () => Task.FromResult(true);
    /// <summary>
    /// Blocks the calling thread until the async handler finishes, then returns its result.
    /// </summary>
    public static object Executar(string metodo, string rota, JsonElement d)
        => ExecutarAsync(metodo, rota, d).GetAwaiter().GetResult();
    /// <summary>
    /// Any method other than GET or POST is rejected, except on banco/catalogo, which still reaches
    /// the catalog handler. An ErroFinal becomes its message as the error code without a log entry.
    /// Any other exception is logged together with the route before its message is returned.
    /// </summary>
    public static async Task<object> ExecutarAsync(string metodo, string rota, JsonElement d)
    {
        try
        {
            if (metodo == "GET")
            {
                return rota switch
                {
                    "banco/status" => Status(),
                    "banco/catalogo" => await CatalogoRota(Bool(d, "atualizar")).ConfigureAwait(false),
                    "banco/fila" => FilaRota(),
                    _ => Cod(false, "rota"),
                };
            }
            if (metodo != "POST" && rota != "banco/catalogo") return Cod(false, "rota");
            return rota switch
            {
                "banco/catalogo" => await CatalogoRota(Bool(d, "atualizar")).ConfigureAwait(false),
                "banco/baixar" => await Baixar(Ids(d)).ConfigureAwait(false),
                "banco/pausar" => Do(() => Baixador.Pausar(IdsOuNull(d), Bool(d, "retomar")), FilaRota),
                "banco/cancelar" => Do(() => Baixador.Cancelar(IdsOuNull(d)), FilaRota),
                "banco/limpar" => Do(Baixador.Limpar, FilaRota),
                "banco/pasta" => Pasta(d),
                "banco/config" => ConfigRota(d),
                "banco/montar" => await Montar(Ids(d)).ConfigureAwait(false),
                "banco/remover" => Remover(Ids(d)),
                "banco/pedir-acesso" => await PedirAcesso(Str(d, "mensagem")).ConfigureAwait(false),
                "banco/conectar" => await Conectar().ConfigureAwait(false),
                _ => Cod(false, "rota"),
            };
        }
        catch (ErroFinal e) { return Cod(false, e.Message); }
        catch (Exception e) { Config.Log("banco: " + rota + ": " + e); return Cod(false, e.Message); }
    }
    /// <summary>
    /// Only a literal JSON true counts, so "true", 1, a missing key or a body that is not an object
    /// all give false.
    /// </summary>
    static bool Bool(JsonElement d, string k)
        => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Gives null when the key is missing or the value is not a JSON string.
    /// </summary>
    static string? Str(JsonElement d, string k)
        => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    ///<summary>null = nao veio; vazio = lista vazia. limitado a 5000 ids.</summary>
    static List<string>? IdsOuNull(JsonElement d)
        => d.ValueKind == JsonValueKind.Object && d.TryGetProperty("ids", out var v) && v.ValueKind == JsonValueKind.Array
            ? [.. v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Distinct().Take(5000)]
            : null;
    /// <summary>
    /// IdsOuNull drops non-string entries and removes duplicates before taking the first 5000. It
    /// gives null only when "ids" is missing, so Pausar and Cancelar can tell "no list" from an
    /// empty one. This wrapper turns that null into an empty list.
    /// </summary>
    static List<string> Ids(JsonElement d) => IdsOuNull(d) ?? [];
    /// <summary>
    /// Runs the action first, so the queue snapshot built afterwards already shows the change.
    /// </summary>
    static object Do(Action a, Func<object> f) { a(); return f(); }
    /// <summary>Sem nada, null.</summary>
    static object? Json(JsonElement? e) => e is { } v ? JsonSerializer.Deserialize<object>(v.GetRawText()) : null;

    /// <summary>
    /// Builds one status snapshot from the local store, the keys, the session, the catalog and the
    /// queue. The day counts treat the timestamps as milliseconds. diasSemLogin truncates, so 2.7
    /// days since issue gives 2. diasRestantes rounds up, so 1.2 days left gives 2, and half a day
    /// past expiry gives 0.
    /// </summary>
    public static object Status()
    {
        var saved = Local.Dados; var itens = Local.Itens();
        var (pode, motivo) = Chaves.PodeDestrancar();
        var em = Chaves.Emitido; var ate = Chaves.ValidoAte; var agora = Config.Agora;
        var fila = Baixador.Fila();
        Catalogo.CarregarCache();
        var nosDisco = new Dictionary<string, string>();
        // Maps each catalog video's local file name to its id, not only the files on disk. If two
        // ids share a file name, the later one wins.
        foreach (var v in Catalogo.Todos()) nosDisco[Local.NomeArquivo(v.Id)] = v.Id;
        return new
        {
            ok = true,
            logado = Config.Token() != null,
            email = Config.Email(),
            pasta = Local.Pasta,
            pastaPadrao = Local.PastaPadrao(),
            pastaEscolhida = saved.Pasta != null,
            termoAceito = saved.TermoAceito,
            limiteKBs = saved.LimiteKBs,
            seguidos = saved.Seguidos,
            espaco = new { livre = Local.Livre(null), total = Local.Total(null) },
            noDisco = itens.Count,
            bytesNoDisco = itens.Sum(x => x.Value.Tamanho),
            cofre = new
            {
                estado = Sessao.Estado(),
                autorizado = pode,
                motivo,
                abertos = itens.Count(x => x.Value.Estado == "aberto"),
                trancados = itens.Count(x => x.Value.Estado == "trancado"),
                corrompidos = itens.Count(x => x.Value.Estado == "corrompido"),
                emitido = em,
                validoAte = ate,
                diasSemLogin = em is null ? null : (int?)((agora - em.Value) / 86_400_000),
                diasRestantes = ate is null ? null : (int?)Math.Ceiling((ate.Value - agora) / 86_400_000.0),
                pendenteResolume = Sessao.PendenteResolume,
                resolume = Config.ResolumeRodando(),
            },
            permissao = new { permitido = Catalogo.Permitido, pedidoPendente = Catalogo.PedidoPendente },
            catalogo = new { versao = Catalogo.Versao, offline = Catalogo.Offline, videos = Catalogo.Todos().Count },
            fila = new
            {
                ativos = fila.Count(t => t.Estado is "baixando" or "conferindo" or "trancando" or "aguardando" or "fila"),
                total = fila.Count,
                velocidade = fila.Sum(t => t.Velocidade),
                faltando = Baixador.Faltando(),
            },
            movendo = movendo is { } m ? new { feitos = m.atual, total = m.total, erro = m.erro } : null,
            nomes = nosDisco,
        };
    }
    static async Task<object> CatalogoRota(bool atualizar)
    {
        string? erro = null;
        // When media links are about to expire, forces a refresh even if none was asked for.
        // renovouMidiasEm limits this to once every 60 seconds.
        if (!atualizar && Catalogo.Payload is not null && Catalogo.MidiasVencendo
            && Config.Agora - renovouMidiasEm > 60_000)
            { atualizar = true; renovouMidiasEm = Config.Agora; }
        // A failed refresh does not stop the request. Its error is returned next to whatever
        // payload is already cached.
        if (atualizar || Catalogo.Payload is null)
            erro = await Catalogo.Atualizar().ConfigureAwait(false);
        // so na primeira vez: guarda a visita anterior e marca a atual.
        // se nunca abriu, conta 30 dias atras.
        if (visitaAnterior < 0)
            { var v = Local.Dados.UltimaVisita; visitaAnterior = v > 0 ? v : Config.Agora - 30L * 86_400_000; Local.Mudar(x => x.UltimaVisita = Config.Agora); }
        // With no payload even after trying, the refresh error is reported, or "sem_catalogo" when
        // there was none.
        if (Catalogo.Payload is null)
            return new { ok = false, erro = erro ?? "sem_catalogo", permitido = Catalogo.Permitido,
                         pedidoPendente = Catalogo.PedidoPendente, offline = Catalogo.Offline };
        var estado = new Dictionary<string, object>();
        foreach (var (id, it) in Local.Itens())
        {
            // A local item that is missing from the catalog counts as current, so it is not
            // flagged as outdated.
            var cat = Catalogo.Achar(id);
            // `atual`: o video da pasta tem o mesmo sha do catalogo (ou saiu do catalogo)
            estado[id] = new
            {
                estado = it.Estado,
                atual = cat is null || string.Equals(cat.Sha256, it.Sha256, StringComparison.OrdinalIgnoreCase),
                tamanho = it.Tamanho,
            };
        }
        return new
        {
            ok = true, erro, offline = Catalogo.Offline, permitido = Catalogo.Permitido,
            pedidoPendente = Catalogo.PedidoPendente, catalogo = Json(Catalogo.Payload),
            midias = Json(Catalogo.Midias), midiasExpira = Catalogo.MidiasExpira, permitidos = Json(Catalogo.Permitidos),
            local = estado, novosDesde = visitaAnterior,
        };
    }
    /// <summary>
    /// The checks run in a fixed order: terms accepted, no folder move in progress, catalog loaded,
    /// then permission. Only an explicit Permitido == false blocks here, and a null value passes.
    /// </summary>
    static async Task<object> Baixar(List<string> ids)
    {
        if (!Local.Dados.TermoAceito) return Cod(false, "termo");
        if (movendo is not null) return Cod(false, "movendo");
        if (Catalogo.Payload is null) await Catalogo.Atualizar().ConfigureAwait(false);
        if (Catalogo.Permitido == false) return new { ok = false, erro = "sem_permissao", pedidoPendente = Catalogo.PedidoPendente };
        try { Directory.CreateDirectory(Local.Pasta); } catch { return Cod(false, "pasta"); }
        var para = new List<Catalogo.Video>(); var ja = 0;
        foreach (var id in ids)
        {
            var v = Catalogo.Achar(id);
            // Unknown or unreleased ids count as skipped, the same as files already present.
            if (v is null || !Catalogo.Liberado(v)) { ja++; continue; }       // fora do catalogo ou nao liberado: pula
            var loc = Local.Item(id);
            // A video is skipped only when its stored hash matches the catalog hash, ignoring
            // case, and the file still exists. A changed hash or a missing file queues it again.
            if (loc is not null && string.Equals(loc.Sha256, v.Sha256, StringComparison.OrdinalIgnoreCase)
                && File.Exists(Local.Caminho(id))) { ja++; continue; }
            para.Add(v);
        }
        // On failure, Enfileirar's needed and free figures are returned along with
        // Baixador.Margem, so the caller can show the space shortfall.
        var (ok, erro, precisa, livre, qtd) = Baixador.Enfileirar(para);
        if (!ok) return new { ok = false, erro, precisa, livre, margem = Baixador.Margem };
        return new { ok = true, adicionados = qtd, pulados = ja, fila = FilaRota() };
    }
    /// <summary>
    /// restanteS is remaining bytes divided by speed, truncated. For example, size 1000, downloaded
    /// 400 and speed 200 give 3. It is null while the speed is 1 or less.
    /// </summary>
    static object FilaRota()
    {
        var fila = Baixador.Fila();
        return new
        {
            ok = true,
            itens = fila.Select(t => new
            {
                id = t.Id, nome = t.Nome, estado = t.Estado, baixado = t.Baixado, tamanho = t.Tamanho,
                velocidade = Math.Round(t.Velocidade),
                restanteS = t.Velocidade > 1 ? (int?)((t.Tamanho - t.Baixado) / t.Velocidade) : null,
                erro = t.Erro, tentativas = t.Tentativas, falhasSha = t.FalhasSha,
            }),
            velocidade = Math.Round(fila.Sum(t => t.Velocidade)),
            faltando = Baixador.Faltando(),
            limiteKBs = Local.Dados.LimiteKBs,
        };
    }
    /// <summary>
    /// The check before the lock is a fast path. The check repeated inside the lock catches a key
    /// that another task fetched meanwhile. Failures become different exception types:
    /// HttpRequestException when there is no connection, IOException for an HTTP status, and
    /// ErroFinal otherwise. An ErroFinal carries "sem_permissao" or "assinatura" as they are, and
    /// "sem_chave" for anything else, including a null result that still left no key.
    /// </summary>
    public static async Task GarantirChave(string id, CancellationToken ct)
    {
        if (Chaves.ChaveAbrir(id) is not null) return;
        // uma busca por vez: chamadas paralelas nao duplicam o pedido.
        await travaChave.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Chaves.ChaveAbrir(id) is not null) return;     // outra task ja trouxe na frente
            // inclui a fila e o id: na instalacao limpa a pasta ainda esta vazia
            var erro = await AtualizarChaves(Baixador.Fila().Select(t => t.Id).Append(id)).ConfigureAwait(false);
            if (Chaves.ChaveAbrir(id) is not null) return;
            if (erro == "sem_conexao") throw new HttpRequestException("sem conexão (chave do cofre)");
            if (erro is not null && erro.StartsWith("http_")) throw new IOException(erro);
            throw new ErroFinal(erro is "sem_permissao" or "assinatura" ? erro : "sem_chave");
        }
        finally { travaChave.Release(); }
    }
    /// <summary>
    /// A semaphore with a count of 1 serializes key requests made through GarantirChave.
    /// </summary>
    static readonly SemaphoreSlim travaChave = new(1, 1);
    /// <summary>Pede ao servidor as chaves dos videos da pasta (e dos extras), de uma vez so.</summary>
    public static async Task<string?> AtualizarChaves(IEnumerable<string>? extras = null)
    {
        // Joins the ids of the local items with the extras and removes duplicates. With nothing to
        // ask for, it returns null without making a request.
        var ids = Local.Itens().Select(x => x.Key).Concat(extras ?? []).Distinct().ToList();
        if (ids.Count == 0) return null;
        try
        {
            var r = await Api.Post("/api/banco/cofre", new { ids, maquina = new { mid = Config.MaquinaId(), pub = Chaves.PubMaquina() } }).ConfigureAwait(false);
            // A 401 or 403 marks the keys as revoked and records whether an access request is
            // pending, before returning "sem_permissao".
            if (r.Codigo is 401 or 403)
            {
                Catalogo.PedidoPendente = r.Bool("pedidoPendente");
                Chaves.MarcarRevogado();
                Config.Log("banco: servidor recusou as chaves do cofre (" + (r.Erro ?? r.Codigo.ToString()) + ")");
                return "sem_permissao";
            }
            if (!r.Ok) return "http_" + r.Codigo;
            // Returns whatever Chaves.Aceitar reports. An exception thrown by Aceitar is also
            // caught below and reported as "sem_conexao".
            return Chaves.Aceitar(r.Json);
        }
        catch (Exception e)
        {
            Config.Log("banco: chaves do cofre offline: " + e.Message);
            return "sem_conexao";
        }
    }
    ///<summary>URL do video pra baixar, pedida ao servidor a cada chamada.</summary>
    public static async Task<string> Link(string id, CancellationToken ct)
    {
        var r = await Api.Post("/api/banco/link", new { id }, ct).ConfigureAwait(false);
        if (r.Codigo is 401 or 403) throw new ErroFinal(r.Erro ?? "sem_permissao");
        if (r.Codigo == 404) throw new ErroFinal("nao_encontrado");
        // A 429 throws LimiteBanco with the server's integer "tenteEm", or 60 when that field is
        // missing or not an integer.
        if (r.Codigo == 429)
            throw new LimiteBanco(r.Json.ValueKind == JsonValueKind.Object
                && r.Json.TryGetProperty("tenteEm", out var t) && t.TryGetInt32(out var s) ? s : 60);
        if (!r.Ok) throw new IOException("http_" + r.Codigo);
        var url = r.Texto("url");
        if (string.IsNullOrEmpty(url) || !(url.StartsWith("https://") || url.StartsWith("http://")))
            throw new IOException("link_invalido");
        return url;
    }
    public static void Instalar(Tarefa t, string parte)
    {
        // The key must already be present, since GarantirChave is expected to have fetched it.
        var chave = Chaves.ChaveAbrir(t.Id) ?? throw new ErroFinal("sem_chave");
        var info = CofreArquivo.Preparar(parte, chave);             // tudo que pode falhar, falha aqui, antes de trocar o arquivo
        var final = Local.Caminho(t.Id);
        // Overwrites any existing final file. A lock or access error becomes ErroFinal "em_uso".
        try { File.Move(parte, final, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new ErroFinal("em_uso"); }
        // The hash is stored lowercased and the entry starts as aberto. It becomes trancado only
        // if Aplicar reports Ok or Ja.
        Local.Mudar(d => d.Videos[t.Id] = new() { Arquivo = Local.NomeArquivo(t.Id), Nome = t.Nome, Sha256 = t.Sha256.ToLowerInvariant(),
                                                  Tamanho = t.Tamanho, BaixadoEm = Config.Agora, Estado = "aberto", Cofre = info });
        // sem sessao que permita destrancar, o arquivo fica trancado
        if (!Chaves.PodeDestrancar().Item1)
        {
            // The record already says aberto. Any result other than Ok or Ja leaves it that way.
            var r = CofreArquivo.Aplicar(final, chave, info, true);
            if (r is CofreArquivo.Res.Ok or CofreArquivo.Res.Ja)
                Local.Mudar(d => d.Videos[t.Id].Estado = "trancado");
        }
    }
    static object Pasta(JsonElement d)
    {
        var atual = Local.Pasta;
        // The new folder comes either from the picker dialog or from "caminho". An empty result
        // counts as cancelled.
        var nova = Bool(d, "escolher") ? Config.EscolherPasta(atual) : Str(d, "caminho");
        if (string.IsNullOrWhiteSpace(nova)) return Cod(false, "cancelado");
        // GetFullPath normalizes relative paths. A path it rejects is reported as "pasta".
        try { nova = Path.GetFullPath(nova); } catch { return Cod(false, "pasta"); }
        // Creates the folder and writes a test file into it before anything is changed.
        if (!Gravavel(nova)) return new { ok = false, erro = "pasta", pasta = nova };
        // Treats the folder as the same one when the paths match apart from case and trailing
        // backslashes. It still saves nova, which marks the folder as chosen.
        if (string.Equals(nova.TrimEnd('\\'), atual.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            { Local.Mudar(x => x.Pasta = nova); return new { ok = true, pasta = nova, livre = Local.Livre(nova) }; }
        var itens = Local.Itens();
        // With no videos stored, the setting switches and nothing is moved.
        if (itens.Count == 0) { Local.Mudar(x => x.Pasta = nova); return new { ok = true, pasta = nova, livre = Local.Livre(nova) }; }
        // The active states listed here leave out "fila", unlike the status count, so a queue that
        // is only waiting does not block the move.
        if (Baixador.Fila().Any(t => t.Estado is "baixando" or "conferindo" or "trancando" or "aguardando")) return Cod(false, "fila_ativa");
        if (Config.ResolumeRodando()) return Cod(false, "resolume_aberto");
        var bytes = itens.Sum(x => x.Value.Tamanho);
        // Without "mover" the request only reports the count, size and free space, so the caller
        // can confirm before anything moves.
        if (!Bool(d, "mover")) return new { ok = false, erro = "tem_videos", n = itens.Count, bytes, pasta = nova,
                                            livre = Local.Livre(nova) };
        if (movendo is not null) return Cod(false, "movendo");
        // Progress is set before the task starts, so a second request in between already sees a
        // move running.
        movendo = (0, itens.Count, null);
        var orig = atual;
        // The move runs in the background. This call returns at once, and progress shows up in
        // Status.
        _ = Task.Run(() => Mover(orig, nova, [.. itens.Select(x => x.Key)]));
        return new { ok = true, movendo = true, pasta = nova, n = itens.Count };
    }
    /// <summary>
    /// Time of the last automatic media refresh. It starts at 0, so the first one is never delayed.
    /// </summary>
    static long renovouMidiasEm;
    /// <summary>
    /// -1 means the previous visit has not been read yet in this process.
    /// </summary>
    static long visitaAnterior = -1;
    /// <summary>
    /// Null when idle. While moving it holds files done and total. After a failure it holds the
    /// error for 30 seconds.
    /// </summary>
    static (int atual, int total, string? erro)? movendo;
    /// <summary>
    /// Moves the files one by one and switches the folder setting only after all of them are moved.
    /// Files that already vanished are skipped.
    /// </summary>
    static void Mover(string de, string para, List<string> ids)
    {
        var feitos = new List<string>();
        try
        {
            Directory.CreateDirectory(para);
            foreach (var id in ids)
            {
                var nome = Local.NomeArquivo(id);
                if (!File.Exists(Path.Combine(de, nome))) continue;     // arquivo ja apagado: nada a mover
                // Does not overwrite, so an existing file of the same name in the destination
                // throws and the rollback runs.
                File.Move(Path.Combine(de, nome), Path.Combine(para, nome));
                feitos.Add(nome); movendo = (feitos.Count, ids.Count, null);
            }
            // sobras de download interrompido ficam na pasta antiga: apaga os .mov.part
            foreach (var p in Directory.GetFiles(de, "*.mov.part")) { try { File.Delete(p); } catch { /* best-effort */ } }
            // Switching only after every move means a failure part way leaves the old folder in
            // use.
            Local.Mudar(x => x.Pasta = para);
            movendo = null;
        }
        catch (Exception ex)
        {
            // Rollback moves back the files already moved, and ignores any single failure.
            foreach (var nome in feitos) { try { File.Move(Path.Combine(para, nome), Path.Combine(de, nome)); } catch { /* best-effort */ } }
            movendo = (0, ids.Count, ex.Message);
            Config.Log("banco: mover pasta: " + ex.Message);
            // Clears the error after 30 seconds, so a new move can be started.
            _ = Task.Delay(30_000).ContinueWith(_ => movendo = null);
        }
    }
    ///<summary>Testa se da pra criar e gravar na pasta com um arquivo temporario.</summary>
    static bool Gravavel(string pasta)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            // Random 8-hex-digit suffix, so the probe does not clash with an existing file.
            var teste = Path.Combine(pasta, ".dorvefen-teste-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(teste, "ok"); File.Delete(teste);
            return true;
        }
        catch { return false; }
    }
    static object ConfigRota(JsonElement d)
    {
        Local.Mudar(x =>
        {
            if (d.ValueKind != JsonValueKind.Object) return;
            // Acceptance is recorded only once. TermoEm keeps the first acceptance time.
            if (d.TryGetProperty("termoAceito", out var t) && t.ValueKind == JsonValueKind.True && !x.TermoAceito)
                { x.TermoAceito = true; x.TermoEm = Config.Agora; }
            // Clamps the limit to the range 0 to 10,000,000.
            if (d.TryGetProperty("limiteKBs", out var l) && l.TryGetInt64(out var n)) x.LimiteKBs = Math.Clamp(n, 0, 10_000_000);
            // Keeps distinct strings only, capped at 500.
            if (d.TryGetProperty("seguidos", out var s) && s.ValueKind == JsonValueKind.Array)
                x.Seguidos = [.. s.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Distinct().Take(500)];
        });
        // Registers with the API whenever the request carries termoAceito true, even if the terms
        // were already accepted.
        if (Bool(d, "termoAceito")) Api.Registrar("-", "termo"); // registra o aceite do termo
        // Returns a full status, so the caller sees the saved settings.
        return Status();
    }
    /// <summary>
    /// Splits the ids into those stored locally and those missing. If any local one is not open, it
    /// tries to unlock: keys are refreshed first only when unlocking is not yet allowed and
    /// permission is not explicitly denied.
    /// </summary>
    static async Task<object> Montar(List<string> ids)
    {
        var no = ids.Where(id => Local.Item(id) is not null).ToList();    // so o que esta na minha pasta
        var falta = ids.Except(no).ToList();
        if (no.Any(id => Local.Item(id)!.Estado != "aberto"))
        {
            if (!Chaves.PodeDestrancar().Item1 && Catalogo.Permitido is not false) await AtualizarChaves().ConfigureAwait(false);
            if (Chaves.PodeDestrancar().Item1) Sessao.Destrancar(no);
        }
        var validos = new List<object>(); var corrompidos = new List<string>();
        foreach (var id in no)
        {
            var i = Local.Item(id)!;
            // Counts as valid only when it is open and the file exists. Everything else is listed
            // under trancados.
            if (i.Estado == "aberto" && File.Exists(Local.Caminho(id)))
                validos.Add(new { id, caminho = Local.Caminho(id), nome = Catalogo.Achar(id)?.Nome ?? i.Nome });
            else corrompidos.Add(id);
        }
        var (pode, motivo) = Chaves.PodeDestrancar();
        // ok is true when at least one path is valid, or when the request had no ids. The reason
        // is given only when unlocking is not allowed.
        return new { ok = validos.Count > 0 || ids.Count == 0, caminhos = validos, faltando = falta, trancados = corrompidos, motivo = pode ? null : motivo };
    }
    static object Remover(List<string> ids)
    {
        var removidos = new List<string>(); var emUso = new List<string>();
        // Cancels the queued tasks first, so no download rewrites a file that is being removed.
        Baixador.Cancelar(ids);     // remover um video baixando nao deixa tarefa orfa
        foreach (var id in ids)
        {
            var arq = Local.Caminho(id);
            try
            {
                // If the delete fails, the record and key stay in place and the id is listed under
                // emUso.
                if (File.Exists(arq)) File.Delete(arq);
                Local.Mudar(d => d.Videos.Remove(id));
                Chaves.Esquecer(id);
                removidos.Add(id);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { emUso.Add(id); }
        }
        return new { ok = emUso.Count == 0, removidos, emUso };
    }
    static async Task<object> PedirAcesso(string? msg)
    {
        try
        {
            // Cuts the message down to its first 500 characters.
            var r = await Api.Post("/api/banco/pedir-acesso", new { mensagem = msg?.Length > 500 ? msg[..500] : msg }).ConfigureAwait(false);
            if (!r.Ok) return new { ok = false, erro = r.Erro ?? "http_" + r.Codigo };
            // A body that is not an object, or one without the field, counts as pending.
            var pedido = r.Json.ValueKind != JsonValueKind.Object || !r.Json.TryGetProperty("pedidoPendente", out var p)
                || p.ValueKind == JsonValueKind.True;       // servidor antigo sem o campo: manda mostrar
            Catalogo.PedidoPendente = pedido;
            return new { ok = true, pedidoPendente = pedido };
        }
        catch { return new { ok = false, erro = "sem_conexao" }; }
    }
    ///<summary>Religa: renova a licenca, busca o catalogo e, se nao foi negado, pede as chaves; depois ajusta a sessao.</summary>
    static async Task<object> Conectar()
    {
        bool sessaoOk;
        // A throwing renewal counts the same as one that returns false.
        try { sessaoOk = await RenovarLicenca().ConfigureAwait(false); } catch { sessaoOk = false; }
        if (!sessaoOk) return new { ok = false, erro = "licenca" };
        var erro = await Catalogo.Atualizar().ConfigureAwait(false);
        // Only a lost connection stops here. Other catalog errors go on to the key refresh and are
        // reported at the end.
        if (erro == "sem_conexao") return new { ok = false, erro = "sem_conexao" };
        string? erroChaves = null;
        if (Catalogo.Permitido is not false) erroChaves = await AtualizarChaves().ConfigureAwait(false);
        // Adjusts the session after the keys are refreshed, so it sees the new keys.
        Sessao.Ajustar(null);
        // The catalog error takes precedence over the key error when both exist.
        return new { ok = erro == null && erroChaves == null, erro = erro ?? erroChaves, status = Status() };
    }
    ///<summary>Para todos os downloads.</summary>
    public static void PararTudo() => Baixador.PararTudo();
    /// <summary>
    /// The shared {ok, erro} shape used for simple replies.
    /// </summary>
    static object Cod(bool ok, string? erro) => new { ok, erro };
}
