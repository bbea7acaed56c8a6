using System.Globalization;
using System.Text.RegularExpressions;

namespace DorveFen;

/// <summary>Lê e escreve a planilha de agenda em CSV. A leitura só devolve as linhas, cada uma com
/// a sua situação.</summary>
public static class AgCsv
{
    public const int MaxEntradas = 200;

    private static readonly Regex RHora = new(@"^(\d{1,2}):(\d{2})(?::(\d{2}))?$", RegexOptions.Compiled);
    private static readonly Regex RData = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);
    private static readonly string[] NomesDia = ["dom","seg","ter","qua","qui","sex","sab"];
    private static readonly Dictionary<string, int> Dias = new(StringComparer.OrdinalIgnoreCase)
    { ["dom"] = 0, ["domingo"] = 0, ["sun"] = 0, ["seg"] = 1, ["segunda"] = 1, ["mon"] = 1,
      ["ter"] = 2, ["terca"] = 2, ["terça"] = 2, ["tue"] = 2, ["qua"] = 3, ["quarta"] = 3, ["wed"] = 3,
      ["qui"] = 4, ["quinta"] = 4, ["thu"] = 4, ["sex"] = 5, ["sexta"] = 5, ["fri"] = 5,
      ["sab"] = 6, ["sáb"] = 6, ["sabado"] = 6, ["sábado"] = 6, ["sat"] = 6 };
    // os nomes que a primeira linha pode usar pra cada coluna
    private static readonly string[] NomesNome  = ["nome","name","rotulo","rótulo","label"];
    private static readonly string[] NomesHora  = ["hora","horario","horário","time","tempo"];
    private static readonly string[] NomesDias  = ["dias","dia","days","quando"];
    private static readonly string[] NomesAcao  = ["acao","ação","action","endereco","endereço"];
    private static readonly string[] NomesValor = ["valor","value","arg","argumento"];
    private static readonly string[] NomesDe    = ["de","from","inicio","início"];
    private static readonly string[] NomesAte   = ["ate","até","to","fim"];
    private static readonly string[] NomesExc   = ["excecoes","exceções","excecao","exceção","exceptions","feriados"];

    /// <summary>Lê o texto inteiro da planilha. <paramref name="catalogo"/> é o nome do endereço ->
    /// se tem perigo; <b>null ou vazio = a Mesa está fechada (ou não respondeu)</b>: aí as
    /// linhas voltam com aviso.</summary>
    public static AgImportacao Ler(string texto, IReadOnlyDictionary<string, bool>? catalogo)
    {
        var linhas = new List<AgLinhaCsv>();
        // An empty text returns no lines at all. A text with only blank or comment lines instead
        // gets the "no lines" error below.
        if (string.IsNullOrEmpty(texto)) return new AgImportacao(linhas, ";", false);
        // CSV é de planilha: um clique em "abrir" por engano não pode virar um objeto na memória
        if (System.Text.Encoding.UTF8.GetByteCount(texto) > 256 * 1024)
        { linhas.Add(new AgLinhaCsv(0, "", TcSituacaoLinha.Erro, $"arquivo grande demais (o limite é {256} KB)")); return new AgImportacao(linhas, ";", false); }
        texto = texto.TrimStart('\uFEFF');
        var fontes = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        bool mesaFechada = catalogo == null || catalogo.Count == 0;
        var semPerigo = TcCsv.CatalogoSemPerigo(catalogo);

        // o separador sai do arquivo inteiro: uma linha só ';' trapaceia se a leitura é por linha
        var sep = TcCsv.DetectarSeparador(fontes);
        var c = sep[0];
        // O que cada campo quer dizer. Por padrão a ordem é a de sempre
        // (nome;hora;dias;acao;valor;de;ate;excecoes), com cabeçalho ou sem. Mas, na primeira linha
        // útil, se os nomes das colunas estão lá ('hora', 'ação', 'dias'…), é ELA que manda, a ordem
        // é a que ela usar.
        int iNome = 0, iHora = 1, iDias = 2, iAcao = 3, iValor = 4, iDe = 5, iAte = 6, iExc = 7;
        bool aNoCabecalho = false;
        int nEntradas = 0;   // o limite de entradas vale entre as boas, não entre as linhas
        int nLinha = 0;      // cada linha de dado lida; vira o id da entrada
        for (int i = 0; i < fontes.Length; i++)
        {
            string bruta = fontes[i];
            string bt = bruta.Trim();
            if (bt.Length == 0 || bt.StartsWith('#')) continue;
            var campos = TcCsv.Campos(bruta, c);
            string Col(int ix) => ix < 0 || ix >= campos.Count ? "" : campos[ix].Trim();

            // Blank and '#' lines are skipped before this check, so the header may come after
            // them. Once any data line has been added, no later line is taken as a header.
            if (linhas.Count == 0 && !aNoCabecalho)
            {
                var baixo = campos.Select(c => c.Trim().ToLowerInvariant()).ToList();
                int iH = baixo.FindIndex(x => NomesHora.Contains(x));
                int iA = baixo.FindIndex(x => NomesAcao.Contains(x));
                // The first useful line is only taken as a header when it names both the hour and
                // the action columns and its hour cell is not itself a time. Otherwise it is read
                // as data in the fixed order.
                if (iH >= 0 && iA >= 0 && !RHora.IsMatch(baixo[iH]))
                {
                    iHora = iH; iAcao = iA;
                    // A column missing from the header gets -1 from FindIndex. Col then returns ""
                    // for it, so a missing days column means every day.
                    iNome = baixo.FindIndex(x => NomesNome.Contains(x));
                    iDias = baixo.FindIndex(x => NomesDias.Contains(x));
                    iValor = baixo.FindIndex(x => NomesValor.Contains(x));
                    iDe = baixo.FindIndex(x => NomesDe.Contains(x));
                    iAte = baixo.FindIndex(x => NomesAte.Contains(x));
                    iExc = baixo.FindIndex(x => NomesExc.Contains(x));
                    aNoCabecalho = true;
                    continue;
                }
            }
            nLinha++;
            // i + 1 is the 1-based line number in the file, counting blank and comment lines.
            // nLinha counts only data lines.
            var l = LerLinha(i + 1, bt,
                nLinha,
                Col(iNome), Col(iHora), Col(iDias), Col(iAcao), Col(iValor),
                Col(iDe), Col(iAte), Col(iExc),
                semPerigo, catalogo!, mesaFechada);
            // Limite de entradas: `MaxEntradas` é a barreira; a linha que passa vira erro, e o número
            // da linha avisa pro usuário de onde vai cortar.
            if (l.Situacao != TcSituacaoLinha.Erro)
                if (++nEntradas > MaxEntradas) l = new AgLinhaCsv(i + 1, bt, TcSituacaoLinha.Erro, $"passou do limite de {MaxEntradas} entradas");
            linhas.Add(l);
        }
        if (linhas.Count == 0) linhas.Add(new AgLinhaCsv(0, "", TcSituacaoLinha.Erro, "o arquivo não tem nenhuma linha de agenda"));
        return new AgImportacao(linhas, sep, aNoCabecalho);
    }

    private static AgLinhaCsv LerLinha(int num, string texto, int id, string nome, string hora, string dias,
        string acao, string valor, string de, string ate, string exc,
        Dictionary<string, bool> semPerigo, IReadOnlyDictionary<string, bool> daMesa, bool mesaFechada)
    {
        AgLinhaCsv Erro(string z) => new(num, texto, TcSituacaoLinha.Erro, z);
        var m = RHora.Match(hora);
        if (!m.Success) return Erro($"hora \"{hora}\" não é HH:MM ou HH:MM:SS");
        int h = int.Parse(m.Groups[1].Value), mi = int.Parse(m.Groups[2].Value), s = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
        // The regex accepts hours up to 99 and always yields digits. So int.Parse cannot fail
        // here, and the range check is what bounds the values.
        if (h > 23 || mi > 59 || s > 59) return Erro($"hora \"{hora}\" fora da faixa (até 23:59:59)");

        int mask = AgEntrada.TodosOsDias; DateOnly? data = null;
        if (dias.Length > 0 && !dias.Equals("todos", StringComparison.OrdinalIgnoreCase)
                            && !dias.Equals("diario", StringComparison.OrdinalIgnoreCase)
                            && !dias.Equals("diário", StringComparison.OrdinalIgnoreCase))
        {
            if (RData.IsMatch(dias))
            {
                if (!DateOnly.TryParseExact(dias, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    return Erro($"a data \"{dias}\" não existe");
                // A fixed date leaves the weekday mask at 0. The date alone decides the day.
                data = dt; mask = 0;
            }
            else if (!MascaraDias(dias, out mask, out var erroDia)) return Erro(erroDia);
        }
        if (!Data(de, out var ini, out var erroIni)) return Erro("início da validade: " + erroIni);
        if (!Data(ate, out var fim, out var erroFim)) return Erro("fim da validade: " + erroFim);
        // Equal start and end dates are accepted, a validity of one day.
        if (ini.HasValue && fim.HasValue && fim < ini) return Erro("a validade termina antes de começar");
        var exceções = new List<DateOnly>();
        foreach (var p in exc.Split(['|', ',', ' '], StringSplitOptions.RemoveEmptyEntries))
        { if (!Data(p, out var d, out var erroD) || !d.HasValue) return Erro("exceção: " + erroD); exceções.Add(d.Value); }

        if (!TcCsv.ResolverAcao(acao, valor, semPerigo, daMesa, out var endFinal, out var nomeAcao, out var erroAcao))
            return Erro(erroAcao);

        var e = new AgEntrada(id, num, nome.Length > 0 ? nome : $"{h:00}:{mi:00} {nomeAcao}",
            true, h * 3600 + mi * 60 + s, mask, data, ini, fim, exceções, endFinal, valor, nomeAcao);
        // Without a catalogue the line still parses but comes back as a warning, not an error.
        string aviso = mesaFechada ? "a Mesa está fechada: não deu para conferir se a ação existe" : "";
        return new AgLinhaCsv(num, texto, aviso.Length > 0 ? TcSituacaoLinha.Aviso : TcSituacaoLinha.Ok, aviso, e);
    }

    // data de célula de planilha: "2026-07-30" ou vazia
    private static bool Data(string s, out DateOnly? d, out string erro)
    {
        d = null; erro = "";
        s = s.Trim();
        if (s.Length == 0) return true;
        if (!RData.IsMatch(s) || !DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v))
        { erro = $"\"{s}\" não é AAAA-MM-DD"; return false; }
        d = v; return true;
    }

    /// <summary>"seg,qua-sex,dom" -> bits de DiasSemana. Erra a parte ruim.</summary>
    public static bool MascaraDias(string s, out int mask, out string erro)
    {
        mask = 0; erro = "";
        foreach (var parte in s.Split([',', '|', '+', '/', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var faixa = parte.Split('-');
            if (faixa.Length == 1 && Dias.TryGetValue(faixa[0], out var d)) mask |= 1 << d;
            else if (faixa.Length == 2 && Dias.TryGetValue(faixa[0], out var de) && Dias.TryGetValue(faixa[1], out var até))
            { for (int i = de; ; i = (i + 1) % 7) { mask |= 1 << i; if (i == até) break; } }
            else { erro = $"dia \"{parte}\" não é dom, seg, ter, qua, qui, sex, sab (ou uma faixa como seg-sex, ou uma data AAAA-MM-DD)"; mask = 0; return false; }
        }
        // A cell made only of separators, such as ",,", reaches here with no day set.
        if (mask == 0) { erro = "nenhum dia da semana"; return false; }
        return true;
    }

    internal static string DataTexto(DateOnly? d) => d?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    // --------- escrita

    /// <summary>CSV de agenda, no formato que a leitura aceita</summary>
    public static string Exportar(IEnumerable<AgEntrada> entradas)
    {
        // Any field holding ';', a quote or a line break is wrapped in quotes, with inner quotes
        // doubled. The reader then gets it back as one field.
        string C(string s) => s.IndexOfAny([';', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        // The header is always written with ';', in the same order as the reader's default
        // columns.
        var s = new System.Text.StringBuilder("nome;hora;dias;acao;valor;de;ate;excecoes\n");
        foreach (var e in entradas)
            s.Append(C(e.Nome)).Append(';').Append(e.HoraTexto).Append(';').Append(DiasTexto(e)).Append(';')
             .Append(C(e.Endereco)).Append(';').Append(C(e.Valor)).Append(';').Append(DataTexto(e.De)).Append(';').Append(DataTexto(e.Ate)).Append(';')
             .Append(string.Join("|", e.Excecoes.Select(x => DataTexto(x)))).Append('\n');
        return s.ToString();
    }

    /// <summary>Os dias na forma que a planilha entende: "todos", "dom,qui" ou a data em si</summary>
    public static string DiasTexto(AgEntrada e)
    {
        if (e.Data is { } d) return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (e.DiasSemana == AgEntrada.TodosOsDias) return "todos";
        // Bit i maps to NomesDia[i], with 0 as Sunday: mask 17 gives "dom,qui".
        return string.Join(",", Enumerable.Range(0, 7).Where(i => (e.DiasSemana >> i & 1) != 0).Select(i => NomesDia[i]));
    }
}
