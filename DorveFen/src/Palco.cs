/*
 * Routes the stage requests. Rota dispatches on method and path to handlers that keep the last
 * posted state, start or stop a local-network server, remember the stage window's monitor
 * rectangle, or open the firewall settings. Most routes answer with Status, which rebuilds a
 * snapshot of the local IPs, the server, the window and the desk monitor. The server gets
 * EstadoJson as a callback, so it always serves the most recently posted state. Starting and
 * stopping the server happen under lk, in both Rede and AoFechar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace DorveFen;

/// <summary>
/// Rotas do Palco: o estado compartilhado, o servidor na rede local e a janela do palco num monitor.
/// </summary>
static class Palco
{
    /// <summary>
    /// Running server, or null when the network is off.
    /// </summary>
    static PalcoServidor? srv;

    // Recorte do monitor onde a janela do palco foi aberta; null quando está fechada.
    static (int X, int Y, int W, int H, string Nome)? janela;

    // O último estado recebido, em JSON cru.
    static volatile string estado = "{}";

    static readonly object lk = new();

    /// <summary>O estado atual embrulhado com o horário do servidor em milissegundos.</summary>
    public static string EstadoJson() =>
        "{\"ok\":true,\"agora\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ",\"e\":" + estado + "}";

    // Arquivos do aplicativo embutidos no pacote.
    static byte[]? Arquivo(string p) => Pack.Files != null && Pack.Files.TryGetValue(p, out var b) ? b : null;

    /// <summary>
    /// Missing keys, wrong value kinds or a non-object d give 0; numbers are rounded, so 1919.6
    /// becomes 1920.
    /// </summary>
    static int N(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)Math.Round(v.GetDouble()) : 0;
    static string S(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 read as false.
    /// </summary>
    static bool B(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    public static object? Rota(string method, string rota, JsonElement d)
    {
        switch (method, rota)
        {
            case ("POST", "palco/estado"):
                if (d.ValueKind == JsonValueKind.Object)
                {
                    var raw = d.GetRawText();
                    // States longer than 262144 characters are dropped and the previous state is
                    // kept, yet the reply is still a normal Status.
                    if (raw.Length <= 256 * 1024) estado = raw;
                }
                return Status();
            case ("GET", "palco/estado"):
                // Clone makes the returned element independent of the parsed document.
                return JsonDocument.Parse(EstadoJson()).RootElement.Clone();
            case ("GET", "palco/status"):
                return Status();
            case ("POST", "palco/rede"):
                return Rede(d);
            case ("POST", "palco/janela"):
                return Janela(d);
            case ("POST", "palco/firewall"):
                return Firewall();
            default:
                return new { ok = false, erro = "rota" };
        }
    }

    static object? Rede(JsonElement d)
    {
        lock (lk)
        {
            if (!B(d, "on"))
            {
                srv?.Parar();
                srv = null;
            }
            else
            {
                var porta = N(d, "porta");
                // A missing port reads as 0 and, like any value outside 1024 to 65535, falls back
                // to 8730; for example 80 becomes 8730.
                if (porta < 1024 || porta > 65535) porta = 8730;
                var c = S(d, "codigo");
                // The server restarts when the port changes, or when a valid code differs from the
                // current one; an invalid or empty code leaves the running code in place.
                if (srv != null && (srv.Porta != porta || (PalcoServidor.CodigoValido(c) && srv.Codigo != c)))
                {
                    srv.Parar();
                    srv = null;
                }
                if (srv == null)
                {
                    var s = new PalcoServidor(porta, c, Arquivo, EstadoJson, null);
                    // If start fails, srv stays null and the reply carries the error along with
                    // the port that was tried.
                    if (!s.Iniciar())
                    {
                        MainForm.Log("palco rede: " + s.Erro);
                        return new { ok = false, erro = s.Erro, porta, status = Status() };
                    }
                    srv = s;
                    MainForm.Log($"palco rede: ligado na porta {s.Porta}");
                }
            }
            return Status();
        }
    }

    static object Janela(JsonElement d)
    {
        if (!B(d, "on"))
        {
            janela = null;
            MainForm.PalcoJanela(null);
        }
        else
        {
            var x = N(d, "x"); var y = N(d, "y"); var w = N(d, "w"); var h = N(d, "h");
            // Sizes below 160 by 120, including missing ones read as 0, are rejected and leave the
            // stored rectangle unchanged.
            if (w < 160 || h < 120) return new { ok = false, erro = "monitor" };
            janela = (x, y, w, h, S(d, "nome"));
            MainForm.PalcoJanela(new Rectangle(x, y, w, h));
        }
        return Status();
    }

    static object Firewall()
    {
        // Primeiro a tela de firewall da Segurança do Windows; se falhar, o painel antigo.
        foreach (var alvo in new[] { "windowsdefender://network/", "firewall.cpl" })
        {
            // The first target that starts ends the loop; if both throw, the reply is erro
            // "abrir".
            try { Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true }); return new { ok = true }; }
            catch { }
        }
        return new { ok = false, erro = "abrir" };
    }

    static object Status()
    {
        var ips = PalcoServidor.IpsLocais();
        // Reads srv once, so the checks and fields below all refer to the same server even if Rede
        // replaces it meanwhile.
        var s = srv;
        object? rede;
        if (s != null && s.Ligado)
        {
            var (p, w) = s.Conectados();
            // The urls list has one address per local IP, with the port and the access code in the
            // query.
            rede = new { on = true, porta = s.Porta, codigo = s.Codigo, conectados = p, locais = w,
                urls = ips.Select(i => $"http://{i.Item1}:{s.Porta}/palco?c={s.Codigo}").ToArray() };
        }
        else
        {
            rede = new { on = false };
        }
        // Se a janela do palco já fechou, o recorte guardado deixa de valer.
        if (!MainForm.PalcoAberta) janela = null;
        var mon = MainForm.MonitorDaMesa;
        return new
        {
            ok = true, ips = ips.Select(i => new { ip = i.Item1, placa = i.Item2, gateway = i.Item3 }).ToArray(), rede,
            janela = janela is { } j ? (object)new { on = true, x = j.X, y = j.Y, w = j.W, h = j.H, nome = j.Nome } : new { on = false },
            // Monitor onde a mesa está.
            mesa = mon is { } m ? new { x = m.X, y = m.Y, w = m.Width, h = m.Height } : null
        };
    }

    /// <summary>Para o servidor da rede quando o app fecha.</summary>
    public static void AoFechar()
    {
        lock (lk)
        {
            srv?.Parar();
            srv = null;
        }
    }
}
