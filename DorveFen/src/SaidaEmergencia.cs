using System.Text.Json.Nodes;

namespace DorveFen;

/// <summary>
/// A saída do show não pode tapar a Mesa do operador sem que ele tenha escolhido isso.
/// Regras puras: se a saída cobre a Mesa, se ela abre com TOPMOST, e a decisão do abrir gravada no
/// pedido (<c>topmost</c>, <c>mesaConhecida</c>) para que o reinício reaplique exatamente a mesma.
/// </summary>
public static class SaidaEmergencia
{
    public const string MsgCobrindo = "A saída do show está cobrindo a Mesa: use Alt+Tab ou a tecla Windows para chegar ao DorveFen.";

    /// <summary>Retângulo em coordenadas de tela: posição (X, Y) e tamanho (W, H).</summary>
    public sealed record Ret(int X, int Y, int W, int H);

    /// <summary>Interseção de duas caixas, com 8 px de tolerância — "encostar exatamente na aresta"
    /// não é cobrir.</summary>
    public static bool Cobre(Ret saida, Ret mesa, int tol = 8)
    {
        // A box with zero or negative width or height never covers anything.
        if (saida.W <= 0 || saida.H <= 0 || mesa.W <= 0 || mesa.H <= 0) return false;
        // Overlap width, negative when the boxes are apart. Example: output (0,0,1920,1080) and
        // Mesa (1912,0,1920,1080) give w = 1920 − 1912 = 8. That is not more than 8, so it does
        // not cover.
        int w = Math.Min(saida.X + saida.W, mesa.X + mesa.W) - Math.Max(saida.X, mesa.X);
        int h = Math.Min(saida.Y + saida.H, mesa.Y + mesa.H) - Math.Max(saida.Y, mesa.Y);
        return w > tol && h > tol;
    }

    /// <summary>A saída pedida cobriria a Mesa? Só no modo "tela"; sem a geometria da saída ou da
    /// Mesa, conta como cobrindo (falha segura).</summary>
    public static bool CobreMesa(string modo, string monitor, IEnumerable<(string nome, Ret r)> monitores, Ret? mesa)
    {
        if (modo != "tela") return false;
        var real = RetSaida(monitor, monitores);
        // An unknown monitor name or an unknown Mesa counts as covering.
        return real == null || mesa == null || Cobre(real, mesa);
    }

    public static Ret? RetSaida(string monitor, IEnumerable<(string nome, Ret r)> monitores)
    {
        // A null list behaves like an empty one and yields null.
        if (monitores != null)
            foreach (var (nome, r) in monitores)
                if (string.Equals(nome, monitor, StringComparison.OrdinalIgnoreCase)) return r;
        return null;
    }

    /// <summary>TOPMOST ao abrir: vale a decisão já gravada no pedido (<c>topmost</c>); sem ela,
    /// TOPMOST só quando a saída não cobre a Mesa.</summary>
    public static bool TopmostAoAbrir(JsonObject pedido, IEnumerable<(string nome, Ret r)> monitores, Ret? mesa)
    {
        try
        {
            // Only a real JSON boolean counts as a recorded decision. A string "true" is ignored
            // and the decision is recomputed.
            if (pedido["topmost"] is JsonValue jv && jv.TryGetValue<bool>(out var tm)) return tm;
        }
        catch { }
        var modo = pedido["modo"]?.GetValue<string>() ?? "tela";
        var monitor = pedido["monitor"]?.GetValue<string>() ?? "";
        return !CobreMesa(modo, monitor, monitores, mesa);
    }

