/*
 * Builds and checks a direct screen-layout write for classic-line controllers described by a
 * parsed .scr. PorPorta validates the cards and groups them by port in cable order, and both
 * Montar and Conferir start from that grouping. Montar returns an ordered list of write steps:
 * input header, then per-port area, count and position table, then clearing of other ports,
 * physical sizes on the receivers, and the apply step. Conferir reads the same registers back with
 * the same bounding-box and table formulas and reports mismatches as text. When a receiver's
 * physical size differs, it also tries to infer the real cable order with OrdemPorTamanho.
 */
using System.Text;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Envio direto (Send to HW) da linha VX clássica.
/// </summary>
public sealed class GravadorClassico(bool confirmado, params ushort[] modelos) : IGravadorTela
{
    /// <summary>
    /// Write size for the position table: 4096 table bytes go out as two 2048-byte steps.
    /// </summary>
    const int Bloco = 2048;

    public string Nome => "VX clássica — envio direto (Send to HW)";
    public string Fonte => "captura USB da VX1000 clássica no galpão (16/10/2026), docs/notas/vx1000-gravacao-tela.md";
    public bool Confirmado { get; } = confirmado;
    public bool Experimental => true;

    /// <summary>
    /// Copies the constructor's model ids into a set, so duplicate ids collapse and lookups in
    /// Atende are by exact Id.
    /// </summary>
    readonly HashSet<ushort> modelos = [.. modelos];

    public bool Atende(ModeloClassico m) => m.Linha == "classica" && modelos.Contains(m.Id);

    /// <summary>Registra os modelos atendidos; só o primeiro grupo é marcado como confirmado.</summary>
    public static void RegistrarPadrao()
    {
        // Registration happens at most once: if any GravadorClassico is already registered,
        // nothing is added. Model 25100 gets the confirmed instance and the other three share an
        // unconfirmed one.
        if (GravadoresTela.Tem(g => g is GravadorClassico)) return;
        GravadoresTela.Registrar(new GravadorClassico(true, 25100));
        GravadoresTela.Registrar(new GravadorClassico(false, 25105, 25102, 25099));
    }

    /// <summary>Mapa do canvas do controlador + tabela de posições de cada porta.</summary>
    public IReadOnlyList<PassoEscrita> Montar(byte[] scr, ModeloClassico m)
        => Montar(LeitorScr.Ler(scr), m);

    public const int EntradasTabela = 1024;
    /// <summary>
    /// 1024 entries × 4 bytes (X and Y, 16 bits each) = 4096 bytes.
    /// </summary>
    public const int BytesTabela = EntradasTabela * 4;

    /// <summary>As portas que a tela ocupa, na ordem. Falha na hora, apontando o que está errado.</summary>
    public static SortedDictionary<int, List<CartaoScr>> PorPorta(TelaScr t, ModeloClassico m)
    {
        if (t.Largura <= 0 || t.Altura <= 0) throw new ArgumentException("canvas do .scr vazio");
        if (t.Cartoes.Count == 0) throw new ArgumentException("o .scr não tem receptoras");

        var portas = new SortedDictionary<int, List<CartaoScr>>();
        foreach (var c in t.Cartoes)
        {
            // Only cards on sender 0 are accepted; any other value rejects the whole screen.
            if (c.Enviadora != 0) throw new ArgumentException("o .scr usa mais de uma processadora em cascata: o envio direto só fala com a conectada");
            // Porta is zero-based while messages are one-based: with m.Portas = 4, a card on Porta
            // 4 fails as "porta 5".
            if (c.Porta >= m.Portas) throw new ArgumentException($"o .scr usa a porta {c.Porta + 1}, e a {m.Nome} tem {m.Portas}");
            if (c.W <= 0 || c.H <= 0) throw new ArgumentException($"receptora {c.Ordem + 1} da porta {c.Porta + 1} sem tamanho");

            if (!portas.TryGetValue(c.Porta, out var lista)) portas[c.Porta] = lista = [];
            lista.Add(c);
        }

        // SortedDictionary makes every later loop visit ports in ascending order.
        foreach (var (porta, lista) in portas)
        {
            lista.Sort((a, b) => a.Ordem.CompareTo(b.Ordem));
            if (lista.Count > EntradasTabela)
                throw new ArgumentException($"porta {porta + 1} com {lista.Count} receptoras (máximo {EntradasTabela})");
            // After sorting, Ordem must be exactly 0..n-1. Orders 0,1,3 fail at i=2 ("receptora 3
            // esperada, veio 4"), and duplicates 0,0 fail at i=1.
            for (var i = 0; i < lista.Count; i++)
                if (lista[i].Ordem != i)
                    throw new ArgumentException($"porta {porta + 1}: a ordem do cabo pula ou repete (receptora {i + 1} esperada, veio {lista[i].Ordem + 1})");
        }

        return portas;
    }

