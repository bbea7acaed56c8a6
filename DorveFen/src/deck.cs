/*
 * Serves the deck routes for the local page. POST deck/estado stores the page's JSON state and
 * passes it to the network server, deck/comandos drains pending commands, deck/rede starts,
 * restarts or stops the DeckServidor, and deck/img hands it images. Status builds the reply that
 * most routes share. srv is replaced only under lk; readers copy it to a local first so it can't
 * turn null mid-use. New external commands and server events notify the window through
 * MainForm.AvisarMesa.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace DorveFen;

static class Deck
{
    static readonly object lk = new();
    static DeckServidor? srv;
    static volatile string ultimo = "{}"; // ultimo estado publicado pelo index.html, que o celular espelha
    static readonly ConcurrentQueue<DeckServidor.Comando> filaExterna = new();
    /// <summary>
    /// Bumped with Interlocked so concurrent callers get distinct, rising sequence numbers, the
    /// first being 1.
    /// </summary>
    static long seqExterna = 0;
    public static string EstadoPublicado => ultimo;
    public static bool EnfileirarExterno(string acao, string argJson, string de, string ev = "")
    {
        // Returns false once 200 commands are waiting, so the caller can tell the command was
        // dropped.
        if (filaExterna.Count >= 200) return false;
        filaExterna.Enqueue(new DeckServidor.Comando(System.Threading.Interlocked.Increment(ref seqExterna), acao, argJson, de, "", DateTime.UtcNow, ev ?? ""));
        // Same notice the server's NovoComando handler sends, telling the window commands are
        // pending.
        MainForm.AvisarMesa("{\"deck\":1}");
        return true;
    }
    static byte[]? Arquivo(string p) => Pack.Files != null && Pack.Files.TryGetValue(p, out var b) ? b : null;

    public static object? Rota(string method, string rota, JsonElement d)
    {
        switch (method)
        {
            case "POST":
                switch (rota)
                {
                    case "deck/estado":
                        // Non-object bodies and texts longer than 524288 chars are ignored, but
                        // the call still answers with status.
                        if (d.ValueKind == JsonValueKind.Object) { var j = d.GetRawText(); if (j.Length <= 524288) { ultimo = j; srv?.DefinirEstado(j); } }
                        return Status(true);
                    case "deck/comandos":
                        return new { ok = true, cmds = Cmds() };
                    case "deck/rede":
                        return Rede(d);
                    case "deck/img":
                        return Img(d);
                }
                break;
            case "GET":
                switch (rota)
                {
                    case "deck/status":
                        return Status(false);
                }
                break;
        }
        return new { ok = false, erro = "rota" };
    }
    static object[] Cmds()
    {
        var comandos = new List<DeckServidor.Comando>();
        while (filaExterna.TryDequeue(out var ce)) comandos.Add(ce);
        var s = srv;
        if (s != null) comandos.AddRange(s.Retirar());
        if (comandos.Count == 0) return Array.Empty<object>();
        return comandos.Select(c => (object)new
        {
            seq = c.Seq,
            acao = c.Acao,
            arg = JsonDocument.Parse(c.ArgJson).RootElement.Clone(),
            de = c.De,
            botao = c.Botao,
            ev = c.Ev
        }).ToArray();
    }
    static object Img(JsonElement d)
    {
        // With no server running, nothing is stored and quer is reported false.
        var s = srv; if (s == null) return new { ok = false, quer = false };
        foreach (var campo in new[] { "pv", "pg" })
        {
            var v = S(d, campo);
            if (v.Length == 0) continue;
            int c = v.IndexOf(',');
            // A data URL such as "data:image/png;base64,AAAA" is cut after its first comma,
            // leaving "AAAA"; plain base64 passes unchanged.
            if (v.StartsWith("data:") && c > 0) v = v[(c + 1)..];
            // Bad base64 just skips that field.
            try { s.DefinirImagem(campo, Convert.FromBase64String(v)); } catch (FormatException) { }
        }
        return new { ok = true, quer = s.ImagemQuerida };
    }
    /// <summary>
    /// Rounds numbers, so 8730.6 gives 8731; a missing or non-number value gives 0.
    /// </summary>
    static int N(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;
    static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static bool B(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    static object Rede(JsonElement d)
    {
        lock (lk)
        {
            // Anything other than on:true stops and forgets the server.
            if (!B(d, "on")) { srv?.Parar(); srv = null; return Status(false); }
            // A missing or out-of-range port falls back to 8731, e.g. 80 becomes 8731.
            int porta = N(d, "porta"); if (porta < 1024 || porta > 65535) porta = 8731;
            string cod = S(d, "codigo");
            // Restarts on a new port, or on a different code that is valid; an invalid code leaves
            // the running server's code alone.
            if (srv != null && (srv.Porta != porta || (PalcoServidor.CodigoValido(cod) && srv.Codigo != cod))) { srv.Parar(); srv = null; }
            if (srv == null)
            {
                var ns = new DeckServidor(porta, cod, Arquivo);
                // Seeded with the last state before starting so the first phones to connect see
                // it.
                ns.DefinirEstado(ultimo);
                // On failure srv stays null and the error goes back with the status.
                if (!ns.Iniciar()) { MainForm.Log("deck rede: " + ns.Erro); return new { ok = false, erro = ns.Erro, porta, status = Status(false) }; }
                ns.NovoComando += () => MainForm.AvisarMesa("{\"deck\":1}");
                ns.PedidoImagem += () => MainForm.AvisarMesa("{\"deckImg\":1}"); // pediu foto: leva pra tela
                srv = ns; MainForm.Log($"deck rede: ligado na porta {ns.Porta}");
            }
            return Status(false);
        }
    }

    static object Status(bool comFila)
    {
        var s = srv;
        if (s != null && s.Ligado)
        {
            var ips = PalcoServidor.IpsLocais();
            // Builds one URL per local IP; local marks devices connected over loopback.
            object dados = new { on = true, porta = s.Porta, codigo = s.Codigo, fila = s.NaFila, img = s.ImagemQuerida, urls = ips.Select(i => $"http://{i.Item1}:{s.Porta}/deck?c={s.Codigo}").ToArray(), aparelhos = s.Conectados().Select(x => new { id = x.Item1, nome = x.Item2.Nome, deck = x.Item2.Deck, ms = x.Item2.Ms, ip = x.Item2.Ip, local = x.Item2.Ip == "127.0.0.1" || x.Item2.Ip == "::1" }).ToArray() };
            return new { ok = true, ips = ips.Select(i => new { ip = i.Item1, placa = i.Item2, gateway = i.Item3 }).ToArray(), rede = dados, cmds = comFila ? Cmds() : Array.Empty<object>() };
        }
        return new { ok = true, ips = PalcoServidor.IpsLocais().Select(i => new { ip = i.Item1, placa = i.Item2, gateway = i.Item3 }).ToArray(), rede = (object)new { on = false }, cmds = Array.Empty<object>() };
    }

    /// <summary>
    /// Stops under the lock so shutdown can't interleave with a Rede call.
    /// </summary>
    public static void AoFechar() { lock (lk) { srv?.Parar(); srv = null; } }
}
