using System.Text;
using System.Text.Json;

namespace DorveFen;

/// Os eventos da Mesa de Operação.
///  1. O registro do evento em JSONL por evento+dia em %USERPROFILE%\DorveFen\Eventos (um arquivo por evento e dia:
///     eventos diferentes não se misturam).
///  2. Estado da mesa em uma sessão salva: estado-mesa.json.
///  3. Modo ensaio: o trava é do SERVER (mesa/ensaio), nunca da página.
///  4. Modelos de programação: .dorvefen na pasta Modelos, escritos/lidos pelo próprio processo.
/// Tudo em arquivo + escrita atômica (tmp → rename). Sempre em try/catch: nada aqui derruba o servidor.
public static class EventoMesa {
    public static string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Eventos");

    /// Modo ensaio do EVENTO. Ligado: nada que escreve na processadora deixa o server. O trava é do SERVER, não da página.
    public static volatile bool Ensaio;
    /// Limites de tamanho.
    private const int MaxLinha = 8192, MaxLote = 500, MaxLer = 20000, MaxEstado = 1024 * 1024, MaxModelo = 50 * 1024 * 1024;
    private const int MaxPng = 64 * 1024 * 1024;

    private static readonly object lk = new();
    private static readonly System.Text.RegularExpressions.Regex IdOk = new(@"^[A-Za-z0-9_-]{1,60}$");
    private static readonly System.Text.RegularExpressions.Regex DiaOk = new(@"^\d{4}-\d{2}-\d{2}$");
    private static readonly System.Text.RegularExpressions.Regex NomePng = new(@"^[a-z0-9\-]{1,80}\.png$");
    private static readonly System.Text.RegularExpressions.Regex NomePasta = new(@"^[a-z0-9\-]{1,40}$");

    /// <summary>
    /// Returns "" for a non-object, a missing key or a non-string value.
    /// </summary>
    private static string Str(JsonElement d, string k) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    private static string Hoje() => DateTime.Now.ToString("yyyy-MM-dd");

    /// Despacho das rotas da mesa.
    public static object? Rota(string method, string rota, JsonElement d) => (method, rota) switch {
        ("POST", "mesa/registro") => Registrar(d),
        ("POST", "mesa/registro/ler") => Ler(Str(d, "id"), Str(d, "dia")),
        ("POST", "mesa/estado") => SalvarEstado(d),
        ("GET", "mesa/estado") => LerEstado(),
        ("POST", "mesa/estado/limpar") => LimparEstado(),
        ("POST", "mesa/ensaio") => DefinirEnsaio(d),
        ("GET", "mesa/modelos") => Modelos(),
        ("POST", "mesa/modelo/salvar") => SalvarModelo(Str(d, "nome"), Str(d, "conteudo")),
        ("POST", "mesa/modelo/ler") => LerModelo(Str(d, "arquivo")),
        ("POST", "mesa/modelo/excluir") => ExcluirModelo(Str(d, "arquivo")),
        _ => (object)new { ok = false, erro = "rota" },
    };

    /// O registro do evento: uma linha = um objeto JSON. O arquivo do dia é do evento NAQUELE dia: os dias não se misturam.
    public static string ArquivoRegistro(string id, string dia) => Path.Combine(Pasta, $"registro-{id}-{dia}.jsonl");