    /// <summary>
    /// Posição de cada entrada do cabo, <b>em todas as 1024 entradas</b> (4 bytes cada: X, Y); depois da última
    /// receptora a lista se repete desde o começo.
    /// </summary>
    public static byte[] Tabela(IReadOnlyList<CartaoScr> l)
    {
        // Needs a non-empty list, which PorPorta guarantees; an empty list would make the modulo
        // below divide by zero.
        var b = new byte[BytesTabela];
        for (var i = 0; i < EntradasTabela; i++)
        {
            // Entries past the last card wrap around. With 3 cards, entry 3 repeats card 0 and
            // entry 4 repeats card 1.
            var c = l[i % l.Count];
            // X and Y are stored low byte first, truncated to 16 bits.
            b[4 * i] = (byte)c.X;
            b[4 * i + 1] = (byte)(c.X >> 8);
            b[4 * i + 2] = (byte)c.Y;
            b[4 * i + 3] = (byte)(c.Y >> 8);
        }

        return b;
    }

    /// <summary>
    /// Little-endian 16-bit value; anything above 65535 loses its high bits.
    /// </summary>
    static byte[] U16(int v) => [(byte)v, (byte)(v >> 8)];

    /// <summary>Sequência da gravação: cabeçalho da entrada, e em cada porta área + receptoras + tabela de 1024
    /// posições; as portas de <paramref name="portasZerar"/> fora da tela nova são zeradas; depois o tamanho físico
    /// nas receptoras e o aviso único no fim, que aplica tudo (o <c>RecaculateParameter</c>).</summary>
    public IReadOnlyList<PassoEscrita> Montar(TelaScr t, ModeloClassico m, IEnumerable<int>? portasZerar = null)
    {
        var l = new List<PassoEscrita>();
        // Helper for steps on processor 0, receiver 0. conf and todas are passed on as the seventh
        // and eighth PassoEscrita arguments, and Texto prints the eighth as " d255".
        void w(uint e, byte[] d, string o, bool conf = false, bool todas = false) => l.Add(new PassoEscrita(TipoDestino.Processadora, 0, 0, e, d, o, conf, todas));

        // Input header: fixed values written before any port data, in this order.
        w(0x02000074u, [0x78], "LowLatency/ZeroFrameDelay = 0x78 (valor da captura, significado a confirmar)", todas: true);
        for (uint i = 0; i < 4; i++) w(0x02000018u + i, [0x00], $"zera o estado de redundância (0x{0x02000018u + i:X8})", todas: true);
        for (uint i = 0; i < 4; i++) w(0x02000098u + i, [0x00], $"zera o estado de redundância novo (0x{0x02000098u + i:X8})", todas: true);
        w(0x02000100u, [0x00], "0x02000100 = 0 (valor da captura, significado a confirmar)", todas: true);
        w(0x02000101u, [0x00], "0x02000101 = 0 (valor da captura, significado a confirmar)", todas: true);
        w(0x0200004Au, [0x00], "ComplexCfgScreenFlag = 0 (valor da captura, significado a confirmar)");
        w(0x020000F0u, [0x00], "0x020000F0 = 0 (valor da captura, significado a confirmar)");
        w(0x02000028u, U16(0), "deslocamento X da entrada = 0");
        w(0x0200002Au, U16(0), "deslocamento Y da entrada = 0");
        w(0x02000024u, U16(t.Largura), $"largura da entrada = {t.Largura}", conf: true);
        w(0x02000026u, U16(t.Altura), $"altura da entrada = {t.Altura}", conf: true);
        w(0x0200002Cu, U16(t.Largura), $"RealDviWidth = {t.Largura}");

        // Validation runs before any port step is added, so an invalid screen throws instead of
        // returning a partial list.
        var portas = PorPorta(t, m);
        foreach (var (porta, cartoes) in portas)
        {
            // Bounding box of the port's cards. Cards at (0,0,128×128) and (128,0,128×128) give
            // minX 0 and maxX 256, so the area width is 256.
            var minX = cartoes.Min(c => c.X);
            var minY = cartoes.Min(c => c.Y);
            var maxX = cartoes.Max(c => c.X + c.W);
            var maxY = cartoes.Max(c => c.Y + c.H);

            // Offsets within the area block: +1 width, +3 height, +5 X, +7 Y, and the single byte
            // at +0 written last.
            var area = Reg.AreaPorta(porta);
            w(area + 5, U16(minX), $"porta {porta + 1}: área X = {minX}", conf: true);
            w(area + 7, U16(minY), $"porta {porta + 1}: área Y = {minY}", conf: true);
            w(area + 1, U16(maxX - minX), $"porta {porta + 1}: área largura = {maxX - minX}", conf: true);
            w(area + 3, U16(maxY - minY), $"porta {porta + 1}: área altura = {maxY - minY}", conf: true);
            w(Reg.QtdReceptoras(porta), U16(cartoes.Count), $"porta {porta + 1}: {cartoes.Count} receptoras", conf: true);
            w(area, [0x00], $"porta {porta + 1}: \"habilitada\" da área = 0 (como na gravação)");

            var tabela = Tabela(cartoes);
            // Two iterations (off 0 and 2048). The last argument is how many bytes of the block
            // come from real cards rather than wrap-around: 600 cards give 2400 bytes, so 2048
            // then 352; 3 cards give 12 then 0.
            for (var off = 0; off < BytesTabela; off += Bloco)
            {
                l.Add(new PassoEscrita(
                    TipoDestino.Processadora, 0, 0, Reg.Posicao(porta, 0) + (uint)off,
                    tabela[off..(off + Bloco)],
                    $"porta {porta + 1}: tabela de posições ({off / Bloco + 1}/{BytesTabela / Bloco})",
                    true, false, Math.Clamp(4 * cartoes.Count - off, 0, Bloco)));
            }
        }

        // Only ports absent from the new screen and inside 0..m.Portas-1 are cleared, each once,
        // in ascending order; a null list clears none.
        foreach (var p in (portasZerar ?? []).Where(p => !portas.ContainsKey(p) && p >= 0 && p < m.Portas).Distinct().OrderBy(p => p))
        {
            var areaP = Reg.AreaPorta(p);
            w(areaP + 5, U16(0), $"porta {p + 1} (fora da tela nova): área X = 0", conf: true);
            w(areaP + 7, U16(0), $"porta {p + 1} (fora da tela nova): área Y = 0", conf: true);
            w(areaP + 1, U16(0), $"porta {p + 1} (fora da tela nova): área largura = 0", conf: true);
            w(areaP + 3, U16(0), $"porta {p + 1} (fora da tela nova): área altura = 0", conf: true);
            w(Reg.QtdReceptoras(p), U16(0), $"porta {p + 1} (fora da tela nova): 0 receptoras", conf: true);
            w(areaP, [0x00], $"porta {p + 1} (fora da tela nova): \"habilitada\" = 0");
        }

        // Receiver steps follow all processor steps. Each port first gets a write with receiver
        // index 65535, then a width and height write per card, addressed by its Ordem.
        foreach (var (porta, cartoes) in portas)
        {
            l.Add(new PassoEscrita(TipoDestino.Receptora, (byte)porta, 65535, 0x0200009Au, [0x00],
                $"porta {porta + 1}: 0x0200009A = 0 nas receptoras (valor da captura, significado a confirmar)"));
            foreach (var c in cartoes)
            {
                // WF/HF are the physical sizes; Deitado only adds a note to the text.
                var nota = c.Deitado ? " (físico; girado no plano)" : "";
                l.Add(new PassoEscrita(TipoDestino.Receptora, (byte)porta, (ushort)c.Ordem, 0x02000017u, U16(c.WF), $"{Rotulo.Rx(porta, c.Ordem)}: largura {c.WF}{nota}"));
                l.Add(new PassoEscrita(TipoDestino.Receptora, (byte)porta, (ushort)c.Ordem, 0x02000019u, U16(c.HF), $"{Rotulo.Rx(porta, c.Ordem)}: altura {c.HF}{nota}"));
            }
        }

        // Apply step addressed to port 255, receiver 65535, with the eighth argument true; the
        // ScreenWidth write below still comes after it.
        l.Add(new PassoEscrita(TipoDestino.Receptora, 255, 65535, 0x01000012u, [0xaa], "aplicar (RecaculateParameter = 0xAA)", false, true));
        // Four bytes: width then height, each little-endian.
        w(0x020001ECu, [.. U16(t.Largura), .. U16(t.Altura)], $"ScreenWidth = {t.Largura} × {t.Altura}");

        return l;
    }

