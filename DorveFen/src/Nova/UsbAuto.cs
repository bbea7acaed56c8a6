/*
 * Keeps two on/off preferences, each stored as a "1" or "0" text file under the user's local
 * application data folder and cached in memory after the first read, and wires the automatic USB
 * release to them. Iniciar hands delegates to LiberarSozinho, DevolverUsb, TransporteUsb and
 * ProcessadorClassico so they read these preferences and the connection state through this class.
 * It then starts two timers: one runs LiberarSozinho.Passo and the other CaminhoDuplo.VigiarTodos.
 * Rota writes either preference and, when one is switched on, reruns Iniciar and starts an
 * immediate release pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DorveFen.Nova.Classic;

namespace DorveFen.Nova;

/// <summary>
/// A preferência "liberar o USB sozinho ao abrir um aparelho", mais o vigia que faz isso na prática.
/// Desligado por padrão.
/// </summary>
public static class UsbAuto
{
    /// <summary>
    /// Null means the file has not been read yet; the getter fills it on first use and Rota
    /// overwrites it after each write.
    /// </summary>
    private static bool? cache;
    private static bool? cacheSo;
    private static System.Threading.Timer? timer, timerDuplo;
    /// <summary>
    /// Set to 1 while a timer callback runs, so an overlapping tick can return at once instead of
    /// running a second pass at the same time.
    /// </summary>
    private static int rodando, rodandoDuplo;

    private static string Arq =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "usb-auto.txt");

    public static bool Ligado
    {
        get
        {
            // A missing file, a read error or any content other than "1" after trimming all give
            // false, and the result stays cached until Rota rewrites it.
            if (cache == null) { try { cache = File.Exists(Arq) && File.ReadAllText(Arq).Trim() == "1"; } catch { cache = false; } }
            return cache.Value;
        }
    }

    private static string ArqSo => Path.Combine(Path.GetDirectoryName(Arq)!, "so-dorvefen.txt");

    /// <summary>
    /// A preferência "Só DorveFen" (não usar o NovaLCT). Desligada por padrão.
    /// </summary>
    public static bool SoDorveFen
    {
        get
        {
            if (cacheSo == null) { try { cacheSo = File.Exists(ArqSo) && File.ReadAllText(ArqSo).Trim() == "1"; } catch { cacheSo = false; } }
            return cacheSo.Value;
        }
    }

    public static void Iniciar()
    {
        // Automatic release counts as on when either preference is on.
        LiberarSozinho.Ligado = () => Ligado || SoDorveFen;
        DevolverUsb.SoDorveFen = () => SoDorveFen;
        LiberarSozinho.UsbPresente = NovaLctEmbutido.UsbNovaStarPresente;
        LiberarSozinho.Conectado = () => Rotas.Conectado != null;
        LiberarSozinho.SoDorveFen = () => SoDorveFen;
        LiberarSozinho.ConectadoUsb = () => Rotas.Conectado is { } c && ProcessadorClassico.EhUsb(c.Endereco);
        LiberarSozinho.ConexaoCaiu = () => TransporteUsb.AlgumaCaiu;
        TransporteUsb.LiberarAntesDeAbrir = LiberarSozinho.LiberarParaAbrir;
        // In Só DorveFen mode, an open NovaLCT only counts as holding the USB after a disconnect
        // has been requested.
        ProcessadorClassico.NovaLctSegura = () => TransporteUsb.NovaLctAberto() && (!SoDorveFen || LiberarSozinho.DesconexaoPedida);
        LiberarSozinho.Conectar = Conectar;
        // Turns the result into a JSON element and returns null when "ok" is true, otherwise the
        // "erro" text or "?".
        LiberarSozinho.FecharPrograma = pid =>
        {
            var r = JsonSerializer.SerializeToElement(UsbWindows.FecharPrograma(pid));
            return r.GetProperty("ok").GetBoolean() ? null : (r.TryGetProperty("erro", out var e) ? e.GetString() : "?");
        };
        UsbWindows.Ligar();

        var primeiro = true;
        // The ??= keeps the existing timers when Iniciar runs again, as it does from Rota, while
        // the delegates above are reassigned; the first tick passes true to Passo and later ticks
        // pass false.
        timer ??= new System.Threading.Timer(_ =>
        {
            // Exchange returns the old flag, so a value of 1 means the previous pass is still
            // running.
            if (System.Threading.Interlocked.Exchange(ref rodando, 1) == 1) return;
            try { LiberarSozinho.Passo(primeiro); primeiro = false; }
            catch (Exception ex) { MainForm.Log("nova/usb: liberar sozinho: " + ex.Message); }
            finally { System.Threading.Interlocked.Exchange(ref rodando, 0); }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
        timerDuplo ??= new System.Threading.Timer(_ =>
        {
            if (System.Threading.Interlocked.Exchange(ref rodandoDuplo, 1) == 1) return;
            try { CaminhoDuplo.VigiarTodos(); }
            catch (Exception ex) { MainForm.Log("nova: caminho duplo: vigia: " + ex.Message); }
            finally { System.Threading.Interlocked.Exchange(ref rodandoDuplo, 0); }
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    /// <summary>Abre a processadora do USB, usado pelo LiberarSozinho.</summary>
    private static string? Conectar()
    {
        // Uses the same routes as the interface: search at address "USB", take the first device
        // whose Endereco is USB, then open it with an empty password; returns null on success or
        // an error message.
        var procura = JsonSerializer.SerializeToElement(Rotas.Executar("POST", "nova/procurar", JsonSerializer.SerializeToElement(new { endereco = "USB" })));
        if (!procura.TryGetProperty("aparelhos", out var lista) || lista.ValueKind != JsonValueKind.Array)
            return procura.TryGetProperty("erro", out var er) ? er.GetString() : "a busca não respondeu";
        var usbv = lista.EnumerateArray().FirstOrDefault(a => a.TryGetProperty("Endereco", out var e) && ProcessadorClassico.EhUsb(e.GetString() ?? ""));
        // FirstOrDefault yields a default element of kind Undefined when nothing matched, hence
        // the check for Object.
        if (usbv.ValueKind != JsonValueKind.Object) return "nenhuma processadora no USB respondeu";
        var abertura = JsonSerializer.SerializeToElement(Rotas.Executar("POST", "nova/abrir", JsonSerializer.SerializeToElement(new { id = usbv.GetProperty("Id").GetString(), senha = "" })));
        if (!(abertura.TryGetProperty("ok", out var okab) && okab.ValueKind == JsonValueKind.True))
            return abertura.TryGetProperty("erro", out var erab) ? erab.GetString() : "?";
        return null;
    }

    /// <summary>Ligar ou desligar (POST com campos "on" e "so"), ou só pedir o estado.</summary>
    public static object Rota(string method, JsonElement d)
    {
        // Null when the field is absent or not a boolean, so a POST carrying only "so" leaves "on"
        // as it was.
        bool? Lido(string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var x) && x.ValueKind is JsonValueKind.True or JsonValueKind.False ? x.ValueKind == JsonValueKind.True : null;
        if (method == "POST")
        {
            var on = Lido("on"); var so = Lido("so");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arq)!);
                // The cache is updated along with the file so Ligado does not read it again.
                if (on != null) { File.WriteAllText(Arq, on.Value ? "1" : "0"); cache = on.Value; MainForm.Log("nova/usb: preferência \"liberar o USB sozinho ao abrir\" " + (on.Value ? "LIGADA" : "desligada")); }
                if (so != null) { File.WriteAllText(ArqSo, so.Value ? "1" : "0"); cacheSo = so.Value; MainForm.Log("nova/usb: preferência \"Só DorveFen (não usar o NovaLCT)\" " + (so.Value ? "LIGADA" : "desligada")); }
            }
            catch (Exception ex) { return new { ok = false, erro = "Não gravou a preferência: " + ex.Message }; }
            // The pass runs on the thread pool so the reply does not wait for the USB to be
            // released.
            if (on == true || so == true) { Iniciar(); LiberarSozinho.Zerar(); _ = Task.Run(() => { try { LiberarSozinho.Passo(true); } catch (Exception ex) { MainForm.Log("nova/usb: liberar sozinho: " + ex.Message); } }); }
        }
        // A GET, or a POST with neither field, only reports the current state.
        return new { ok = true, on = Ligado, so = SoDorveFen };
    }
}
