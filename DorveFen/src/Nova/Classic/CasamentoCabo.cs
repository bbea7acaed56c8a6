using System.Text.Json.Serialization;

namespace DorveFen.Nova.Classic;

/// <summary>Casamento entre o cabo da VLC e o plano de tamanhos: para cada porta bate a quantidade de receptoras lidas com a quantidade de gabinetes que o plano pede nela. Os tamanhos que batem são reservados; o que sobra entre si é confrontado pela ordem dos gabinetes.</summary>
public static class CasamentoCabo
{
    /// <summary>Valores de <see cref="Resultado.Tipo"/>.</summary>
    public const string Casado = "casado", Erro = "erro", SemLeitura = "semLeitura", Confirmar = "confirmar", Aviso = "aviso";

    /// <summary>Valores de <see cref="Resultado.Pela"/>.</summary>
    public const string PeloTamanho = "tamanho", PelaOrdem = "ordemDoPlano", PeloTamanhoEOrdem = "tamanhoEOrdem", PeloOperador = "operador", PelaOrdemConfirmada = "ordemDoPlanoConfirmada", PelaVarredura = "varredura";

    /// <summary>Tamanho físico lido da receptora: largura × altura física.</summary>
    private static (int X, int Y) FisicoLido(RxLida x) => (x.W, x.HF);

    /// <summary>Tamanho normalizado do desenho: largura ≤ altura (a tela pode nascer deitada).</summary>
    public static (int X, int Y) Normal(int w, int h) => w > h ? (h, w) : (w, h);

    /// <summary>Tamanho físico do cartão do plano.</summary>
    public static (int X, int Y) Fisico(CartaoScr c) => (c.WF, c.HF);

    /// <summary>Tamanhos para mostrar ao operador.</summary>
    private static string Lista(IEnumerable<(int X, int Y)> l) => string.Join(", ", l.Select(x => Rotulo.Tamanho(x.X, x.Y)));

