using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DorveFen;

/// <summary>OSC no jeito do DorveFen: endereço começa em /dorvefen/, e os argumentos viram argJson.
/// Sem dependência: a gente só lê o que precisa (cliente/regente manda float/int/string).</summary>
public static class Osc
{
    public const int PortaPadrao = 7000;
    public const string Prefixo = "/dorvefen";
    /// <summary>8 KB é muito mais que qualquer ação.</summary>
    public const int MaxPacote = 8192;

    // ===== LEITURA ==========================================================================================

    /// <summary>Desembrulha bundles (#bundle) e lista as mensagens do pacote. Seguro contra bundle aninhado
    /// louco (limite de nível) e contagem (passou de 64 mensagens, o resto é ignorado).</summary>
    public static List<Mensagem> Ler(ReadOnlySpan<byte> p)
    {
        var mensagens = new List<Mensagem>();
        // Messages read before an exception stay in the list, so a bad bundle element still
        // returns the ones before it.
        try { LerEm(p, mensagens, 0); }
        catch { /* pacote torto: pra mensagens, quem manda que arrume o formato */ }
        return mensagens;
    }

    static void LerEm(ReadOnlySpan<byte> p, List<Mensagem> mensagens, int nivel)
    {
        // Levels 0 to 4 are read, and deeper bundles are skipped. Anything under 4 bytes cannot
        // hold a message.
        if (nivel > 4 || p.Length < 4 || mensagens.Count > 64) return;
        if (p[0] == '#')
        {   // #bundle\0 + timetag(8) + [tamanho(4) + mensagem]...
            if (!Texto(p, 0, out var tag, out _) || tag != "#bundle") return;
            // 8 bytes of "#bundle\0" plus an 8-byte timetag that is never read.
            var q = 16; // "#bundle\0" + timetag
            // Trailing bytes fewer than 4 are ignored.
            while (q + 4 <= p.Length)
            {
                int t = BinaryPrimitives.ReadInt32BigEndian(p[q..]); q += 4;
                // A bad element size stops the rest of this bundle, but messages already added
                // from earlier elements are kept.
                if (t < 0 || t % 4 != 0 || q + t > p.Length) return;
                LerEm(p.Slice(q, t), mensagens, nivel + 1);
                q += t;
            }
            return;
        }
        if (p[0] != '/') return; // mensagem OSC começa em '/'
        if (!Texto(p, 0, out var endereco, out int pos)) return;
        var args = new List<object?>();
        // With no type-tag string, or one not starting with ',', the message is kept with no
        // arguments.
        if (pos < p.Length && Texto(p, pos, out var tags, out int dados) && tags.StartsWith(","))
        {
            foreach (char t in tags.AsSpan(1))
            {
                switch (t)
                {
                    case 'i': if (dados + 4 > p.Length) return; args.Add(BinaryPrimitives.ReadInt32BigEndian(p.Slice(dados, 4))); dados += 4; break;
                    case 'f': if (dados + 4 > p.Length) return; args.Add(BinaryPrimitives.ReadSingleBigEndian(p.Slice(dados, 4))); dados += 4; break;
                    case 'h': if (dados + 8 > p.Length) return; args.Add(BinaryPrimitives.ReadInt64BigEndian(p.Slice(dados, 8))); dados += 8; break;
                    case 'd': if (dados + 8 > p.Length) return; args.Add(BinaryPrimitives.ReadDoubleBigEndian(p.Slice(dados, 8))); dados += 8; break;
                    // Any failing argument returns before the add, so the whole message is dropped
                    // and never partially read.
                    case 's': case 'S': if (!Texto(p, dados, out var s, out dados)) return; args.Add(s); break;
                    case 'b':
                        if (dados + 4 > p.Length) return;
                        int n = BinaryPrimitives.ReadInt32BigEndian(p.Slice(dados, 4)); dados += 4;
                        if (n < 0 || dados + n > p.Length) return;
                        // Blob data is padded to 4 bytes: n = 5 skips 5 + 3 = 8 bytes, and n = 4
                        // skips 4.
                        dados += n + ((3 - ((n + 3) % 4)) % 4);
                        args.Add(null);   // blob a gente não usa
                        break;
                    case 'T': args.Add(true); break;
                    case 'F': args.Add(false); break;
                    case 'N': args.Add(null); break;
                    case 'I': args.Add(null); break; // "bang"
                    // 'c','e','g' e o resto: desconhecido de propósito, descarta a mensagem
                    default: return;
                }
            }
        }
        mensagens.Add(new Mensagem(endereco, args));
    }

    static bool Texto(ReadOnlySpan<byte> p, int de, out string s, out int pos)
    {
        s = ""; pos = de;
        int fim = -1;
        for (int i = de; i < p.Length; i++) if (p[i] == 0) { fim = i; break; }
        if (fim < 0) return false;
        s = Encoding.UTF8.GetString(p.Slice(de, fim - de));
        int len = fim - de + 1;
        // The length includes the nul: "/a" gives len 3, padded to 4, so pos = de + 4. It fails if
        // the padding runs past the packet.
        pos = de + len + ((3 - ((len + 3) % 4)) % 4); // preenche a 4 bytes depois do nul
        return pos <= p.Length;
    }

