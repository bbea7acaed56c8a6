using System.Text.RegularExpressions;

namespace DorveFen;

// CSV de deixas do timecode.
//
// Uma deixa por linha. A primeira coluna é o TEMPO em HH:MM:SS:FF (";" antes dos
// quadros indica drop frame; "." antes da fração são segundos com fração). Depois: AÇÃO
// (a mesma API /dorvefen/… do Master Control: take, cut…; sem o prefixo também vale),
// VALOR e ROTULO. Uma linha de cabeçalho com esses nomes, antes da primeira deixa, pode
// mudar a ordem das colunas. O separador sai da primeira linha com dado: tab, ',' ou ';'.
// Aspas duplas protegem o separador. Linha vazia ou começando com '#' é ignorada.
//
// A ação tem que ser traduzida pelo Master Control. O ALVO não é conferido aqui: quem
// descobre se ele existe é o motor na hora em que a deixa pulsa.

/// <summary>Uma deixa pronta para pôr na fila: em que quadro o horário mira, que
/// endereço do Master Control, que valor, e as marcas para o log e para quem lê.</summary>
public sealed record Deixa(int Linha, TcTempo Tempo, string Endereco, string Valor, string Rotulo, string AcaoId)
{
    public Osc.Mensagem Mensagem() =>
        new(Endereco, Valor.Length == 0 ? Array.Empty<object>() : new[] { Numero(Valor) });

    private static object Numero(string v) =>
        double.TryParse(v, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : v;
}

/// <summary>Situação de uma linha de CSV (deixas e agenda): passa, passa com aviso, ou não entra.</summary>
public enum TcSituacaoLinha { Ok, Aviso, Erro }

/// <summary>O que uma linha do CSV virou: deixa, aviso (passa) ou erro (não entra).</summary>
public sealed record TcLinhaCsv(int Numero, string Texto, TcSituacaoLinha Situacao, string Motivo, Deixa? Deixa);

/// <summary>O arquivo inteiro, já lido e validado. <see cref="Validas"/> é o que entra na
/// fila; os erros não entram e ficam aqui, linha a linha, para o dono ver antes de mandar.</summary>
public sealed record TcImportacao(IReadOnlyList<TcLinhaCsv> Linhas, string Separador, bool TemCabecalho)
{
    /// <summary>
    /// A new list is built on every access.
    /// </summary>
    public IReadOnlyList<Deixa> Validas =>
        Linhas.Where(l => l.Deixa != null && l.Situacao != TcSituacaoLinha.Erro).Select(l => l.Deixa!).ToList();

    public int Erros => Linhas.Count(l => l.Situacao == TcSituacaoLinha.Erro);
    public int Avisos => Linhas.Count(l => l.Situacao == TcSituacaoLinha.Aviso);
}

public static class TcCsv
{
    // 500 deixas por vez.
    public const int MaxDeixas = 500;
    // Tamanho máximo do arquivo lido: 256 KB.
    public const int MaxBytes = 256 * 1024;

    /// Ações que não entram num arquivo (panic, segurança, preto, fundos de emergência,
    /// voltar, trocar o roteiro, modo estúdio, plAcao): só o operador dispara.
    public static readonly IReadOnlySet<string> Proibidas = new HashSet<string>(StringComparer.Ordinal)
    {
        "panic", "seg", "black", "emerg", "voltar", "rosLoad", "studio", "plAcao"
    };

    // Monta a tabela de ações usada na tradução, todas sem perigo: as da Mesa, quando ela
    // manda a lista, ou as que se conhecem por código.
    public static Dictionary<string, bool> CatalogoSemPerigo(IReadOnlyDictionary<string, bool>? daMesa)
    {
        var d = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (daMesa != null && daMesa.Count > 0)
        {
            // The Mesa's danger flags are dropped here, so translation sees every action as
            // harmless. Danger is checked afterwards in ResolverAcao against the Mesa's own
            // dictionary.
            foreach (var a in daMesa.Keys) d[a] = false;
            return d;
        }
        // Sem a lista da Mesa: o que se conhece por código, tudo sem perigo (as proibidas
        // são barradas depois).
        foreach (var a in Osc.Args.Keys) d[a] = false;
        foreach (var a in Osc.Atalhos.Values) d[a] = false;
        // "studio" and "panic" are listed so that translation recognizes them; Proibidas then
        // rejects them with their specific message.
        foreach (var a in new[] {"take","cut","clearPv","studio","next","palcoClear","tvOff","plProx","plPalcoOff","panic"})
            d[a] = false;
        return d;
    }

