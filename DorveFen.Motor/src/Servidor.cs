/*
 * Runs a named-pipe server through which one app at a time exchanges JSON lines with the engine,
 * and rebuilds the pipe after every session ends. RodarAsync loops: it creates a single-instance
 * pipe and waits for the app against a deadline counted from the last disconnect. It then runs
 * Sessao and records the disconnect before looping again. Sessao greets the app and pushes health
 * every 0.5 s. It answers each request in order, tagged with its id, while "trocar" runs on its
 * own task and "chave" lines go through the Bruta hook. Engine notices reach the app through the
 * canal field, which is null between sessions.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorveFen.Motor;

/// <summary>
/// O NamedPipeServerStream só aceita UMA ligação por instância.
/// A cada sessão o app se desliga: o pipe é recriado de novo.
///
/// Os pedidos são atendidos em ordem; só o "trocar" corre à parte e pode responder fora de ordem.
/// </summary>
internal sealed class Servidor
{
    readonly string nome;
    readonly Motor motor;
    /// <summary>
    /// Incremented once per ended session and reported through InfoCanal.
    /// </summary>
    int desconexoes;
    int pedidosAtendidos;
    /// <summary>
    /// Volatile because the InfoCanal callback may read it from another thread while RodarAsync
    /// changes it.
    /// </summary>
    volatile bool conectado;
    /// <summary>
    /// Prazo uses it only after the first connection and only while the engine output is active.
    /// Tratar keeps it between 5 and 604800.
    /// </summary>
    public int EsperaS = 600;               // muda via pipe {t:"espera"} ou {t:"manter",s}
    public int EsperaInicialS = 60;         // no arranque: o motor não vive para sempre
    public int SemSaidaS = 15;              // sem saída ativa, o motor morre logo depois de o app sair
    /// <summary>
    /// Set on the first connection, which switches Prazo from EsperaInicialS to the other two waits
    /// for good.
    /// </summary>
    bool jaConectou;
    readonly string? arquivoDescoberta;
    /// <summary>
    /// Milliseconds from TickCount64, starting at construction, so the initial wait counts from
    /// then until the first app connects.
    /// </summary>
    long desconectadoEm = Environment.TickCount64;
    /// <summary>
    /// Null outside a session; readers copy it to a local first so a concurrent clear cannot null
    /// it between the check and the send.
    /// </summary>
    volatile CanalLinhas? canal;

    public Servidor(string nome, Motor motor, string? dados)
    {
        this.nome = nome;
        this.motor = motor;
        // Without a data folder the discovery file is disabled and both GravarDescoberta and
        // ApagarDescoberta return at once.
        if (!string.IsNullOrEmpty(dados)) arquivoDescoberta = Path.Combine(dados, "motor.json");
        motor.InfoCanal = () => new JsonObject
        {
            ["conectado"] = conectado, ["desconexoes"] = desconexoes, ["esperaS"] = EsperaS, ["pedidos"] = pedidosAtendidos
        };
        motor.Aviso = (codigo, texto) =>
        {
            var a = canal;
            // Fire and forget: Enviar swallows write failures, so a notice to a closing channel is
            // silently dropped.
            if (a != null) _ = Enviar(a, MotorProtocolo.Msg("aviso", new { codigo, texto }));
        };
        motor.AvisoDados = (codigo, o) =>
        {
            var a = canal;
            if (a == null) return;
            // Cloned so adding "codigo" never alters the caller's object.
            var b = (JsonObject)o.DeepClone();
            b["codigo"] = codigo;
            _ = Enviar(a, MotorProtocolo.Msg("aviso", b));
        };
    }

    /// <summary>
    /// Failures are only logged, so a missing discovery file never stops the engine.
    /// </summary>
    public void GravarDescoberta()
    {
        if (arquivoDescoberta == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivoDescoberta)!);
            var json = JsonSerializer.Serialize(new
            {
                pid = Environment.ProcessId,
                pipe = nome,
                versao = Motor.Versao,
                protocolo = 5,
                inicio = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sombra = motor.ModoSombra
            });
            // Writing to .tmp and then moving with overwrite means a reader sees either the old
            // file or the complete new one, never a partial write.
            File.WriteAllText(arquivoDescoberta + ".tmp", json);
            File.Move(arquivoDescoberta + ".tmp", arquivoDescoberta, true);
        }
        catch (Exception e) { Log.E("descoberta: " + e.Message); }
    }

    public void ApagarDescoberta()
    {
        if (arquivoDescoberta == null) return;
        try
        {
            // só apaga se for deste processo (outra instância pode ter tomado o arquivo)
            if (File.Exists(arquivoDescoberta) && File.ReadAllText(arquivoDescoberta).Contains($"\"pid\":{Environment.ProcessId},"))
                File.Delete(arquivoDescoberta);
        }
        catch { }
    }

    /// <summary>Antes da primeira conexão vale a espera inicial; depois, a espera do app com a saída ativa ou o prazo curto sem ela.</summary>
    double Prazo() => !jaConectou ? EsperaInicialS : motor.SaidaAtiva ? EsperaS : SemSaidaS;

    public async Task RodarAsync()
    {
        while (!motor.Sair)
        {
            NamedPipeServerStream? srv = null;
            try
            {
                // One instance at most, limited to the current user; disposing it at the end of
                // the using block frees the name for the next loop.
                srv = new NamedPipeServerStream(nome, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (Exception e) { Log.E("pipe: " + e.Message); await Task.Delay(500); if ((Environment.TickCount64 - desconectadoEm) / 1000.0 > Prazo()) { motor.Encerrar("pipe"); return; } continue; }

            using (srv)
            using (var cts = new CancellationTokenSource())
            {
                var conexao = srv.WaitForConnectionAsync(cts.Token);
                // Espera o app; passado o prazo sem ele (ou com ordem de sair), encerra.
                while (!conexao.IsCompleted)
                {
                    // Polls every 500 ms, so shutdown lands up to about half a second after the
                    // deadline. Example: with output off, Prazo is 15 s, and the engine quits at
                    // roughly 15 to 15.5 s.
                    await Task.WhenAny(conexao, Task.Delay(500));
                    if (conexao.IsCompleted) break;
                    var parado = (Environment.TickCount64 - desconectadoEm) / 1000.0;
                    if (motor.Sair || parado > Prazo())
                    {
                        // Cancels the pending wait and awaits it so its cancellation exception is
                        // observed before returning.
                        cts.Cancel(); try { await conexao; } catch { }
                        if (!motor.Sair) { Log.E($"sem o app há {parado:0} s (prazo {Prazo():0} s): encerrando"); motor.Encerrar("sem app"); }
                        return;
                    }
                }
                // A failed connection just starts another loop with a new pipe instance.
                try { await conexao; } catch { continue; }
                jaConectou = true;
                conectado = true;
                Log.E("app conectado");
                try
                {
                    await Sessao(srv);
                }
                catch (Exception e)
                {
                    Log.E("sessão: " + e.Message);
                }
                // Clearing canal stops notices from being sent to the finished channel.
                conectado = false; canal = null;
                desconexoes++;
                // Restarts the deadline clock that Prazo is measured against.
                desconectadoEm = Environment.TickCount64;
                if (!motor.Sair)
                {
                    // Tells the engine the app is gone. A "seguranca" flag in its reply is only
                    // logged, and any error here is ignored.
                    try { if (MotorProtocolo.B(JsonDocument.Parse((await motor.Pedir("semApp")).ToJsonString()).RootElement, "seguranca", false))
                            Log.E("app saiu com vídeo do Banco no ar: Segurança ligada (Preferências: q3 = B)"); } catch { }
                }
                if (!motor.Sair) Log.E($"app desconectado (saída {(motor.SaidaAtiva ? "ATIVA: a imagem continua" : "fechada")}; espera {Prazo():0} s)");
            }
        }
    }

    /// <summary>
    /// Swallows write errors because callers mostly fire and forget.
    /// </summary>
    static async Task Enviar(CanalLinhas c, string json)
    {
        try { await c.EscreverAsync(json); } catch { }
    }

    /// <summary>Cada pedido do app traz {"id": N} e a resposta leva o mesmo id; a do "trocar" pode vir fora de ordem.</summary>
    async Task Sessao(Stream s)
    {
        using var c = new CanalLinhas(s);
        using var fim = new CancellationTokenSource();
        // The hook gets raw line bytes; Chave returns false for lines that are not a key request.
        c.Bruta = l => Chave(c, l);
        // Published only after the hook is set, so notices can start flowing from here on.
        canal = c;
        var ola = new JsonObject
        {
            ["versao"] = Motor.Versao,
            ["protocolo"] = 5,
            ["pid"] = Environment.ProcessId
        };
        ola["estado"] = await motor.Pedir("estado");
        await c.EscreverAsync(MotorProtocolo.Msg("ola", ola));
        // manda a saúde a cada 0,5 s enquanto a sessão durar
        var manda = Task.Run(async () =>
        {
            while (!fim.IsCancellationRequested)
            {
                try { await Task.Delay(500, fim.Token); } catch { break; }
                try { await c.EscreverAsync(MotorProtocolo.Msg("saude", motor.Saude()), fim.Token); } catch { break; }
            }
        });
        try
        {
            while (!motor.Sair)
            {
                var linha = await c.LerAsync();
                // Null means the app closed its end, which ends the session.
                if (linha == null) break;
                string t; JsonElement d; long id;
                try
                {
                    using var doc = JsonDocument.Parse(linha);
                    // Cloned because the document is disposed at the end of the try block, while d
                    // is still used afterwards, including inside the trocar task.
                    d = doc.RootElement.Clone();
                    t = MotorProtocolo.S(d, "t", "");
                    // A request without an id gets 0.
                    id = (long)MotorProtocolo.N(d, "id", 0);
                }
                catch { await Enviar(c, MotorProtocolo.Msg("r", new { id = 0, ok = false, erro = "json" })); continue; }
                // "trocar" corre à parte, sem esperar pelos outros pedidos
                if (t == "trocar")
                {
                    // Not awaited, so later requests can be answered first; the app matches
                    // replies by id. A timeout is reported as "motor ocupado".
                    _ = Task.Run(async () =>
                    {
                        JsonObject resposta;
                        try { resposta = await motor.Pedir("trocar", d); }
                        catch (Exception e) { resposta = new JsonObject { ["ok"] = false, ["erro"] = e is TimeoutException ? "motor ocupado" : e.Message }; }
                        resposta["id"] = id;
                        await Enviar(c, MotorProtocolo.Msg("r", resposta));
                    });
                    // Counted when dispatched, not when it finishes.
                    pedidosAtendidos++;
                    continue;
                }
                JsonObject r;
                try
                {
                    r = await Tratar(t, d);
                }
                catch (Exception e)
                {
                    r = new JsonObject { ["ok"] = false, ["erro"] = e is TimeoutException ? "motor ocupado" : e.Message };
                }
                pedidosAtendidos++;
                // Set last so the reply always carries the request id, overwriting any id returned
                // by the handler.
                r["id"] = id;
                await Enviar(c, MotorProtocolo.Msg("r", r));
                // The reply to "sair" is sent first, then the engine is told to quit.
                if (t == "sair") { motor.Encerrar("pedido do app"); break; }
            }
        }
        finally
        {
            // Waits for the health task so it cannot write to the channel after disposal.
            fim.Cancel(); try { await manda; } catch { }
        }
    }

    /// <summary>Atende o pedido "chave" direto na linha bruta, sem passar pela fila dos outros pedidos:
    /// valida o vídeo e a chave de 32 bytes em base64, guarda no chaveiro e responde {"t":"r"} com o id do pedido.</summary>
    bool Chave(CanalLinhas c, ReadOnlyMemory<byte> linha)
    {
        var b = linha.Span;
        var i = b.IndexOf("\"t\":\"chave\""u8);               // só dentro do envelope
        // The marker must start within the first 9 bytes, as in {"t":"chave",… where it sits at
        // index 1. A "t":"chave" nested deeper in the line does not trigger the hook.
        if (i < 0 || i > 8) return false;
        long id = 0; string video = ""; BlocoTravado? chave = null; string erro = "";
        try
        {
            var r = new Utf8JsonReader(b);
            while (r.Read())
            {
                // Only top-level properties count; nested objects with the same names are skipped.
                if (r.TokenType != JsonTokenType.PropertyName || r.CurrentDepth != 1) continue;
                if (r.ValueTextEquals("id")) { r.Read(); if (r.TokenType == JsonTokenType.Number) id = r.GetInt64(); }
                else if (r.ValueTextEquals("video")) { r.Read(); video = r.GetString() ?? ""; }
                else if (r.ValueTextEquals("chave"))
                {
                    r.Read();
                    // Escaped or segmented strings are refused so ValueSpan is exactly the raw
                    // base64 bytes.
                    if (r.TokenType != JsonTokenType.String || r.ValueIsEscaped || r.HasValueSequence) erro = "chave";
                    else
                    {
                        // A repeated "chave" property disposes the previous buffer before
                        // allocating again.
                        var span = r.ValueSpan; chave?.Dispose(); chave = new BlocoTravado(32);
                        // Anything that is not exactly 32 bytes fails. A longer key does not fit
                        // the buffer and does not finish as Done, and a shorter one yields n below
                        // 32.
                        if (Base64.DecodeFromUtf8(span, chave.Dados, out _, out var n) != OperationStatus.Done || n != 32)
                        { erro = "chave inválida (precisa de 32 bytes)"; chave.Dispose(); chave = null; }
                    }
                }
            }
            // The video name must be 1 to 200 characters.
            if (erro == "" && (video == "" || video.Length > 200)) erro = "video";
            if (erro == "" && chave == null) erro = "chave";
            if (erro == "" && Chaveiro.Bloqueado) erro = "a permissão do Banco de Vídeos não está valendo";
            // Setting chave to null keeps the finally block from disposing the buffer the keychain
            // now owns.
            if (erro == "") { Chaveiro.Guardar(video, chave); chave = null; }   // o chaveiro passou a ser dele (ninguém mais toca)
        }
        catch (Exception e) { erro = "chave: " + e.GetType().Name; }
        finally { chave?.Dispose(); }
        // Success reports how many keys the keychain now holds.
        var resposta = erro == "" ? new JsonObject { ["id"] = id, ["ok"] = true, ["chaves"] = Chaveiro.Quantas }
                                  : new JsonObject { ["id"] = id, ["ok"] = false, ["erro"] = erro };
        _ = Enviar(c, MotorProtocolo.Msg("r", resposta));
        pedidosAtendidos++;
        // True on every path once the marker matched, even for errors, because an error reply has
        // already been queued.
        return true;
    }

    async Task<JsonObject> Tratar(string t, JsonElement d)
    {
        // Unknown types fall through to audio or to the engine's own queue.
        switch (t)
        {
            case "ola":
                return new JsonObject { ["ok"] = true, ["versao"] = Motor.Versao, ["protocolo"] = 5, ["pid"] = Environment.ProcessId,
                                        ["estado"] = await motor.Pedir("estado") };
            case "ping":
                return new JsonObject { ["ok"] = true };
            case "saude":
                var saude = motor.Saude();
                saude["ok"] = true;
                return saude;
            case "gpus":
                var placas = Dxgi.Placas();
                // -1 when health carries no index, so no board is marked current.
                var atual = motor.Saude()["gpuIndice"]?.GetValue<int>() ?? -1;
                return new JsonObject
                {
                    ["ok"] = true, ["padrao"] = Dxgi.PlacaPadrao(placas),
                    ["gpus"] = new JsonArray(placas.Select(p => (JsonNode)new JsonObject
                        { ["indice"] = p.Indice, ["nome"] = p.Nome, ["vramMB"] = p.VramMB, ["luid"] = p.Luid, ["atual"] = p.Indice == atual }).ToArray())
                };
            case "monitores":
                var monAtual = motor.Saude()["gpuIndice"]?.GetValue<int>() ?? -1;
                return new JsonObject
                {
                    ["ok"] = true,
                    ["monitores"] = new JsonArray(Dxgi.Monitores().Select(m => (JsonNode)new JsonObject
                        { ["id"] = m.Id, ["nome"] = m.Nome, ["x"] = m.X, ["y"] = m.Y, ["w"] = m.W, ["h"] = m.H, ["hz"] = m.Hz,
                          ["gpu"] = m.Gpu, ["gpuIndice"] = m.GpuIndice, ["mesmaGpu"] = m.GpuIndice == monAtual, ["principal"] = m.Principal }).ToArray())
                };
            case "espera":
            case "manter":
                // entre 5 segundos e 7 dias
                var segundos = (int)MotorProtocolo.N(d, "segundos", -1);
                // A missing "segundos" reads as -1 and is rejected. For example, 4 fails and 5 is
                // accepted.
                if (segundos < 5 || segundos > 604800) return new JsonObject { ["ok"] = false, ["erro"] = "segundos" };
                EsperaS = segundos;
                Log.E($"{t}: espera do app = {segundos} s");
                if (MotorProtocolo.Tem(d, "bancoAoFechar"))
                    motor.BancoAoFechar = MotorProtocolo.S(d, "bancoAoFechar", "") == "seguranca" ? "seguranca" : "seguir";
                return new JsonObject { ["ok"] = true, ["esperaS"] = EsperaS };
            case "sair":
                // The actual shutdown happens in Sessao after this reply is sent.
                return new JsonObject { ["ok"] = true };
            default:
                if (t.StartsWith("audio", StringComparison.Ordinal))
                    return motor.Audio?.Pedido(t, d) ?? new JsonObject { ["ok"] = false,
                        ["erro"] = motor.ModoSombra ? "sem áudio no modo sombra" : "o áudio ainda não iniciou" };
                return await motor.Pedir(t, d);
        }
    }
}