    // ===== TRADUÇÃO =========================================================================================

    /// <summary>endereço /dorvefen/^acao + 1º argumento → ação com argJson. Perigo só passa com arg 1 (bool ou int 1).
    /// Ação que não existe na Mesa → null (descarta). Ação sem arg (argJson "null"): soltar (arg 0) é ignorado; o resto passa.</summary>
    public static Traduzido? Traduzir(Mensagem m, IReadOnlyDictionary<string, bool> catalogo, out string motivo)
    {
        motivo = "";
        if (catalogo == null || catalogo.Count == 0) { motivo = "a Mesa ainda não publicou a lista de ações"; return null; }
        // Trailing slashes are trimmed, so "/dorvefen/take/" matches. The prefix match ignores
        // case.
        string ep = m.Endereco.TrimEnd('/');
        if (!ep.StartsWith(Prefixo + "/", StringComparison.OrdinalIgnoreCase)) { motivo = "endereço fora de /dorvefen/"; return null; }
        var caminho = ep[(Prefixo.Length + 1)..];
        if (caminho.Length == 0 || caminho.Length > 120) { motivo = "endereço vazio ou comprido demais"; return null; }
        var acao = Resolver(caminho, catalogo);
        // roteiro: /rosLoad/3 → rosLoad, parte "3". O 1º pedaço precisa ser ação de verdade.
        string? parte = null;
        if (acao == null)
        {
            int i = caminho.LastIndexOf('/');
            // Only the last segment is split off, and something must come before it.
            // "roteiro/ir/3" resolves "roteiro/ir" through the alias, with part "3".
            if (i > 0 && Resolver(caminho[..i], catalogo) is { } r) { acao = r; parte = caminho[(i + 1)..]; }
        }
        // Actions in Fora are refused even when the catalog lists them.
        if (acao == null || Fora.Contains(acao)) { motivo = "não existe ação para esse endereço"; return null; }
        bool perigo = catalogo.TryGetValue(acao, out var p) && p;
        var v = m.Args.Count > 0 ? m.Args[0] : null;
        if (perigo && !Verdadeiro(v)) { motivo = "ação perigosa precisa do argumento 1 (ou true)"; return null; }
        if (!Args.TryGetValue(acao, out var spec))
        {
            // With no argument, Zero(null) is false, so a bare message still fires. Only an
            // explicit 0, false or "off" is dropped.
            if (!perigo && Zero(v)) { motivo = "argumento 0 (soltar a tecla): ignorado"; return null; }
            return new Traduzido(acao, "null", perigo); // ação sem argumento: o argumento só libera o disparo
        }
        // On a dangerous action the first argument is spent as the confirmation, so the value can
        // only come from the path segment. Otherwise an argument wins over the segment:
        // "/dorvefen/roteiro/3" with int 5 gives {"i":5}.
        var bruto = !perigo ? (Valor(v) ?? parte) : parte; // na ação perigosa o arg 1 é o liberador, fora disso é o valor (ou o roteiro parte)
        // A missing value is allowed only for actions in VazioVale. tvMsg then becomes
        // {"texto":""}.
        if (bruto == null) { if (!VazioVale.Contains(acao)) { motivo = "falta o valor de \"" + spec.chave + "\""; return null; } bruto = ""; }
        // The value is cut to 500 characters before any number parsing.
        if (bruto.Length > 500) bruto = bruto[..500];
        if (spec.numero)
        {
            if (!double.TryParse(bruto, NumberStyles.Float, CultureInfo.InvariantCulture, out var num)) { motivo = "\"" + spec.chave + "\" precisa ser número"; return null; }
            // Rounds to the nearest integer with Math.Round's default ties to even: "2.5" gives 2
            // and "3.7" gives 4.
            return new Traduzido(acao, "{" + JsonSerializer.Serialize(spec.chave) + ":" + ((long)Math.Round(num)).ToString(CultureInfo.InvariantCulture) + "}", perigo);
        }
        return new Traduzido(acao, "{" + JsonSerializer.Serialize(spec.chave) + ":" + JsonSerializer.Serialize(bruto) + "}", perigo);
    }

    static string? Resolver(string caminho, IReadOnlyDictionary<string, bool> catalogo)
    {
        if (catalogo.ContainsKey(caminho)) return caminho;
        // An alias applies only when its target is in the catalog. An exact catalog id comes
        // first, so "black" resolves to panic only if the catalog has no "black".
        if (Atalhos.TryGetValue(caminho, out var a) && catalogo.ContainsKey(a)) return a;
        // Falls back to a case-insensitive match and returns the first one in catalog enumeration
        // order.
        foreach (var k in catalogo.Keys) if (string.Equals(k, caminho, StringComparison.OrdinalIgnoreCase)) return k;
        return null;
    }