    /// <summary>
    /// Lê de volta o que o equipamento guardou e lista o que não bate com o que foi mandado.
    /// Vazio = confere.
    /// </summary>
    /// <param name="ordens">
    /// Recebe, por porta, a ordem do cabo encontrada quando o tamanho físico lido mostra as receptoras fora de ordem.
    /// </param>
    public static async Task<List<string>> Conferir(ClienteClassico c, TelaScr t, ModeloClassico m, CancellationToken ct = default,
        List<OrdemCabo>? ordens = null)
    {
        // PorPorta is called outside any try, so an invalid screen throws ArgumentException
        // instead of being reported as a difference.
        var dif = new List<string>();
        foreach (var (porta, cartoes) in PorPorta(t, m))
        {
            var minX = cartoes.Min(c => c.X);
            var minY = cartoes.Min(c => c.Y);
            var maxX = cartoes.Max(c => c.X + c.W);
            var maxY = cartoes.Max(c => c.Y + c.H);
            try
            {
                // Nine bytes cover the byte at +0 and the four 16-bit fields at +1..+7, compared
                // with the same formulas Montar used.
                var area = await c.LerProcessadora(Reg.AreaPorta(porta), 9, ct);
                if (AcharLE(area, 1) != maxX - minX || AcharLE(area, 3) != maxY - minY || AcharLE(area, 5) != minX || AcharLE(area, 7) != minY)
                    dif.Add($"porta {porta + 1}: área enviada {minX},{minY} {maxX - minX}×{maxY - minY}, lida {AcharLE(area, 5)},{AcharLE(area, 7)} {AcharLE(area, 1)}×{AcharLE(area, 3)}");

                var qtd = await c.LerProcessadora(Reg.QtdReceptoras(porta), 2, ct);
                if (AcharLE(qtd, 0) != cartoes.Count)
                    dif.Add($"porta {porta + 1}: {cartoes.Count} receptoras enviadas, a processadora diz {AcharLE(qtd, 0)}");

                // na ordem do cabo: a entrada i tem que ser o cartão i (mesma fórmula da tabela gravada).
                var tabela = await c.Ler(TipoDestino.Processadora, 0, 0, Reg.Posicao(porta, 0), 4 * cartoes.Count, ct);
                for (int i = 0; i < cartoes.Count; i++)
                    if (AcharLE(tabela, 4 * i) != cartoes[i].X || AcharLE(tabela, 4 * i + 2) != cartoes[i].Y)
                    {
                        dif.Add($"porta {porta + 1}, receptora {i + 1}: posição enviada {cartoes[i].X},{cartoes[i].Y}, lida {AcharLE(tabela, 4 * i)},{AcharLE(tabela, 4 * i + 2)}");
                        // Stops at the first mismatch so each port reports at most one position
                        // line.
                        break;
                    }
            }
            catch (Exception e) when (e is ErroClassico or ClienteClassico.ErroAck)
            {
                dif.Add($"porta {porta + 1}: não deu para ler de volta ({e.Message})");
                continue;
            }

            // o tamanho físico é conferido na primeira receptora do cabo e na última.
            var tamanhoErrado = false;
            // Checks the first and last card in cable order; with one card only that card is read.
            foreach (var rx in cartoes.Count <= 1 ? new[] { cartoes[0] } : new[] { cartoes[0], cartoes[^1] })
                try
                {
                    var lw = await GravadoresTela.LerDepois(c, TipoDestino.Receptora, (byte)porta, (ushort)rx.Ordem, 0x02000017u, 2, ct, 400, 2);
                    var lh = await GravadoresTela.LerDepois(c, TipoDestino.Receptora, (byte)porta, (ushort)rx.Ordem, 0x02000019u, 2, ct, 400, 2);
                    if (AcharLE(lw, 0) != rx.WF || AcharLE(lh, 0) != rx.HF)
                    {
                        tamanhoErrado = true;
                        dif.Add($"{Rotulo.Rx(porta, rx.Ordem)}: tamanho físico enviado {rx.WF}×{rx.HF}, lido {AcharLE(lw, 0)}×{AcharLE(lh, 0)} — a receptora ficou {AcharLE(lw, 0)}×{AcharLE(lh, 0)} (o tamanho real do gabinete?): confira o modelo e o giro do gabinete no plano");
                    }
                }
                catch (Exception e) when (e is ErroClassico or ClienteClassico.ErroAck)
                {
                    dif.Add($"porta {porta + 1}, receptora {rx.Ordem + 1}: não respondeu à leitura do tamanho ({e.Message})");
                }

            // com o tamanho errado, lê o tamanho físico de todas e procura a ordem do cabo que o explica.
            if (tamanhoErrado && cartoes.Count >= 2 && cartoes.Count <= MaxRxOrdemCabo)
            {
                var real = new List<(int W, int H)>();
                try
                {
                    foreach (var rx in cartoes)
                    {
                        // One 4-byte read gets width at offset 0 and height at offset 2, matching
                        // the two separate registers written by Montar.
                        var lw = await GravadoresTela.LerDepois(c, TipoDestino.Receptora, (byte)porta, (ushort)rx.Ordem, 0x02000017u, 4, ct, 400, 2);
                        real.Add((AcharLE(lw, 0), AcharLE(lw, 2)));
                    }
                }
                catch (Exception e) when (e is ErroClassico or ClienteClassico.ErroAck) { real.Clear(); }

                if (real.Count == cartoes.Count
                    && OrdemPorTamanho([.. cartoes.Select(r => (r.WF, r.HF))], real) is { } ord)
                {
                    var msg = $"A ordem do cabo na {Rotulo.Porta(porta)} parece invertida (a 1ª receptora é a {Rotulo.Tamanho(real[0].W, real[0].H)})";
                    dif.Add(msg);
                    // ord maps each read position to a plan index, and OrdemReal stores those
                    // cards' Ordem values.
                    ordens?.Add(new OrdemCabo(porta, [.. ord.Select(i => cartoes[i].Ordem)], msg));
                }
            }
        }

        return dif;
    }