    public static object Registrar(JsonElement d) {
        var id = Str(d, "id");
        var dia = Str(d, "dia");
        // The id and day go into a file name, so both must match their patterns before any path is
        // built.
        if (!IdOk.IsMatch(id) || !DiaOk.IsMatch(dia)) return new { ok = false, erro = "id" };
        if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty("linhas", out var el) || el.ValueKind != JsonValueKind.Array)
            return new { ok = false, erro = "linhas" };
        var sb = new StringBuilder();
        var n = 0;
        foreach (var l in el.EnumerateArray()) {
            // Only the first 500 object lines of a batch are stored and the rest are dropped.
            // "gravadas" reports how many were written.
            if (n >= MaxLote) break;
            if (l.ValueKind != JsonValueKind.Object) continue;
            var s = JsonSerializer.Serialize(l);
            // Serialize writes compact JSON with newlines escaped, so each object takes one line.
            // Lines over MaxLinha are skipped here, just as Ler skips them.
            if (s.Length > MaxLinha) continue;
            sb.Append(s).Append('\n');
            n++;
        }
        // With no valid lines the disk is never touched.
        if (n == 0) return new { ok = true, gravadas = 0 };
        try {
            lock (lk) {
                Directory.CreateDirectory(Pasta);
                using var f = new FileStream(ArquivoRegistro(id, dia), FileMode.Append, FileAccess.Write, FileShare.Read);
                // UTF-8 without a BOM, because each append would otherwise put a BOM in the middle
                // of the file and break that line.
                var ch = new UTF8Encoding(false).GetBytes(sb.ToString());
                f.Write(ch, 0, ch.Length);
                f.Flush(true);
            }
            return new { ok = true, gravadas = n };
        } catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    /// Lê o registro de um evento. dia vazio = HOJE. `dias` = os dias daquele evento que têm registro (o seletor).
    public static object Ler(string id, string dia) {
        if (!IdOk.IsMatch(id)) return new { ok = false, erro = "id" };
        // An empty day means today in local time, the same clock Hoje uses.
        if (dia == "") dia = Hoje();
        if (!DiaOk.IsMatch(dia)) return new { ok = false, erro = "dia" };
        var itens = new List<JsonElement>();
        string[] dias = [];
        try {
            lock (lk) {
                var f = ArquivoRegistro(id, dia);
                if (File.Exists(f)) {
                    using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var rd = new StreamReader(fs, Encoding.UTF8);
                    string? l;
                    while ((l = rd.ReadLine()) != null) {
                        if (l.Length == 0 || l.Length > MaxLinha) continue;
                        // A malformed line is ignored, not an error. Clone keeps the element valid
                        // after the document is disposed.
                        try { using var doc = JsonDocument.Parse(l); if (doc.RootElement.ValueKind == JsonValueKind.Object) itens.Add(doc.RootElement.Clone()); } catch { }
                    }
                }
                if (Directory.Exists(Pasta)) {
                    var pre = "registro-" + id + "-";
                    // Ids may share a prefix: files for id "a" also match those of "a-b", but
                    // their suffix starts with "b-" and fails DiaOk, so they are dropped. The
                    // yyyy-MM-dd text sorts by date, so the newest day comes first.
                    dias = Directory.GetFiles(Pasta, pre + "*.jsonl").Select(p => Path.GetFileNameWithoutExtension(p)[pre.Length..]).Where(x => DiaOk.IsMatch(x)).OrderByDescending(x => x, StringComparer.Ordinal).ToArray();
                }
            }
        } catch (Exception e) { return new { ok = false, erro = e.Message }; }
        // Keeps only the newest MaxLer lines. With 25000 lines, the first 5000 are skipped.
        if (itens.Count > MaxLer) itens = itens.Skip(itens.Count - MaxLer).ToList(); // (os mais antigos ficam no arquivo)
        return new { ok = true, dia, linhas = itens, dias };
    }

    public static string ArquivoEstado => Path.Combine(Pasta, "estado-mesa.json");

