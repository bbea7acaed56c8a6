using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorveFen;

/// <summary>
/// Atalho de teclado que funciona com o DorveFen NÃO focado — o único atalho no app que dispara fora dele.
/// Nasce para o atalho do blackout de emergência: o operador está no Pixera/Catalyst/qualquer janela de saída e
/// um LED queimando não pode depender de o app estar na frente.
/// <para>Por que não serve um atalho do próprio formulário: os atalhos do .NET (o <c>KeyDown</c> com
/// <c>KeyPreview</c>) só valem com a janela ativa. Aqui é <c>RegisterHotKey</c> do user32 sem janela
/// (<c>hwnd == NULL</c>), num thread próprio com a sua fila de mensagens: o <c>WM_HOTKEY</c> é postado na fila
/// desse thread.</para>
/// <para>A fila do thread existe antes de qualquer pedido: o thread a abre com <c>PeekMessage</c> antes de se
/// declarar pronto — sem fila, o pedido de registro e o <c>WM_HOTKEY</c> se perderiam em silêncio.</para>
/// </summary>
public sealed class AtalhoGlobal : IDisposable {
    private const uint WM_HOTKEY = 0x0312;
    private const uint WM_APP = 0x8000;
    private const uint PEDIR = WM_APP + 1;   // definir o atalho (ou desligá-lo)
    private const uint SAIR = WM_APP + 2;
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;
    private const uint MOD_NOREPEAT = 0x4000;
    private const int Id = 0x4C48;           // o único atalho registrado por este thread — não precisa ser único no app
    public const string Padrao = "Ctrl+Shift+Space";

    private readonly Thread th;
    private uint tid;
    private readonly ManualResetEventSlim pronto = new(), respondeu = new();
    private readonly object lk = new();
    private string pedido = "";
    private (bool ok, string motivo) resposta = (true, "");

    /// <summary>A tecla que ESTÁ valendo agora (pode diferir da pedida: em uso, vazia).</summary>
    public string Tecla { get; private set; } = "";
    /// <summary>Disparado quando o atalho passa. O argumento é o instante do disparo (<c>Stopwatch</c>), na thread
    /// do atalho — quem assina põe o trabalho na thread de UI.</summary>
    public Action<long>? Disparou;
    public bool Registrado { get; private set; }
    /// <summary>Por que a última atribuição falhou: "", "tecla", "em_uso" (= <c>ERROR_HOTKEY_ALREADY_REGISTERED</c>
    /// — outro programa tem o atalho) ou "win32_NNN".</summary>
    public string Erro { get; private set; } = "";
    /// <summary>Quantos disparos passaram pelo atalho desde que o app subiu.</summary>
    public long Disparos { get; private set; }

    /// <param name="nome">Nome do thread — em dump é assim que se acha quem é quem.</param>
    public AtalhoGlobal(string nome = "atalho global (segurança)") {
        // As a background thread it does not keep the process alive if Dispose is never called.
        th = new Thread(Laco) { IsBackground = true, Name = nome };
        th.Start();
        // Waits at most 3 s. A Definir sent before the thread has a queue fails its post and
        // returns "thread".
        pronto.Wait(3000);
    }