    /// <summary>Casamento de uma porta: a ordem do plano que cada receptora lida no cabo recebe.</summary>
    /// <param name="xyConferido">O X/Y do último envio conferido, por receptora: desempata as placas do mesmo tamanho.</param>
    public static Resultado Casar(int porta, IReadOnlyList<CartaoScr> plano, IReadOnlyList<RxLida> lido, IReadOnlyList<(int X, int Y)>? xyConferido = null)
    {
        Resultado Resposta(string tipo, string texto, int[]? o = null, string? pela = null, string? xy = null) => new(porta, tipo, o, texto, lido, plano, pela, xy);

        // An empty read or any zero width or physical height leaves no order, so the card keeps
        // the plan.
        if (lido.Count == 0 || lido.Any(x => x.W == 0 || x.HF == 0))
            return Resposta(SemLeitura, $"{Rotulo.Porta(porta)}: o tamanho das receptoras não foi lido; segui a ordem do plano");
        var o0 = Enumerable.Range(0, plano.Count).ToArray();
        // A count mismatch is sent in plan order, sized to the plan and not to the cable.
        if (lido.Count != plano.Count)
            return Resposta(Aviso, $"{Rotulo.Porta(porta)}: o cabo tem {lido.Count} receptora(s) e o plano {plano.Count}: confira com o Mapping (enviado pela ordem do cabo do plano)", o0, PelaOrdem);

        // Quando todas as receptoras vieram pela varredura, só a altura física serve de chave.
        bool porAltura = lido.All(x => x.PelaVarredura);
        (int X, int Y) KP(CartaoScr c) => porAltura ? (0, c.HF) : Fisico(c);
        (int X, int Y) KL(RxLida x) => porAltura ? (0, x.HF) : FisicoLido(x);
        // When matching by height, the plan width is shown with the read height. Otherwise the raw
        // W×H is shown, not the physical height.
        string Medida(RxLida x, CartaoScr? c) => porAltura ? c is not null ? Rotulo.Tamanho(c.WF, x.HF) : $"altura {x.HF}" : Rotulo.Tamanho(x.W, x.H);

        // Por chave: as placas iguais são intercambiáveis; dentro de cada chave vale a ordem do plano.
        var grupos = plano.GroupBy(KP).ToDictionary(g => g.Key, g => new Queue<CartaoScr>(g.OrderBy(c => c.Ordem)));
        var lidos = lido.GroupBy(KL).ToDictionary(g => g.Key, g => g.Count());
        // The read keys must form the same multiset as the plan keys. For example, a plan of 2×
        // 500×1000 and 1× 500×500 against a cable reading 1× 500×1000 and 2× 500×500 fails here,
        // and the plan order is sent as a warning.
        if (grupos.Count != lidos.Count || grupos.Any(g => !lidos.TryGetValue(g.Key, out var n) || n != g.Value.Count))
        {
            // Pairing by index is valid because the counts were already checked to be equal.
            var p = lido.Select((x, i) => (x, plano: plano[i])).Where(z => KL(z.x) != KP(z.plano));
            return Resposta(Aviso, $"{Rotulo.Porta(porta)}: {string.Join("; ", p.Select(z => $"a placa {z.x.Rx + 1} {(porAltura ? $"tem altura física {z.x.HF} (pela varredura)" : "informa " + Rotulo.Tamanho(z.x.W, z.x.H))}, o plano pede {Rotulo.Tamanho(z.plano.WF, z.plano.HF)}"))}: confira com o Mapping (enviado pela ordem do cabo do plano)", o0, PelaOrdem);
        }
        bool porChave = grupos.Values.Any(q => q.Count > 1);
        // Only unique keys gives size; a single repeated key gives order; a mix gives size and
        // order.
        string pela = !porChave ? PeloTamanho : grupos.Count == 1 ? PelaOrdem : PeloTamanhoEOrdem;
        // Each read key exists in the plan groups with the same count, so Dequeue never runs out.
        // Within a key the cards go out by plan Ordem. That Ordem then indexes plano, so the
        // plan's Ordem must equal its position, 0..n-1.
        var o = lido.Select(x => grupos[KL(x)].Dequeue().Ordem).ToArray();
        string dig() => string.Join(", ", lido.Select((x, i) => $"{Rotulo.Receptora(x.Rx)} = plano {Rotulo.Gabinete(o[i])} ({Medida(x, plano[o[i]])})"));
        // If the order differs from the plan, for example plan A,B with cable B,A giving o =
        // [1,0], it is only sent when every card came from the scan. Otherwise the operator must
        // confirm.
        if (!o.SequenceEqual(o0))
        {
            // Lido pela varredura: a ordem real do cabo é enviada como veio.
            if (lido.All(x => x.PelaVarredura))
            {
                string lidosTxt = string.Join(", ", lido.Select((x, i) => $"{Rotulo.Receptora(x.Rx)} = {Rotulo.Gabinete(o[i])} {Medida(x, plano[o[i]])}"));
                string rev = o.SequenceEqual(o0.Reverse()) ? "a ordem do cabo é a inversa do desenho" : "a ordem do cabo é diferente do desenho";
                return Resposta(Casado, $"{Rotulo.Porta(porta)}: {rev}; enviei pela ordem real pela varredura ({lidosTxt})", o, PelaVarredura);
            }

            if (!o.SequenceEqual(o0))
                return Resposta(Confirmar, $"{Rotulo.Porta(porta)}: plano {Lista(plano.Select(Fisico))} × cabo {string.Join(", ", lido.Select(x => Medida(x, null)))}: as placas parecem trocadas; nada foi enviado para esta porta: siga a ordem do cabo do plano (enviar mesmo assim) ou confirme com o Mapping", o, PeloTamanho);
        }
        string? xy = null; string xyTxt = "";
        // Com chaves repetidas, o X/Y do último envio conferido confirma ou contesta a ordem, quando aponta um único gabinete por receptora.
        if (porChave && xyConferido is not null && xyConferido.Count == lido.Count)
        {
            // For each receptor, these are the plan cards with the same key whose X/Y equals the
            // last confirmed one. A verdict is given only when every receptor points to exactly
            // one card, and it never changes o.
            var cob = lido.Select((x, i) => plano.Where(c => KP(c) == KL(x) && (c.X, c.Y) == xyConferido[i]).ToList()).ToList();
            if (cob.All(c => c.Count == 1))
            {
                bool conf = cob.Select(c => c[0].Ordem).SequenceEqual(o);
                xy = conf ? "confere" : "diverge";
                xyTxt = conf ? " · o X/Y do último envio conferido confirma" : $" · atenção: o X/Y do último envio conferido indica outra ordem ({string.Join(", ", cob.Select((c, i) => Rotulo.Receptora(lido[i].Rx) + " = " + Rotulo.Gabinete(c[0].Ordem)))})";
            }
        }
        // Reaching this point, o is always the plan's own order.
        string dado = dig();
        string cru = pela switch { PeloTamanho => lido.All(x => x.PelaVarredura) ? "casado pela varredura" : "casado pelo tamanho", PelaOrdem => $"casado pela ordem do cabo do plano (o tamanho lido confere)", _ => $"casado pelo tamanho e pela ordem do cabo do plano" };
        return Resposta(Casado, Rotulo.Porta(porta) + ": " + dado + " — " + cru + xyTxt, o, pela, xy);
    }