    /// <summary>Lê o estado {"acoes":[{"id":"take","perigo":true}, ...]}. JSON inválido → catálogo vazio.</summary>
    public static Dictionary<string, bool> CatalogoDoEstado(string estadoJson)
    {
        var cat = new Dictionary<string, bool>(StringComparer.Ordinal);
        try
        {
            // An empty or blank state parses as "{}" and yields an empty catalog, which makes
            // Traduzir drop everything.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(estadoJson) ? "{}" : estadoJson);
            if (!doc.RootElement.TryGetProperty("acoes", out var acoes) || acoes.ValueKind != JsonValueKind.Array) return cat;
            foreach (var a in acoes.EnumerateArray())
            {
                if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) continue;
                var s = id.GetString(); if (string.IsNullOrEmpty(s)) continue;
                // Only a literal JSON true marks danger. With a duplicate id, the last entry wins.
                cat[s] = a.TryGetProperty("perigo", out var pp) && pp.ValueKind == JsonValueKind.True;
            }
        }
        catch (JsonException) { /* fica vazio */ }
        return cat;
    }

    /// <summary>Ações da Mesa que levam argumento: chave do argJson e se o valor é número.</summary>
    public static readonly IReadOnlyDictionary<string, (string chave, bool numero)> Args = new Dictionary<string, (string, bool)>(StringComparer.Ordinal)
    {
        ["item"] = ("u", false), ["itemAr"] = ("u", false), ["rosLoad"] = ("i", true), ["cena"] = ("n", true), ["crono"] = ("a", false),
        ["seg"] = ("a", false), ["trans"] = ("s", false), ["palcoMsg"] = ("texto", false),
        ["tvMsg"] = ("texto", false), ["video"] = ("id", false), ["videoPv"] = ("id", false), ["black"] = ("a", false),
        ["emerg"] = ("n", true)
    };
    static readonly HashSet<string> VazioVale = new(StringComparer.Ordinal) { "tvMsg" }; // tvMsg vazio = apaga o que está passando

    /// <summary>Apelidos do protocolo livre (endereços direitos, comuns noutros softwares).</summary>
    public static readonly IReadOnlyDictionary<string, string> Atalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ar"] = "take", ["go"] = "take", ["corte"] = "cut", ["preto"] = "panic", ["emergencia"] = "panic", ["black"] = "panic",
        ["previa/limpar"] = "clearPv", ["preview/clear"] = "clearPv",
        ["estudio"] = "studio", ["proximo"] = "next", ["roteiro"] = "rosLoad", ["roteiro/ir"] = "rosLoad",
        ["cronometro"] = "crono", ["transicao"] = "trans", ["palco/msg"] = "palcoMsg", ["palco/limpar"] = "palcoClear",
        ["telao/msg"] = "tvMsg", ["telao/limpar"] = "tvOff", ["telao/off"] = "tvOff",
        ["plateia/proxima"] = "plProx", ["plateia/palco/limpar"] = "plPalcoOff", ["seguranca"] = "seg", ["fundo"] = "emerg",
        ["video/previa"] = "videoPv", ["item/ar"] = "itemAr"
    };
    static readonly HashSet<string> Fora = new(StringComparer.Ordinal) { "plAcao" };

    /// <summary>
    /// Strings match exactly and are case-sensitive. Numbers within 0.0001 of zero count as false.
    /// </summary>
    static bool Verdadeiro(object? v) => v switch { bool b => b, int i => i != 0, long l => l != 0, float f => Math.Abs(f) > 0.0001f, double d => Math.Abs(d) > 0.0001, string s => s is "1" or "true" or "on" or "sim", _ => false };
    static bool Zero(object? v) => v switch { bool b => !b, int i => i == 0, long l => l == 0, float f => Math.Abs(f) <= 0.0001f, double d => Math.Abs(d) <= 0.0001, string s => s is "0" or "false" or "off", _ => false };
    /// <summary>
    /// Floats keep at most 4 decimals: 2.5 gives "2.5" and 3.0 gives "3". A null or blob gives
    /// null, so the path segment is used.
    /// </summary>
    static string? Valor(object? v) => v switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        int or long => ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture),
        float f => f.ToString("0.####", CultureInfo.InvariantCulture),
        double d => d.ToString("0.####", CultureInfo.InvariantCulture),
        _ => null
    };

    /// <summary>Mensagem OSC já lida. Endereço completo; argumentos decodificados em object?.</summary>
    public sealed record Mensagem(string Endereco, IReadOnlyList<object?> Args);
    /// <summary>Tradução pronta para o motor: ação da Mesa + argJson (objeto JSON ou "null"),
    /// Perigo copiado do catálogo (a travada passa pela Mesa).</summary>
    public sealed record Traduzido(string Acao, string ArgJson, bool Perigo);
}
