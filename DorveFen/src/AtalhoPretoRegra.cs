namespace DorveFen;

/// <summary>
/// A regra do atalho de tela preta — separada de WinForms (<c>AtalhoGlobal</c>, <c>FormPrincipal</c>) para rodar no dotnet
/// puro dos testes, sem subir um formulário.
/// </summary>
public static class AtalhoPretoRegra {
    /// <summary>Decide se a tecla serve para a tela preta: "" = serve (ou tecla vazia); senão o motivo da recusa —
    /// "canal", "win", "tecla", "altgr" ou "comum".</summary>
    public static string Decidir(string tecla, bool canalMotor, bool recursosTeste) {
        tecla = (tecla ?? "").Trim();
        if (tecla == "") return "";
        // When either flag is off, every non-empty key is refused as "canal", even a valid one.
        if (!canalMotor || !recursosTeste) return "canal";
        var p = tecla.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var mod = p.Take(p.Length - 1).Select(x => x.ToLowerInvariant()).ToHashSet();
        var key = p[^1].ToLowerInvariant();
        // Tecla Windows: reservada pelo sistema.
        if (mod.Contains("win") || mod.Contains("windows") || mod.Contains("meta") || mod.Contains("super")) return "win";
        // Interpretar also demands a modifier unless the key is Pause, ScrollLock or F13–F24.
        if (!AtalhoGlobal.Interpretar(tecla, out _, out _)) return "tecla";
        // Combinação rara = uma tecla que o operador nunca digita de propósito: Pause, ScrollLock, F13–F24.
        bool rara = key is "pause" || key is "scrolllock" || (key.Length >= 2 && key[0] == 'f' && int.TryParse(key.AsSpan(1), out var fn) && fn is >= 13 and <= 24);
        // Ctrl+Alt+Shift juntos.
        bool altgr = mod.Contains("ctrl") && mod.Contains("alt") && mod.Contains("shift");
        // Tecla rara, de navegação ou F1–F12.
        bool deLado = rara || key is "insert" or "pageup" or "home" or "pgup" or "pgdn" or "end" or "pagedown" || (key.Length >= 2 && key[0] == 'f' && int.TryParse(key.AsSpan(1), out var fNum) && fNum is >= 1 and <= 12);
        // Ctrl+Alt+Shift+Home gives "", Ctrl+Alt+Shift+X gives "altgr", Ctrl+Pause gives "", and
        // Ctrl+Shift+X gives "comum".
        if (altgr) return deLado ? "" : "altgr";
        return rara ? "" : "comum";
    }

    /// <summary>Janela dos dois apertos da tela preta: 1 s entre eles.</summary>
    public const long JanelaDoisApertosMs = 1000;
    /// <summary>As teclas raras sugeridas para o atalho.</summary>
    public const string Sugestao = "Pause, ScrollLock ou F13 a F24 (o Stream Deck e o Companion mandam essas teclas e ninguém mais usa)";

    /// <summary>O que acontece quando o atalho chega. <c>(disparar, reservar)</c>: com a tela já preta e a soltura por
    /// dois apertos ligada, um segundo aperto dentro de <see cref="JanelaDoisApertosMs"/> não dispara nem reserva;
    /// qualquer outro aperto dispara e reserva.</summary>
    public static (bool disparar, bool reservar) AoApertar(ModoSeg atual, long msDesdeOUltimoAperto, bool soltaComDoisApertos) {
        // A negative interval counts as outside the window. With the screen black and two-press
        // release on, 400 ms gives (false, false), while 1000 ms gives (true, true).
        if (atual == ModoSeg.Preto && soltaComDoisApertos
            && msDesdeOUltimoAperto >= 0 && msDesdeOUltimoAperto < JanelaDoisApertosMs)
            return (false, false);
        return (true, true);
    }
}
