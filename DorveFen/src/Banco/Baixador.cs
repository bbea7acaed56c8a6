using System.Net;
using System.Security.Cryptography;
using static DorveFen.Banco.Catalogo;

namespace DorveFen.Banco;

/// <summary>
/// Motor dos downloads. Os arquivos ficam em partes e só são instalados (via <see cref="Servico"/>)
/// depois de passar pelo SHA-256.
/// Há no máximo <see cref="Paralelos"/> em curso; os demais aguardam em "fila".
/// </summary>
public static class Baixador
{
    private static readonly object trava = new();
    private static readonly List<Tarefa> fila = new();
    public static int Paralelos = 2;
    public static int MaxFalhasSemAvanco = 6;
    public static int MaxFalhasSha = 3;
    /// <summary>Espera antes de tentar de novo depois de uma falha sem avanço nenhum. O padrão é
    /// 2·n² segundos, até 60 s. Os testes trocam pra zero pra não levarem tempo à toa.</summary>
    public static Func<int, TimeSpan> Espera = n => TimeSpan.FromSeconds(Math.Min(60, 2 * n * n));

    /// <summary>Quanto tempo pode passar sem chegar um único byte antes de a conexão ser dada por morta.</summary>
    public static TimeSpan TempoLeitura = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Teto da espera (em segundos) quando o servidor devolve limite de requisições. Se o servidor
    /// pedir mais que isso, o item fica em erro ("limite_dia") em vez de esperar.
    /// </summary>
    public static int MaxEsperaLimite = 300;
    /// <summary>Espaço a manter livre depois do download (folga pra outros usos e pra descompactar depois).</summary>
    public static long Margem = 512L * 1024 * 1024;
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        AutomaticDecompression = DecompressionMethods.None,
    })
    {
        // There is no overall limit, since one file can take a long time. Stalls are caught per
        // read by TempoLeitura instead.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };
    private static readonly object travaLim = new();
    private static double fichas;
    private static long ultimo = Environment.TickCount64;

    /// <summary>
    /// Returns a copy so callers can iterate without holding trava.
    /// </summary>
    public static List<Tarefa> Fila()
    {
        lock (trava)
            return fila.ToList();
    }

    public static Tarefa? Achar(string id)
    {
        lock (trava)
            return fila.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>Em curso de verdade (o <see cref="Paralelos"/> conta essas, não a fila nem pausado/erro).</summary>
    private static bool Ativa(Tarefa t) => t.Estado is "baixando" or "conferindo" or "trancando";

    /// <summary>Em estado de não terminado (tem coisa a chegar ou a fazer) — o que o espaço precisa.</summary>
    private static bool Viva(Tarefa t) => t.Estado is not ("pronto" or "erro");

    private static long Parte(string id)
    {
        try
        {
            var f = new FileInfo(Local.CaminhoParte(id));
            // A missing or unreadable part counts as 0 bytes, so callers never see an exception.
            return f.Exists ? f.Length : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Bytes que ainda vão entrar em disco por causa do que já está na fila ou baixando (o resto da
    /// parte de cada um). É a conta do "cabe?" antes de enfileirar.
    /// </summary>
    public static long Faltando()
    {
        lock (trava)
            return fila.Where(Viva).Sum(t => Math.Max(0, t.Tamanho - Math.Max(t.Baixado, Parte(t.Id))));
    }

    /// <summary>
    /// Enfileira as versões escolhidas. Se o total passar do espaço livre (descontado o que já está
    /// na fila e a margem), não faz nada e diz quanto falta.
    /// </summary>
    public static (bool Ok, string? Erro, long Necessario, long Livre, int Qtd) Enfileirar(IEnumerable<Video> vs)
    {
        lock (trava)
        {
            var novos = new List<Tarefa>();
            var retomar = new List<Tarefa>();
            foreach (Video v in vs)
            {
                Tarefa? atual = fila.FirstOrDefault(t => t.Id == v.Id);
                if (atual != null && Viva(atual))
                {
                    if (atual.Estado == "pausado")
                        retomar.Add(atual);          // pausado: volta pra fila sem apagar o que já baixou
                    continue;                        // já está lá e vivo — não duplica
                }
                if (atual != null)
                    fila.Remove(atual);              // tinha um terminado (pronto/erro): baixa de novo
                novos.Add(new Tarefa
                {
                    Id = v.Id,
                    Nome = v.Nome,
                    Tamanho = v.Tamanho,
                    Sha256 = v.Sha256,
                });
            }
            // Faltando covers only items already in fila. The new ones are not added until the
            // check passes, so they are counted here. Resumed items are already inside Faltando.
            long necessario = Faltando() + novos.Sum(t => Math.Max(0, t.Tamanho - Parte(t.Id)));
            long livre = Local.Livre();
            // A negative free-space value skips the check.
            if (livre >= 0 && necessario + Margem > livre)
                return (false, "espaco", necessario, livre, 0);
            fila.AddRange(novos);
            foreach (Tarefa t in retomar)
            {
                t.Pausar = false;
                t.Estado = "fila";
            }
            Bombear();
            return (true, null, necessario, livre, novos.Count + retomar.Count);
        }
    }

    /// <summary>Sobe o que der até <see cref="Paralelos"/> em curso; o resto fica em "fila".</summary>
    private static void Bombear()
    {
        lock (trava)
        {
            int rodando = fila.Count(t => Ativa(t) || t.Estado == "aguardando");
            // "aguardando" também ocupa vaga: é um item que está mexendo com o servidor (espera entre tentativas).
            foreach (Tarefa t in fila.Where(t => t.Estado == "fila").ToList())
            {
                if (rodando >= Paralelos)
                    break;
                t.Estado = "baixando";
                t.Erro = null;
                t.Pausar = false;
                t.Cancelar = false;
                t.Cts = new CancellationTokenSource();
                rodando++;
                // Rodar calls Bombear in its finally, so each finished task frees its slot for the
                // next "fila" item.
                _ = Task.Run(() => Rodar(t));
            }
        }
    }

    /// <summary>
    /// Pausa (ou retoma) os itens. "baixando"/"aguardando" só recebem o sinal —
    /// o laço para entre um buffer e outro e salva os bytes no <c>.part</c>, que sobrevive.
    /// </summary>
    public static void Pausar(IEnumerable<string>? ids, bool retomar)
    {
        lock (trava)
        {
            var alvo = ids?.ToHashSet();
            foreach (Tarefa t in fila.Where(t => alvo == null || alvo.Contains(t.Id)))
            {
                if (retomar)
                {
                    if (t.Estado is "pausado" or "erro")
                    {
                        t.Pausar = false;
                        t.Estado = "fila";
                        t.FalhasSha = 0;
                        t.Tentativas = 0;
                    }
                }
                else if (t.Estado == "fila")
                    t.Estado = "pausado";
                else if (t.Estado is "baixando" or "aguardando")
                {
                    t.Pausar = true;
                    t.Cts?.Cancel();
                }
            }
        }
        Bombear();
    }

    /// <summary>Cancela e tira da fila (os que estão "pronto" também são tirados — saem da lista).</summary>
    public static void Cancelar(IEnumerable<string>? ids)
    {
        lock (trava)
        {
            var alvo = ids?.ToHashSet();
            foreach (Tarefa t in fila.Where(t => alvo == null || alvo.Contains(t.Id)).ToList())
            {
                if (t.Estado is "conferindo" or "trancando")
                    continue;                        // tão acabando o serviço; cancelar no meio não compensa
                t.Cancelar = true;
                t.Cts?.Cancel();
                // Active or waiting items are removed by Rodar itself once it sees the
                // cancellation; removing them here would race with it.
                if (!Ativa(t) && t.Estado != "aguardando")
                {
                    fila.Remove(t);
                    ApagarParte(t.Id);
                }
            }
            // Finished items have no work to stop, so they are simply dropped from the list.
            fila.RemoveAll(t => t.Estado == "pronto" && (alvo == null || alvo.Contains(t.Id)));
        }
    }

    private static void ApagarParte(string id)
    {
        try { File.Delete(Local.CaminhoParte(id)); } catch { }
    }

    /// <summary>Tira da fila o que já terminou.</summary>
    public static void Limpar()
    {
        lock (trava)
            fila.RemoveAll(t => t.Estado is "pronto" or "erro");
    }

    /// <summary>Para tudo (ao fechar/desativar o banco). O que já foi baixado fica no .part.</summary>
    public static void PararTudo()
    {
        lock (trava)
        {
            foreach (Tarefa t in fila)
            {
                if (t.Estado == "fila")
                    t.Estado = "pausado";
                t.Pausar = true;
                t.Cts?.Cancel();
            }
        }
    }

    private static async Task Rodar(Tarefa t)
    {
        try
        {
            int semAvanco = 0;
            while (true)
            {
                CancellationToken ct = t.Cts!.Token;
                // The size before this attempt; comparing it after a failure decides whether the
                // attempt made progress.
                long antes = Math.Max(t.Baixado, Parte(t.Id));
                try
                {
                    t.Estado = "baixando";
                    t.Tentativas++;

                    // Folga de quem chega junto: dois itens na mesma fila, cada um com margem. Confere
                    // de novo só o que falta da parte.
                    long falta = t.Tamanho - Parte(t.Id);
                    long livre = Local.Livre();
                    if (livre >= 0 && falta + Margem > livre)
                        throw new ErroFinal("espaco");

                    await Servico.GarantirChave(t.Id, ct);   // o link e o serviço só existem depois da chave
                    await BaixarArquivo(t, ct);
                    t.Estado = "conferindo";
                    string parte = Local.CaminhoParte(t.Id);
                    // Hash returns lowercase hex; the expected value may come in either case.
                    if (!string.Equals(await Hash(parte, ct), t.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Api.Registrar(t.Id, "falhou", "sha256");
                        ApagarParte(t.Id);
                        // A hash failure restarts from zero and does not touch semAvanco. Only
                        // MaxFalhasSha ends it.
                        t.Baixado = 0;
                        t.FalhasSha++;
                        Config.Log($"banco: SHA-256 não confere ({t.Id}), baixando de novo ({t.FalhasSha}/{MaxFalhasSha})");
                        if (t.FalhasSha >= MaxFalhasSha)
                            throw new ErroFinal("sha256");
                        continue;
                    }
                    Api.Registrar(t.Id, "conferido");
                    t.Estado = "trancando";
                    Servico.Instalar(t, parte);
                    t.Estado = "pronto";
                    t.Velocidade = 0;
                    return;
                }
                catch (ErroFinal ex)
                {
                    t.Estado = "erro";
                    t.Erro = ex.Message;
                    t.Velocidade = 0;
                    return;
                }
                catch (LimiteBanco ex)
                {
                    t.Velocidade = 0;
                    // Espera longa demais (limite diário): o item fica em erro e a fila segue.
                    if (ex.TenteEm > MaxEsperaLimite)
                    {
                        t.Estado = "erro";
                        t.Erro = "limite_dia";
                        Config.Log($"banco: limite diário do servidor ({t.Id})");
                        return;
                    }
                    t.Estado = "aguardando";
                    t.Erro = "limite";
                    try { await Task.Delay(TimeSpan.FromSeconds(ex.TenteEm), ct); }
                    catch (OperationCanceledException) when (t.Cancelar)
                    {
                        lock (trava)
                            fila.Remove(t);
                        ApagarParte(t.Id);
                        return;
                    }
                    catch (OperationCanceledException) { t.Estado = "pausado"; return; }
                    continue;
                }
                catch (OperationCanceledException) when (t.Cancelar)
                {
                    lock (trava)
                        fila.Remove(t);
                    ApagarParte(t.Id);
                    return;
                }
                catch (OperationCanceledException) when (t.Pausar)
                {
                    t.Estado = "pausado";
                    t.Velocidade = 0;
                    return;
                }
                catch (Exception ex)
                {
                    long agora = Math.Max(t.Baixado, Parte(t.Id));
                    // Any progress resets the count to 1, not 0, because this failure still
                    // counts. Only consecutive failures with no new bytes reach
                    // MaxFalhasSemAvanco.
                    semAvanco = agora > antes ? 1 : semAvanco + 1;
                    t.Erro = ex is TimeoutException ? "tempo" : ex is HttpRequestException ? "sem_conexao" : ex is IOException io && io.Message.StartsWith("http_") ? io.Message : "rede";
                    Config.Log($"banco: download {t.Id} falhou ({semAvanco}/{MaxFalhasSemAvanco}): {ex.Message}");
                    if (semAvanco >= MaxFalhasSemAvanco)
                    {
                        t.Estado = "erro";
                        t.Velocidade = 0;
                        return;               // o que já baixou fica no .part pra retomar depois
                    }
                    t.Estado = "aguardando";
                    t.Velocidade = 0;
                    // With the default Espera, n=1 waits 2 s, n=3 waits 18 s and n=5 waits 50 s.
                    // n=6 never waits, because it already ended in "erro".
                    try { await Task.Delay(Espera(semAvanco), ct); }
                    catch (OperationCanceledException) when (t.Cancelar)
                    {
                        lock (trava)
                            fila.Remove(t);
                        ApagarParte(t.Id);
                        return;
                    }
                    catch (OperationCanceledException) { t.Estado = "pausado"; return; }
                }
            }
        }
        finally
        {
            Bombear();
        }
    }

    private static async Task BaixarArquivo(Tarefa t, CancellationToken ct)
    {
        string parte = Local.CaminhoParte(t.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(parte)!);
        long ja = Parte(t.Id);
        if (ja > t.Tamanho)
        {
            ApagarParte(t.Id);          // parte maior que o arquivo: algo quebrou, começa de novo
            ja = 0;
        }
        t.Baixado = ja;
        // With Tamanho 0 this is false, so the request still goes out.
        if (ja == t.Tamanho && ja > 0)
            return;                    // a parte já está completa; falta só o hash/instalar
        string url = await Servico.Link(t.Id, ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (ja > 0)
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(ja, null);
        using HttpResponseMessage r = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // The stored offset is past the server's file, so the part is useless.
        if (r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            ApagarParte(t.Id);
            t.Baixado = 0;
            throw new IOException("http_416");   // próxima rodada começa do zero
        }
        if (!r.IsSuccessStatusCode)
            throw new IOException("http_" + (int)r.StatusCode);
        bool retomou = r.StatusCode == HttpStatusCode.PartialContent;
        // Um 206 pode trazer um trecho diferente do pedido; acrescentar às cegas corromperia a parte.
        // Aqui a resposta diz de onde ela vem.
        if (retomou)
        {
            long? de = r.Content.Headers.ContentRange?.From;
            // A missing Content-Range start is accepted as is. Only a start that differs from the
            // local length discards the part.
            if (de is not null && de != ja)
            {
                ApagarParte(t.Id);
                t.Baixado = 0;
                throw new IOException("http_range");     // próxima rodada começa do zero
            }
        }
        // A 200 reply to a ranged request carries the whole file. Create below truncates the old
        // part instead of appending to it.
        if (ja > 0 && !retomou)
        {
            ja = 0;
            t.Baixado = 0;            // o banco ignorou o trecho e mandou tudo: regrava do zero
        }
        // Append only when resuming from a confirmed 206. Otherwise Create truncates any old part.
        await using (var fs = new FileStream(parte, ja > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read, 64 * 1024))
        await using (var s = await r.Content.ReadAsStreamAsync(ct))
        {
            var buf = new byte[256 * 1024];
            long marcaB = t.Baixado;
            long marcaT = Environment.TickCount64;
            while (true)
            {
                using var cs = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A separate timer per read, linked to the task token, so a stalled connection
                // fails after TempoLeitura while pause and cancel still reach the read. The filter
                // below tells them apart: only the per-read timer turns into TimeoutException.
                cs.CancelAfter(TempoLeitura);
                int n;
                try { n = await s.ReadAsync(buf, cs.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("sem dados há " + TempoLeitura.TotalSeconds + " s");
                }
                if (n == 0)
                    break;
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                t.Baixado += n;
                // More bytes than Tamanho can never pass the hash, so the part is dropped at once.
                if (t.Baixado > t.Tamanho)
                {
                    fs.Close();
                    ApagarParte(t.Id);
                    t.Baixado = 0;
                    throw new IOException("http_maior");   // próxima rodada começa do zero
                }
                long agora = Environment.TickCount64;
                // Speed is sampled at most every 500 ms. The smoothing mixes 60% old and 40% new,
                // so 1000 and 2000 give 1400.
                if (agora - marcaT >= 500)
                {
                    double bs = (t.Baixado - marcaB) * 1000.0 / (agora - marcaT);
                    t.Velocidade = t.Velocidade <= 0 ? bs : t.Velocidade * 0.6 + bs * 0.4;
                    marcaB = t.Baixado;
                    marcaT = agora;
                }
                await Limitar(n, ct);
            }
            await fs.FlushAsync(ct);
            // Forces the bytes to the device before hashing and installing. A later restart then
            // measures a part length that really is on disk.
            fs.Flush(true);
        }
        // A body that ends early is kept as a part for the next attempt to resume.
        if (t.Baixado != t.Tamanho)
            throw new IOException($"incompleto {t.Baixado}/{t.Tamanho}");   // "Content-Length" mentiroso? não instala
        Api.Registrar(t.Id, "baixado");
    }

    /// <summary>SHA-256 lendo o arquivo todo do disco (não só o que foi baixado nesta sessão).</summary>
    private static async Task<string> Hash(string arq, CancellationToken ct)
    {
        await using var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan);
        using var h = SHA256.Create();
        byte[] ha = await h.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(ha).ToLowerInvariant();
    }

    /// <summary>Balde de fichas por segundo (limite de banda configurável).</summary>
    private static async Task Limitar(int n, CancellationToken ct)
    {
        // Read on every chunk, so a changed limit takes effect mid-download. Zero or negative
        // means no cap.
        long limiteKBs = Local.Dados.LimiteKBs;
        if (limiteKBs <= 0)
            return;
        double taxa = limiteKBs * 1024.0;
        double esperar;
        // fichas and ultimo are static, so the cap is shared by all parallel downloads rather than
        // applied to each one.
        lock (travaLim)
        {
            long agora = Environment.TickCount64;
            // Tokens refill at taxa bytes per second and are capped at one second's worth. With
            // LimiteKBs 100, taxa is 102400. A 262144-byte read from an empty bucket leaves
            // -262144 tokens, so the wait is 2.56 s.
            fichas = Math.Min(taxa, fichas + (agora - ultimo) / 1000.0 * taxa);
            ultimo = agora;
            fichas -= n;
            esperar = fichas < 0 ? -fichas / taxa : 0;
        }
        if (esperar > 0)
            await Task.Delay(TimeSpan.FromSeconds(esperar), ct);
    }
}