    public const int MaxRxOrdemCabo = 64;

    /// <summary>
    /// Little-endian 16-bit read at i; d must hold at least i+2 bytes.
    /// </summary>
    internal static int AcharLE(byte[] d, int i) => d[i] | d[i + 1] << 8;

    public static string Texto(IEnumerable<PassoEscrita> l)
    {
        var b = new StringBuilder();
        // One line per step: type number, port, receiver, " d255" when the eighth flag is set,
        // address, byte count and description.
        foreach (var p in l) b.AppendLine($"t{(byte)p.Tipo} p{p.Porta} rx{p.Receptora}{(p.TodasProcessadoras ? " d255" : "")} 0x{p.Endereco:X8} n{p.Dados.Length}: {p.Oque}");

        return b.ToString();
    }

    /// <summary>Para cada receptora lida, o índice do plano com o mesmo tamanho físico; <see langword="null"/> quando
    /// a ordem já confere ou quando o que está lá não é só uma reordenação do plano.</summary>
    public static int[]? OrdemPorTamanho(IReadOnlyList<(int W, int H)> plano, IReadOnlyList<(int W, int H)> real)
    {
        // Lists of different length, or with fewer than two entries, never yield an order.
        if (plano.Count != real.Count || plano.Count < 2) return null;
        var usado = new bool[plano.Count];
        var ordem = new int[real.Count];
        for (var i = 0; i < real.Count; i++)
        {
            // a própria casa primeiro, quando ainda está livre e confere; senão a primeira livre do mesmo tamanho.
            var acha = !usado[i] && plano[i] == real[i]
                ? i
                : Enumerable.Range(0, plano.Count).FirstOrDefault(k => !usado[k] && plano[k] == real[i], -1);

            // A read size that is absent from the plan, or already used up, means the result is
            // not just a reordering.
            if (acha < 0) return null;
            usado[acha] = true;
            ordem[i] = acha;
        }

        // An identity mapping means the order already matches, so null is returned.
        return ordem.Select((esp, i) => esp == i).All(x => x) ? null : ordem;
    }

    public sealed record OrdemCabo(int Porta, int[] OrdemReal, string Texto);
}