    /// <summary>Cópia do pedido com a decisão do abrir carimbada (<c>topmost</c>,
    /// <c>mesaConhecida</c>); uma decisão que o pedido já traz é mantida.</summary>
    public static JsonObject PrepararAbrir(JsonObject pedido, IEnumerable<(string nome, Ret r)> monitores, Ret? mesa)
    {
        var novo = (JsonObject)pedido.DeepClone();
        // Checked on the original, before novo gets topmost stamped. Otherwise it would always
        // look decided.
        bool jaTemDecisao = TemDecisao(pedido);
        novo["topmost"] = TopmostAoAbrir(pedido, monitores, mesa);
        var modo = pedido["modo"]?.GetValue<string>() ?? "tela";
        var monitor = pedido["monitor"]?.GetValue<string>() ?? "";
        // With a recorded decision, mesaConhecida stays true only if it was a literal true.
        // Without one, the Mesa is known only in "tela" mode with both the Mesa and the output
        // geometry at hand.
        novo["mesaConhecida"] = jaTemDecisao
            ? pedido["mesaConhecida"] is JsonValue v2 && v2.TryGetValue<bool>(out var mc) && mc
            : modo == "tela" && mesa != null && RetSaida(monitor, monitores) != null;
        return novo;
    }

    /// <summary>Geometria da saída nos campos saidaX/saidaY/saidaW/saidaH da /saude. Null se algum
    /// campo faltar.</summary>
    public static Ret? RetDaSaude(JsonObject? s)
    {
        if (s == null) return null;
        static int? I(JsonObject o, string k)
            => o[k] is JsonValue v
               ? (v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (int)d : v.TryGetValue<long>(out var l) ? (int)l : null)
               : null;
        var x = I(s, "saidaX"); var y = I(s, "saidaY"); var w = I(s, "saidaW"); var h = I(s, "saidaH");
        // All four fields must be present, or the result is null.
        return x is int a && y is int b && w is int c && h is int d2 ? new Ret(a, b, c, d2) : null;
    }

    /// <summary>O aviso deve partir? Só uma vez, no modo "tela", com TOPMOST decidido e a saída
    /// cobrindo a Mesa conhecida.</summary>
    public static bool Avisar(string modo, bool topmostDecidido, Ret? real, Ret? mesa, bool jaAvisou)
        => !jaAvisou && modo == "tela" && topmostDecidido && real != null && mesa != null && Cobre(real, mesa);

    /// <summary>Linha do log que explica a decisão de cada abrir.</summary>
    public static string LinhaDecisao(bool reaplicada, bool conhecida, bool topmost)
    {
        // A reapplied decision is reported first, whatever the other two flags say.
        if (reaplicada) return "reinício: reaplicada a decisão do abrir original (topmost=" + (topmost ? "true" : "false") + ")";
        if (topmost) return "saída aberta em outro monitor: TOPMOST";
        return conhecida
            ? "saída aberta sobre a Mesa por escolha do operador: sem TOPMOST"
            : "Mesa desconhecida no abrir: saída aberta sem TOPMOST";
    }

    /// <summary>O pedido já traz a decisão sobre o topmost?</summary>
    public static bool TemDecisao(JsonObject pedido)
    {
        try { return pedido["topmost"] is JsonValue jv && jv.TryGetValue<bool>(out _); } catch { return false; }
    }

    /// <summary>
    /// Keep on close unless the operator chose the output over a known Mesa: topmost false with
    /// mesaConhecida true. Null values never count as that choice.
    /// </summary>
    public static bool ManterAoFechar(bool manter, bool? topmost, bool? mesaConhecida)
        => manter && !(topmost == false && mesaConhecida == true);

    /// <summary>Adota a decisão informada (TOPMOST quando não informada) e marca a Mesa como não
    /// conhecida.</summary>
    public static JsonObject AdotarDecisao(JsonObject saida, bool? topmostInformado)
    {
        // Changes and returns the same object it receives.
        saida["topmost"] = topmostInformado ?? true;
        saida["mesaConhecida"] = false;
        return saida;
    }

    /// <summary>Precisa colher a geometria? Só no modo "tela" e sem decisão gravada no pedido.</summary>
    public static bool PrecisaGeometria(JsonObject pedido, string modo)
        => modo == "tela" && !TemDecisao(pedido);

    public static string LinhaCobertura(Ret mesa, Ret saida, bool topmost)
        => $"abrir: mesa={Formatar(mesa)} saída={Formatar(saida)} → topmost={(topmost ? "sim" : "não")}";

    /// <summary>
    /// A null box prints as "(?)".
    /// </summary>
    internal static string Formatar(Ret? r) => r == null ? "(?)" : $"({r.X},{r.Y},{r.W},{r.H})";
}