    public static TcImportacao Ler(string texto, TcTaxa taxa, IReadOnlyDictionary<string, bool>? catalogo)
    {
        var linhas = new List<TcLinhaCsv>();
        // Empty text gives no lines and no error. Text of only blanks or comments reaches the loop
        // instead and ends with the "no cue line" error.
        if (string.IsNullOrEmpty(texto)) return new TcImportacao(linhas, ";", false);
        // The limit is on UTF-8 bytes, not characters: 262144 bytes. A BOM at the start still
        // counts here, because it is trimmed only afterwards.
        if (System.Text.Encoding.UTF8.GetByteCount(texto) > MaxBytes)
        {
            linhas.Add(new TcLinhaCsv(0, "", TcSituacaoLinha.Erro, $"arquivo grande demais (o limite é {MaxBytes / 1024} KB)", null));
            return new TcImportacao(linhas, ";", false);
        }
        texto = texto.TrimStart('\uFEFF');                       // BOM do Excel
        // CRLF and lone CR both become '\n', so the line numbers reported (n + 1) match the
        // editor's, blank and comment lines included.
        string[] brutas = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // With no catalog from the Mesa, every accepted cue gets a warning, because nothing
        // confirms that the action exists.
        bool mesaFechada = catalogo == null || catalogo.Count == 0;
        var semPerigo = CatalogoSemPerigo(catalogo);
        string sepPrincipal = DetectarSeparador(brutas);
        int iTempo = 0, iAcao = 1, iValor = 2, iRotulo = 3;
        bool temCabecalho = false;
        int contDeixa = 0;
        for (int n = 0; n < brutas.Length; n++)
        {
            string braw = brutas[n];
            string btrim = braw.Trim();
            if (btrim.Length == 0 || btrim.StartsWith('#')) continue;

            var campos = Campos(braw, sepPrincipal[0]);
            string Col(int i) => i < 0 || i >= campos.Count ? "" : campos[i].Trim();

            // Cabeçalho só é reconhecido antes da primeira linha lida, quando a primeira
            // coluna não é um tempo e há colunas com nome de tempo e de ação.
            if (linhas.Count == 0 && !temCabecalho && !ParseTempoBruto(campos[0].Trim(), out _))
            {
                var custom = campos.Select(c => c.Trim().ToLowerInvariant()).ToList();
                int iT = custom.FindIndex(x => NomesTempo.Contains(x));
                int iA = custom.FindIndex(x => NomesAcao.Contains(x));
                if (iT >= 0 && iA >= 0)
                {
                    iTempo = iT; iAcao = iA;
                    // A VALOR or ROTULO column the header does not name leaves its index at -1,
                    // and Col then gives "" for every line.
                    iValor = custom.FindIndex(x => NomesValor.Contains(x));
                    iRotulo = custom.FindIndex(x => NomesRotulo.Contains(x));
                    temCabecalho = true;
                    continue;
                }
            }

            TcLinhaCsv l = LerLinha(n + 1, braw.Trim(), Col(iTempo), Col(iAcao), Col(iValor), Col(iRotulo), taxa, semPerigo, catalogo, mesaFechada);
            if (l.Situacao != TcSituacaoLinha.Erro)
            {
                // Only non-error lines count toward the cap, warnings included. The 501st accepted
                // cue turns into an error, and the lines after it are still read so each one gets
                // its own report.
                if (++contDeixa > MaxDeixas)
                    l = new TcLinhaCsv(n + 1, braw.Trim(), TcSituacaoLinha.Erro, $"passou do limite de {MaxDeixas} deixas", null);
            }
            linhas.Add(l);
        }
        if (linhas.Count == 0)
            linhas.Add(new TcLinhaCsv(0, "", TcSituacaoLinha.Erro, "o arquivo não tem nenhuma linha de deixa", null));
        return new TcImportacao(linhas, sepPrincipal, temCabecalho);
    }

