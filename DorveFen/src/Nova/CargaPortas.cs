/*
 * Measures how much of a port's pixel capacity a set of read panels takes up, and lists the ports
 * whose panel counts differ from a plan. Calcular drives the main path. It keeps the online panels
 * and scales the base capacity by frame rate and bit depth. It takes the bounding-rectangle pixels
 * of all panels and of the online ones, and turns them into percentages and a level. Every member
 * is static, and none shares state.
 */
namespace DorveFen.Nova;

public static class CargaPortas
{
    public const int CapacidadeBase = 650000;
    public const double PctAviso = 90.0;
    public const double PctEstouro = 100.0;

    #region Capacidade

    public static int Capacidade(double? fps, int? bits = null, int baseDaPorta = CapacidadeBase)
    {
        // A null fps or one outside 1..240 falls back to 60. For example, base 650000 at 30 fps
        // and 10 bits gives 650000 * 2 * 0.5 = 650000.
        var f = fps is >= 1 and <= 240 ? fps.Value : 60.0;
        var fator = bits == 10 ? 0.5 : 1.0;
        return (int)Math.Floor(Math.Max(1, baseDaPorta) * (60.0 / f) * fator);
    }

    #endregion

    #region Áreas

    public static int Retangulo(IReadOnlyList<PlacaLida> placas)
    {
        if (placas is null || placas.Count == 0) return 0;
        // This computes the bounding box, not the summed area. Panels at (0,0) 10x10 and (20,0)
        // 10x10 give 30 * 10 = 300, gap included, while Area gives 200.
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
        foreach (var p in placas)
        {
            x0 = Math.Min(x0, p.X);
            y0 = Math.Min(y0, p.Y);
            // Negative widths and heights count as zero, so they never shrink the box.
            x1 = Math.Max(x1, p.X + Math.Max(0, p.W));
            y1 = Math.Max(y1, p.Y + Math.Max(0, p.H));
        }
        return Math.Max(0, x1 - x0) * Math.Max(0, y1 - y0);
    }

    public static int Area(IReadOnlyList<PlacaLida> placas)
    {
        if (placas is null) return 0;
        var soma = 0;
        foreach (var p in placas) soma += Math.Max(0, p.W) * Math.Max(0, p.H);
        return soma;
    }

    public static double Pct(int px, int capacidade)
        => capacidade > 0 ? Math.Round(px * 100.0 / capacidade, 1) : 0.0;

    public static string Nivel(double pct)
        => pct > PctEstouro ? "estourado" : pct > PctAviso ? "atencao" : "ok";

    #endregion

    #region Tamanho

    public static string[] Tamanhos(IReadOnlyList<PlacaLida> placas)
    {
        var lista = new List<string>();
        foreach (var p in placas ?? [])
        {
            if (p.W <= 0 || p.H <= 0) continue;
            var rot = $"{p.W}x{p.H}";
            // Sizes keep their first-seen order, and panels with no positive size were skipped
            // above.
            if (!lista.Contains(rot)) lista.Add(rot);
        }
        return [.. lista];
    }

    public static string FonteTamanho(IReadOnlyList<PlacaLida> placas)
    {
        var lista = new List<string>();
        foreach (var p in placas ?? [])
        {
            if (string.IsNullOrEmpty(p.Fonte)) continue;
            if (!lista.Contains(p.Fonte)) lista.Add(p.Fonte);
        }
        if (lista.Count == 0) return "";
        // Returns an empty string when no panel names a source, and "misto" when more than one
        // distinct source appears.
        return lista.Count == 1 ? lista[0] : "misto";
    }

    #endregion

    #region Cálculo

    public sealed record Resultado(
        int Px, int PxArea, int PxLidos, int Capacidade, double Pct, double PctLidos,
        string Nivel, string[] Tamanhos, string FonteTamanho, int Placas, int PlacasLidas);

    public static Resultado Calcular(IReadOnlyList<PlacaLida> placas, double? fps,
        int? bits = null, int baseDaPorta = CapacidadeBase)
    {
        placas ??= [];
        var lidas = new List<PlacaLida>();
        foreach (var p in placas)
            if (p.Online) lidas.Add(p);
        var cap = Capacidade(fps, bits, baseDaPorta);
        var retangulo = Retangulo(placas);
        var retanguloLido = Retangulo(lidas);
        // The level follows the rectangle of all panels, not only the online ones.
        var pct = Pct(retangulo, cap);
        return new Resultado(retangulo, Area(placas), retanguloLido, cap, pct,
            Pct(retanguloLido, cap), Nivel(pct), Tamanhos(placas), FonteTamanho(placas),
            placas.Count, lidas.Count);
    }

    #endregion

    #region Plano

    public sealed record Diferenca(int Porta, int Lidas, int Plano, string Texto);

    public static List<Diferenca> Diferencas(
        IReadOnlyDictionary<int, int> lidas, IReadOnlyDictionary<int, int> plano)
    {
        var resultado = new List<Diferenca>();
        if (lidas is null || plano is null) return resultado;
        // Ports from both maps are visited in ascending order, and a port missing from one map
        // counts as 0 there.
        var portas = new SortedSet<int>(lidas.Keys);
        foreach (var p in plano.Keys) portas.Add(p);
        foreach (var porta in portas)
        {
            int l = lidas.TryGetValue(porta, out var v) ? v : 0;
            int q = plano.TryGetValue(porta, out var w) ? w : 0;
            if (l == q) continue;
            if (l == 0 && q == 0) continue;
            resultado.Add(new Diferenca(porta, l, q, Texto(porta, l, q)));
        }
        return resultado;
    }

    public static string Texto(int porta, int lidas, int plano)
        => $"porta {porta}: {lidas} {(lidas == 1 ? "placa lida" : "placas lidas")}, {plano} no plano";

    #endregion
}