    private void Laco() {
        tid = GetCurrentThreadId();
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);          // cria a fila ANTES de qualquer registro (ver o resumo da classe)
        pronto.Set();
        while (GetMessage(out var m, IntPtr.Zero, 0, 0) > 0) {
            if (m.message == WM_HOTKEY && (int)m.wParam == Id) {
                // The timestamp is taken before the handler runs, so the subscriber's own time
                // counts toward the measured latency.
                var marca = Stopwatch.GetTimestamp();
                Disparos++;
                // A handler exception is swallowed so that it cannot end the loop and leave the
                // blackout key dead.
                try { Disparou?.Invoke(marca); } catch { }
            } else if (m.message == PEDIR) {
                string k;
                // Definir writes the request under the same lock.
                lock (lk) k = pedido;
                // The old key is released before the new one is tried, since both use the same Id.
                // A failed request therefore leaves no key active at all.
                if (Registrado) { UnregisterHotKey(IntPtr.Zero, Id); Registrado = false; }
                if (string.IsNullOrEmpty(k)) { Tecla = ""; Erro = ""; resposta = (true, ""); }
                else if (!Interpretar(k, out var mods, out var vk)) {
                    Erro = "tecla"; resposta = (false, Erro);
                } else if (RegisterHotKey(IntPtr.Zero, Id, mods | MOD_NOREPEAT, vk)) {
                    Registrado = true; Tecla = k; Erro = ""; resposta = (true, "");
                } else {
                    var cod = Marshal.GetLastWin32Error();
                    // Tecla keeps the requested key even on failure, so it names the wanted key
                    // while Registrado stays false.
                    Tecla = k; Erro = cod == 1409 ? "em_uso" : "win32_" + cod;   // 1409 = ERROR_HOTKEY_ALREADY_REGISTERED
                    resposta = (false, Erro);
                }
                // Set only after resposta is written, so Definir never reads a half-built answer.
                respondeu.Set();
            } else if (m.message == SAIR) break;
        }
        // A registration made with a null hwnd belongs to this thread, so it is released here
        // before the thread ends.
        if (Registrado) UnregisterHotKey(IntPtr.Zero, Id);
        Registrado = false;
    }

    /// <summary>Liga o atalho (<c>"ctrl+shift+space"</c>) ou desliga (tecla vazia), esperando o thread responder.</summary>
    public (bool ok, string motivo) Definir(string tecla) {
        lock (lk) {
            pedido = tecla ?? "";
            // The reset happens before the post, so an earlier answer cannot be taken as the reply
            // to this request.
            respondeu.Reset();
            if (!PostThreadMessage(tid, PEDIR, IntPtr.Zero, IntPtr.Zero)) return (false, "thread");
        }
        // After the timeout the request can still be applied later by the thread.
        if (!respondeu.Wait(3000)) return (false, "sem resposta");
        return resposta;
    }

    /// <summary>"ctrl+shift+space" → modificadores + código da tecla. Os modificadores são partes (tudo menos a
    /// última); a tecla é a última — assim "ctrl+shift+alt+x" não confunde e "+" continua sendo uma tecla.</summary>
    public static bool Interpretar(string tecla, out uint mods, out uint vk) {
        mods = 0; vk = 0;
        // " Ctrl + Shift + Space " becomes ["Ctrl", "Shift", "Space"].
        var partes = tecla.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (partes.Length == 0) return false;
        // Every part before the last must be a known modifier. One unknown word rejects the whole
        // string.
        foreach (var p in partes[..^1]) {
            switch (p.ToLowerInvariant()) {
                case "ctrl" or "control": mods |= MOD_CONTROL; break;
                case "shift": mods |= MOD_SHIFT; break;
                case "alt": mods |= MOD_ALT; break;
                case "win" or "meta": mods |= MOD_WIN; break;
                default: return false;
            }
        }
        var k = partes[^1].ToUpperInvariant();
        // For letters and digits, the uppercase character code is the key code: "a" gives 65, "7"
        // gives 55.
        if (k.Length == 1 && char.IsLetterOrDigit(k[0])) vk = k[0];
        else if (k.Length >= 2 && k[0] == 'F' && int.TryParse(k[1..], out var f) && f is >= 1 and <= 24) vk = (uint)(111 + f);   // F1 = 112
        else vk = k switch {
            "SPACE" or "ESPAÇO" or "ESPACO" => 32u, "ENTER" => 13u, "PAUSE" => 19u,
            "SCROLLLOCK" => 145u, "INSERT" => 45u, "HOME" => 36u, "END" => 35u,
            "PAGEUP" => 33u, "PAGEDOWN" => 34u, "BACKSPACE" => 8u, "ESCAPE" or "ESC" => 27u,
            "ARROWUP" => 38u, "ARROWDOWN" => 40u, "ARROWLEFT" => 37u, "ARROWRIGHT" => 39u,
            "." => 190u, "," => 188u, "-" => 189u, "=" => 187u,
            _ => 0u,
        };
        // A name not in the table maps to 0 and is refused.
        if (vk == 0) return false;
        // Sem modificador, só Pause (19), ScrollLock (145) e F13–F24 (124–135) — uma tecla comum sozinha seria
        // capturada em todo o sistema.
        return mods != 0 || vk == 19 || vk == 145 || vk is >= 124 and <= 135;
    }

    /// <summary>Para a auto-verificação — confirmar que o atalho chega ao efeito sem depender de um humano
    /// apertá-lo.</summary>
    public bool Simular() => PostThreadMessage(tid, WM_HOTKEY, Id, IntPtr.Zero);

    public void Dispose() {
        try { PostThreadMessage(tid, SAIR, IntPtr.Zero, IntPtr.Zero); } catch { }
        // The thread is in the background, so if it does not stop within 2 s the process can still
        // exit.
        th.Join(2000);
    }

    /// <summary>
    /// SetLastError is required so that GetLastWin32Error reports the failure of this call.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);
    /// <summary>
    /// GetMessage returns 0 for WM_QUIT and -1 on error. The loop's "&gt; 0" test stops on both.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW")] private static extern int GetMessage(out MSG m, IntPtr h, uint a, uint b);
    [DllImport("user32.dll", EntryPoint = "PeekMessageW")] private static extern bool PeekMessage(out MSG m, IntPtr h, uint a, uint b, uint remove);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW", SetLastError = true)] private static extern bool PostThreadMessage(uint tid, uint msg, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }
}