    /// Escrita atômica (tmp → Flush no disco → File.Move com overwrite).
    public static void GravarAtomico(string caminho, string conteudo) {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // The temp name is fixed per target, so callers hold lk to keep two writers from sharing
        // it.
        var tmp = caminho + ".tmp";
        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
            var bt = new UTF8Encoding(false).GetBytes(conteudo);
            f.Write(bt, 0, bt.Length);
            f.Flush(true);
        }
        // Overwrite replaces the target in one move, so readers see either the old content or the
        // new, never a partial file.
        File.Move(tmp, caminho, true);
    }

    public static object SalvarEstado(JsonElement d) {
        if (d.ValueKind != JsonValueKind.Object) return new { ok = false, erro = "estado" };
        var c = d.GetRawText();
        if (c.Length > MaxEstado) return new { ok = false, erro = "grande" };
        try { lock (lk) GravarAtomico(ArquivoEstado, c); return new { ok = true }; }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    public static object LerEstado() {
        try {
            lock (lk) {
                var f = ArquivoEstado;
                // When nothing is saved, estado is null and salvoEm is 0.
                if (!File.Exists(f)) return new { ok = true, estado = (JsonElement?)null, salvoEm = 0L };
                using var doc = JsonDocument.Parse(File.ReadAllText(f, Encoding.UTF8));
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return new { ok = true, estado = (JsonElement?)null, salvoEm = 0L };
                // salvoEm is the file's last write time in Unix milliseconds.
                return new { ok = true, estado = (JsonElement?)doc.RootElement.Clone(), salvoEm = new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeMilliseconds() };
            }
        } catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    public static object LimparEstado() {
        // Clearing when no state is saved still returns ok.
        try { lock (lk) { if (File.Exists(ArquivoEstado)) File.Delete(ArquivoEstado); } return new { ok = true }; }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    private static object DefinirEnsaio(JsonElement d) {
        // Only a JSON literal true turns the mode on. A missing key, the string "true" or 1 all
        // turn it off.
        var on = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("on", out var e) && e.ValueKind == JsonValueKind.True;
        // Volatile so request threads see the new value at once.
        Ensaio = on;
        return new { ok = true, on = Ensaio };
    }

    /// O que o modo ensaio recusa fazer na PROCESSADORA: os POST de escrita da nova.
    private static readonly HashSet<string> NovaEscreve = new(StringComparer.Ordinal) {
        "nova/brilho", "nova/padrao", "nova/preto", "nova/congelar", "nova/entrada", "nova/edid", "nova/preset",
        "nova/enviar-tela", "nova/gravar-tela", "nova/giro", "nova/camada", "nova/mapping", "nova/mapping-teste",
    };

    /// O funil do ensaio: nega o que escreve na processadora.
    public static bool BloqueiaNova(string method, string rota) => Ensaio && EscreveNaProcessadora(method, rota);

    /// <summary>
    /// Only POST to a listed route counts, so GET reads of the processor still pass in rehearsal
    /// mode.
    /// </summary>
    public static bool EscreveNaProcessadora(string method, string rota)
        => method == "POST" && NovaEscreve.Contains(rota);

    public static object ErroEnsaio { get => new { ok = false, erro = "Modo ensaio da Mesa de Operação ligado: nada vai à processadora. Saia do ensaio para mandar.", ensaio = true }; }

    /// Modelos de programação do evento: %USERPROFILE%\DorveFen\Eventos\Modelos\*.dorvefen (JSON do modelo: tipo "modelo").
    public static string PastaModelos => Path.Combine(Pasta, "Modelos");

    /// Caracteres de arquivo inválidos em qualquer Windows (NTFS, FAT/exFAT, SMB), mais o controle 0-31.
    private static readonly System.Text.RegularExpressions.Regex ArqModelo = new(@"^[^\\/:*?""<>|\x00-\x1f]{1,120}\.dorvefen$");

    /// Monta o nome do arquivo a partir do nome livre: o que não é de arquivo vira "-", espaços colapsam, e trim
    /// nas pontas. Vazio vira "modelo" (nunca arquivo oculto "."), cortado em 80 chars.
    public static string NomeArquivoModelo(string nome) {
        var sb = new StringBuilder();
        foreach (var ch in (nome ?? "").Trim())
            sb.Append(char.IsControl(ch) || @"\/:*?""<>|".IndexOf(ch) >= 0 ? '-' : ch);
        // Collapses runs of whitespace and of dots and trims dots at both ends. For example, "  Show: A/B  "
        // becomes "Show- A-B.dorvefen".
        var baseN = System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " "), @"\.{2,}", ".").Trim().Trim('.');
        // With the 80-char cap the full name stays within the 120 chars ArqModelo accepts, so a
        // saved model can be read back.
        if (baseN.Length > 80) baseN = baseN[..80].Trim().Trim('.');
        if (baseN.Length == 0) baseN = "modelo";
        return baseN + ".dorvefen";
    }

    public static object SalvarModelo(string nome, string conteudo) {
        if (conteudo.Length == 0 || conteudo.Length > MaxModelo) return new { ok = false, erro = "vazio" };
        try {
            // valida que é JSON de modelo antes de gravar (nunca grava lixo/payload inesperado)
            using (var doc = JsonDocument.Parse(conteudo))
                if (doc.RootElement.ValueKind != JsonValueKind.Object || Str(doc.RootElement, "tipo") != "modelo")
                    return new { ok = false, erro = "tipo" };
            var arquivo = NomeArquivoModelo(nome);
            // A model whose name maps to an existing file overwrites it.
            lock (lk) GravarAtomico(Path.Combine(PastaModelos, arquivo), conteudo);
            return new { ok = true, arquivo };
        } catch (JsonException) { return new { ok = false, erro = "tipo" }; }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    /// Modelos na pasta, com o nome gravado no JSON (ou o do arquivo). Arquivo ilegível fica de fora.
    public static object Modelos() {
        var lista = new List<object>();
        try {
            if (Directory.Exists(PastaModelos))
                foreach (var f in Directory.GetFiles(PastaModelos, "*.dorvefen")) {
                    var fi = new FileInfo(f);
                    var n = Path.GetFileNameWithoutExtension(f);
                    // A file that can't be read or parsed is left out of the list.
                    try {
                        using var doc = JsonDocument.Parse(File.ReadAllText(f, Encoding.UTF8));
                        // The "nome" field in the JSON wins when it is a non-empty string.
                        // Otherwise the file name is used.
                        n = Str(doc.RootElement, "nome") is { Length: > 0 } nm ? nm : n;
                    } catch { continue; }
                    lista.Add(new { arquivo = fi.Name, nome = n, salvoEm = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(), bytes = fi.Length });
                }
        } catch (Exception e) { return new { ok = false, erro = e.Message }; }
        return new { ok = true, modelos = lista, pasta = PastaModelos };
    }

    /// Só o NOME do arquivo e só dentro da pasta Modelos.
    private static string? CaminhoModelo(string arquivo) =>
        !ArqModelo.IsMatch(arquivo ?? "") || arquivo!.Contains("..") ? null : Path.Combine(PastaModelos, arquivo!);

    public static object LerModelo(string arquivo) {
        // Null means the name failed ArqModelo or contains "..".
        var full = CaminhoModelo(arquivo);
        if (full == null) return new { ok = false, erro = "nome" };
        if (!File.Exists(full)) return new { ok = false, erro = "naoexiste" };
        try { return new { ok = true, conteudo = File.ReadAllText(full, Encoding.UTF8), arquivo }; }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    /// Subpasta de exemplos (só nomes simples: minúsculas, dígitos e "-").
    public static string? PastaExemplo(string raiz, string? nome) =>
        nome == null || !NomePasta.IsMatch(nome) ? null : Path.Combine(raiz, "Exemplos", nome);

    /// Grava um PNG (base64) na raiz ou numa pasta de exemplos. Se já existe, não regrava.
    public static object GravarPng(string raiz, JsonElement b) {
        try {
            var nome = Str(b, "name");
            if (!NomePng.IsMatch(nome)) return new { ok = false, erro = "nome" };
            string? pasta = raiz;
            // If "pasta" is missing or null, the root is used. Any non-string value is rejected.
            if (b.ValueKind == JsonValueKind.Object && b.TryGetProperty("pasta", out var p) && p.ValueKind != JsonValueKind.Null) {
                pasta = PastaExemplo(raiz, p.ValueKind == JsonValueKind.String ? p.GetString() : null);
                if (pasta == null) return new { ok = false, erro = "pasta" };
            }
            Directory.CreateDirectory(pasta);
            var path = Path.Combine(pasta, nome);
            // An existing file returns before the base64 is decoded, so a resend with the same
            // name never replaces it.
            if (File.Exists(path)) return new { ok = true, path, pasta, existed = true };
            // Bad base64 throws, and the catch turns that into ok=false.
            var bt = Convert.FromBase64String(Str(b, "b64"));
            // Rejects decoded data over 64 MB, under 8 bytes, or whose bytes 1 to 3 are not the
            // ASCII letters "PNG".
            if (bt.Length > MaxPng || bt.Length < 8 || bt[1] != 'P' || bt[2] != 'N' || bt[3] != 'G') return new { ok = false, erro = "tipo" };
            // Writes to ".part" and then renames, so a reader never sees a half-written PNG.
            File.WriteAllBytes(path + ".part", bt);
            File.Move(path + ".part", path, true);
            return new { ok = true, path, pasta };
        } catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }

    public static object ExcluirModelo(string arquivo) {
        var full = CaminhoModelo(arquivo);
        if (full == null) return new { ok = false, erro = "nome" };
        // Deleting a model that doesn't exist still returns ok.
        try { lock (lk) { if (File.Exists(full)) File.Delete(full); } return new { ok = true }; }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }
}