    /// <summary>Fixa no resultado a ordem escolhida, sem refazer o casamento. <paramref name="ordem"/> é o gabinete do plano (0..n-1) por receptora; com <paramref name="peloPlano"/> vale a ordem do plano.</summary>
    public static Resultado Confirmado(Resultado r, int[]? ordem, bool peloPlano)
    {
        int[] o = peloPlano ? Enumerable.Range(0, r.Plano.Count).ToArray() : ordem ?? [];
        // The order must be a permutation of 0..n-1, and n must match both the plan and the cable.
        // Even peloPlano fails when the cable count differs. For example, [0,0] for 2 cabinets is
        // an error, reported 1-based as "1, 1".
        if (o.Length != r.Plano.Count || o.Length != r.Lido.Count || o.Any(j => j < 0 || j >= r.Plano.Count) || o.Distinct().Count() != o.Length)
            return r with { Tipo = Erro, Texto = $"{Rotulo.Porta(r.Porta)}: a ordem confirmada ({string.Join(", ", o.Select(j => j + 1))}) não serve para {r.Plano.Count} gabinete(s); nada foi enviado para esta porta" };
        string txt = string.Join(", ", o.Select((j, u) => $"{Rotulo.Receptora(u)} = {Rotulo.Gabinete(j)}"));
        return r with
        {
            Tipo = Casado,
            OrdemReal = o,
            Pela = peloPlano ? PelaOrdemConfirmada : PeloOperador,
            Texto = peloPlano ? $"{Rotulo.Porta(r.Porta)}: seguindo a ordem do cabo do plano: {txt}" : $"{Rotulo.Porta(r.Porta)}: confirmado pelo operador (Mapping): {txt}",
        };
    }

    /// <summary>Texto da ordem que cada porta recebeu e de onde ela veio.</summary>
    public static string OrdemEnviada(Resultado r)
    {
        // Error and confirm results send nothing, so only their text is shown.
        bool nada; switch (r.Tipo) { case Erro: case Confirmar: nada = true; break; default: nada = false; break; }
        if (nada)
            return Rotulo.Porta(r.Porta) + ": nada enviado (" + r.Texto + ")";
        // No order means the plan order.
        int[] o = r.OrdemReal ?? Enumerable.Range(0, r.Plano.Count).ToArray();
        string txt = string.Join(", ", o.Select((j, u) => Rotulo.Receptora(u) + " = " + Rotulo.Gabinete(j)));
        string pela;
        switch (r.Pela)
        {
            case PelaVarredura: pela = "pela varredura"; break;
            case PeloOperador: case PelaOrdemConfirmada: pela = "pela escolha do operador"; break;
            case PeloTamanho when r.Invertida: pela = "pelo tamanho lido"; break;
            default: pela = "pelo plano"; break;
        }
        return $"{Rotulo.Porta(r.Porta)}: {txt} — {pela}";
    }

    /// <summary>Aplica o casamento para o envio: o cartão de cada porta pega o gabinete que o firmware recebe, com a ordem de envio. Ordem nenhuma mantém o cartão do plano.</summary>
    public static TelaScr Aplicar(TelaScr t, IEnumerable<Resultado> rs)
    {
        // ToDictionary throws if two results share a port. Results for ports the screen lacks are
        // ignored.
        var d = rs.ToDictionary(r => r.Porta);
        var cs = new List<CartaoScr>();
        foreach (var g in t.Cartoes.GroupBy(c => c.Porta))
        {
            d.TryGetValue(g.Key, out var r);
            // A port with no result (r null) keeps its plan cards.
            bool nada; switch (r?.Tipo) { case Erro: case Confirmar: nada = true; break; default: nada = false; break; }
            if (nada)
                continue; // o cartão fica sem o gabinete: nada chega à porta
            // SemLeitura, or a result without an order, keeps the plan cards. Ordem is renumbered
            // to the cable position u.
            if (r is not null && r.Tipo is Casado or Aviso && r.OrdemReal is { } o)
            {
                for (int u = 0; u < o.Length; u++)
                    cs.Add(DeitadoPelaVarredura(r.Plano[o[u]], u < r.Lido.Count ? r.Lido[u] : null) with { Ordem = u }); // o cartão da porta sai na ordem em que o firmware lê
            }
            else
                cs.AddRange(g); // sem ordem: o plano decide
        }
        return new(t.Largura, t.Altura, cs);
    }