    private static TcLinhaCsv LerLinha(int num, string texto, string tempo, string acao, string valor,
                                       string rotulo, TcTaxa taxa, Dictionary<string, bool> semPerigo,
                                       IReadOnlyDictionary<string, bool>? daMesa, bool mesaFechada)
    {
        TcLinhaCsv Erro(string m) => new(num, texto, TcSituacaoLinha.Erro, m, null);

        if (tempo.Length == 0) return Erro("falta o tempo");
        // The time is checked before the action, so a line with both wrong reports only the time.
        if (!TempoDe(tempo, taxa, out TcTempo t, out string avisoTempo, out string erroTempo)) return Erro(erroTempo);

        if (!ResolverAcao(acao, valor, semPerigo, daMesa, out string endereco, out string acaoId, out string erroAcao))
            return Erro(erroAcao);

        var deixa = new Deixa(num, t, endereco, valor, rotulo, acaoId);
        string aviso = avisoTempo;
        if (mesaFechada)
            aviso = (aviso.Length > 0 ? aviso + "; " : "") + "a Mesa está fechada: não deu para conferir se a ação existe";
        return new TcLinhaCsv(num, texto, aviso.Length > 0 ? TcSituacaoLinha.Aviso : TcSituacaoLinha.Ok, aviso, deixa);
    }