    /// <summary>Ajusta o cartão à receptora lida pela varredura: pela altura física decide se o gabinete está de pé ou deitado, ou guarda a altura física lida quando difere da do plano.</summary>
    public static CartaoScr DeitadoPelaVarredura(CartaoScr c, RxLida? x)
    {
        if (x is null || !x.PelaVarredura)
            return c;
        // Square cards skip orientation, since both sides match the height. Upright is tested
        // before lying down. For example, a 500×1000 card with a read height of 500 is lying down.
        if (c.W != c.H && c.H == x.HF) // a altura lida é a do cartão de pé
            return c with { Deitado = false, AlturaFisica = null };
        if (c.W != c.H && c.W == x.HF) // a altura lida é a largura do cartão: deitado
            return c with { Deitado = true, AlturaFisica = null };
        // A physical height that matches neither side is kept in AlturaFisica.
        return c.HF != x.HF ? c with { AlturaFisica = x.HF } : c;
    }

    /// <summary>O resultado de uma porta em forma serializável.</summary>
    public static object Json(Resultado r)
    {
        return new
        {
            porta = r.Porta,
            tipo = r.Tipo,
            casado = r.Tipo == Casado,
            aviso = r.Tipo == Aviso,
            podeUsarOrdemPlano = r.Pela == PelaVarredura,
            ambiguo = r.Tipo is Erro or Confirmar,
            precisaConfirmar = r.Tipo == Confirmar,
            invertida = r.Invertida,
            pela = r.Pela,
            xy = r.Xy,
            ordemReal = r.OrdemReal,
            erro = r.Tipo is Erro or Confirmar ? r.Texto : null,
            texto = r.Texto,
            lido = r.Lido.Select(x => new { rx = x.Rx, w = x.W, h = x.H, hf = x.HF, varredura = x.Varredura, moduloAltura = x.ModuloAltura, pelaVarredura = x.PelaVarredura, modelo = x.Modelo, firmware = x.Firmware }).ToList(),
            plano = r.Plano.Select(c => new { ordem = c.Ordem, x = c.X, y = c.Y, w = c.W, h = c.H, wf = c.WF, hf = c.HF, deitado = c.Deitado }).ToList(),
        };
    }

    /// <summary>Receptora lida no cabo: tamanho W×H, modelo e firmware; varredura e módulo, quando lidos, dão a altura física.</summary>
    public sealed record RxLida(int Rx, int W, int H, string Modelo, string Firmware, int? Varredura = null, int? ModuloAltura = null)
    {
        /// <summary>A varredura e a altura do módulo foram lidas.</summary>
        public bool PelaVarredura => Varredura > 0 && ModuloAltura > 0;

        /// <summary>Altura física: varredura × altura do módulo, ou a altura lida.</summary>
        public int HF => PelaVarredura ? Varredura!.Value * ModuloAltura!.Value : H;
    }

    /// <summary>Uma porta: o que o cabo deu e o que passa a ser enviado. <c>Tipo</c>: casado, erro, semLeitura, aviso ou confirmar. <paramref name="OrdemReal"/> é o índice do plano por receptora; <c>Texto</c> é para o operador; <paramref name="Pela"/> diz de onde a ordem veio; <paramref name="Xy"/> é o X/Y conferido do último envio (<c>confere</c> ou <c>diverge</c>).</summary>
    public sealed record Resultado(int Porta, string Tipo, int[] OrdemReal, string Texto, IReadOnlyList<RxLida> Lido, IReadOnlyList<CartaoScr> Plano, string? Pela = null, string? Xy = null)
    {
        /// <summary>
        /// This is true for any position that differs from its index, not only a full reversal. A
        /// null order gives false.
        /// </summary>
        public bool Invertida => OrdemReal is not null && OrdemReal.Where((j, i) => j != i).Any();
    }
}