    /// <summary>
    /// Confere a coluna AÇÃO pelo Osc.Traduzir e devolve o endereço /dorvefen/… e a ação
    /// traduzida. Proibidas e as que a Mesa marca como perigosas são recusadas.
    /// </summary>
    public static bool ResolverAcao(string acao, string valor, Dictionary<string, bool> semPerigo,
        IReadOnlyDictionary<string, bool>? daMesa,
        out string endereco, out string acaoId, out string erro)
    {
        endereco = ""; acaoId = ""; erro = "";
        if (acao.Length == 0) { erro = "falta a ação"; return false; }
        // An action starting with '/' is used as the full address; any other gets the prefix:
        // "take" becomes "/dorvefen/take".
        endereco = acao.StartsWith('/') ? acao : "/dorvefen/" + acao;
        // The value is parsed with the invariant culture, as in Deixa.Numero: "1.5" becomes the
        // double 1.5, while "1,5" stays a string.
        var msg = new Osc.Mensagem(endereco, valor.Length == 0
            ? Array.Empty<object>()
            : new object[] { double.TryParse(valor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? (object)d : valor });
        Osc.Traduzido? t = Osc.Traduzir(msg, semPerigo, out string traduzErro);
        if (t == null && traduzErro.StartsWith("falta o valor", StringComparison.Ordinal))
        {
            // Sem valor a tradução falha antes de saber a ação; tenta com "0" só para
            // dar às proibidas a mensagem delas.
            Osc.Traduzido? opcional = Osc.Traduzir(new Osc.Mensagem(endereco, new object[] { "0" }), semPerigo, out _);
            if (opcional != null && Proibidas.Contains(opcional.Acao)) t = opcional;
        }
        if (t == null) { erro = traduzErro; return false; }
        if (Proibidas.Contains(t.Acao))
        {
            erro = t.Acao == "panic"
                ? "\"tirar tudo do ar\" não dispara por timecode nem por agenda (decisão provisória até o dono responder)"
                : t.Acao == "seg"
                    ? "a segurança do motor não dispara por timecode nem por agenda (decisão provisória até o dono responder)"
                    : "esta ação (preto, fundos de emergência, voltar, trocar o roteiro, modo estúdio, moderar a plateia) é só do operador: não dispara por timecode nem por agenda";
            return false;
        }
        // An action counts as dangerous only when the Mesa lists it with true; without the Mesa's
        // catalog this check never rejects anything.
        if (daMesa != null && daMesa.TryGetValue(t.Acao, out var perigo) && perigo)
        { erro = "ação perigosa não dispara por timecode nem por agenda"; return false; }
        acaoId = t.Acao;
        return true;
    }

    /// <summary>Escolhe o separador pela primeira linha com dado: tab se houver e não
    /// perder para os outros, vírgula se houver mais vírgulas que ponto e vírgula, senão
    /// ponto e vírgula.</summary>
    public static string DetectarSeparador(string[] linhas)
    {
        foreach (string braw in linhas)
        {
            string l = braw.Trim();
            if (l.Length == 0 || l.StartsWith('#')) continue;
            int pv = l.Count(c => c == ';');
            if (Regex.IsMatch(l, @"^\d{1,2}:\d{2}:\d{2};\d{1,3}")) pv--;
            int v = l.Count(c => c == ',');
            int tab = l.Count(c => c == '\t');
            // Tab wins ties. Example: "00:00:01:00;take;;Abre" has 3 ';' and no ',', so ';' is
            // chosen. A drop-frame ';' inside a leading time does not count toward ';'.
            return tab > 0 && tab >= pv && tab >= v
                ? "\t"
                : v > pv ? "," : ";";
        }
        return ";";
    }

    /// <summary>Separa a linha em campos; aspas duplas protegem o separador e "" dentro
    /// delas vira uma aspa.</summary>
    public static List<string> Campos(string linha, char sep)
    {
        var campos = new List<string>();
        var atual = new System.Text.StringBuilder();
        bool emAspas = false;
        // A quote opens protection anywhere in a field, and text after the closing quote is kept.
        // An unclosed quote takes the rest of the line, separators included, into the last field.
        for (int i = 0; i < linha.Length; i++)
        {
            char c = linha[i];
            if (emAspas)
            {
                if (c == '"')
                {
                    if (i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; }
                    else emAspas = false;
                }
                else atual.Append(c);
            }
            else if (c == '"') emAspas = true;
            else if (c == sep) { campos.Add(atual.ToString()); atual.Clear(); }
            else atual.Append(c);
        }
        campos.Add(atual.ToString());
        return campos;
    }

    /// <summary>
    /// Hours take 1–2 digits and frames 1–3 digits; the fourth group decides between frames (':' or
    /// ';') and a fraction of a second ('.').
    /// </summary>
    private static readonly Regex RTempo = new(@"^(\d{1,2}):(\d{2}):(\d{2})([:;.])(\d{1,3})$", RegexOptions.Compiled);

    /// <summary>Colunas com nome de tempo: tempo, timecode, tc, hora, time.</summary>
    private static readonly string[] NomesTempo = { "tempo", "timecode", "tc", "hora", "time" };
    /// <summary>Colunas com nome de ação: acao, ação, action, endereco, endereço.</summary>
    private static readonly string[] NomesAcao = { "acao", "ação", "action", "endereco", "endereço" };
    /// <summary>Colunas com nome de valor: valor, value, arg, argumento.</summary>
    private static readonly string[] NomesValor = { "valor", "value", "arg", "argumento" };
    /// <summary>Colunas com nome de rótulo: rotulo, rótulo, label, nome.</summary>
    private static readonly string[] NomesRotulo = { "rotulo", "rótulo", "label", "nome" };

    private static bool ParseTempoBruto(string s, out Match m)
    {
        m = RTempo.Match(s);
        return m.Success;
    }

    /// <summary>
    /// Lê a coluna do tempo: HH:MM:SS:FF (";" antes dos quadros indica drop frame) ou
    /// HH:MM:SS.fff, segundos com fração que viram quadros na taxa real da saída.
    /// </summary>
    public static bool TempoDe(string s, TcTaxa taxa, out TcTempo t, out string aviso, out string erro)
    {
        t = default; aviso = ""; erro = "";
        Match m = RTempo.Match(s.Trim());
        if (!m.Success) { erro = "tempo \"" + s + "\" não é HH:MM:SS:FF"; return false; }
        int h = int.Parse(m.Groups[1].Value), mi = int.Parse(m.Groups[2].Value), se = int.Parse(m.Groups[3].Value);
        string marca = m.Groups[4].Value;
        int f = int.Parse(m.Groups[5].Value);
        if (h > 23 || mi > 59 || se > 59) { erro = "tempo \"" + s + "\" fora da faixa (até 23:59:59)"; return false; }
        if (marca == ".")
        {
            // Segundos com fração: vira quadros na taxa real da saída.
            double segundos = h * 3600d + mi * 60 + se + f / Math.Pow(10d, m.Groups[5].Value.Length);
            // Math.Round rounds halves to even: at 25 fps, 1.5 s gives 37.5 and becomes 38, while
            // 0.5 s gives 12.5 and becomes 12. This path skips the frame-range and drop-frame
            // checks below.
            long quadros = (long)Math.Round(segundos * Timecode.FpsReal(taxa));
            t = Timecode.De(quadros, taxa);
            return true;
        }
        // Frames must stay below the nominal rate, and this is checked before the drop-frame rule,
        // so each error gets its own message.
        if (f >= Timecode.Nominal(taxa)) { erro = $"o quadro {f} não existe em {Timecode.Nominal(taxa)} fps"; return false; }
        t = new TcTempo(h, mi, se, f);
        if (!Timecode.Valido(t, taxa)) { erro = s + " não existe no drop frame (os quadros 00 e 01 pulam no começo de cada minuto)"; return false; }
        // A ';' at a non-drop rate only warns; a ':' at a drop-frame rate passes with no warning.
        if (marca == ";" && !Timecode.EhDf(taxa))
            aviso = "o ponto e vírgula indica drop frame, mas a taxa escolhida não é drop frame";
        return true;
    }
}
