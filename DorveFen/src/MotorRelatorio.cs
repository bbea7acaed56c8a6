/*
 * Packages an engine report for the team: it saves the report to its own folder with the chosen
 * images and a zip, reads such a folder back, checks the upload limits locally, and posts a JSON
 * body with base64 images. Salvar adds "imagensArquivos" to the saved copy, and Ler removes it
 * again, so a reloaded report can be passed straight to Enviar. Enviar runs Conferir first, using
 * the count that EnviadosHoje reads from envios.json and ContarEnvio increments. Resumo writes a
 * capped plain-text summary from the same report fields.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.IO.Compression;

namespace DorveFen;

/// <summary>
/// O relatório do motor que vai para a equipe: o relatório, as imagens escolhidas e um resumo escrito a partir
/// dos dados. Salvo numa pasta com relatorio.json, as imagens e um .zip com o mesmo conteúdo.
/// </summary>
public static class MotorRelatorio
{
    public const string Rota = "/api/motor/relatorio";
    /// <summary>
    /// These byte limits are the 2 MB, 3 MB and 14 MB quoted in the messages of Conferir and Motivo
    /// (for example 2097152 = 2 × 1048576).
    /// </summary>
    public const int MaxRelatorio = 2097152;
    public const int MaxImagens = 4;
    public const int MaxImagem = 3145728;
    public const int MaxCorpo = 14680064;
    public const int MaxPorDia = 20;
    public const int MaxResumo = 2000;

    public static Salvo Salvar(JsonObject relatorio, IReadOnlyList<Imagem> imagens, string pastaBase)
    {
        var nome = "relatorio-motor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // If the folder for this second already exists, the suffixes "-2", "-3", … are tried in
        // turn until a free name is found.
        var pasta = Path.Combine(pastaBase, nome); int k = 2;
        while (Directory.Exists(pasta)) pasta = Path.Combine(pastaBase, nome + "-" + k++);
        Directory.CreateDirectory(pasta);
        // The clone keeps the caller's report free of "imagensArquivos", which holds only the
        // name, type and size of each image, not its bytes.
        var doc = (JsonObject)relatorio.DeepClone();
        doc["imagensArquivos"] = new JsonArray(imagens.Select(x => (JsonNode)new JsonObject
        {
            ["nome"] = x.Nome, ["tipo"] = x.Tipo, ["bytes"] = x.Dados.Length,
        }).ToArray());
        var json = Path.Combine(pasta, "relatorio.json");
        // Written as indented UTF-8 without a BOM, with relaxed escaping so accented text stays
        // readable.
        File.WriteAllText(json, doc.ToJsonString(Bonito), new UTF8Encoding(false));
        foreach (var im in imagens) File.WriteAllBytes(Path.Combine(pasta, Seguro(im.Nome)), im.Dados);
        // The zip sits inside the folder and takes the folder's name, including any "-k" suffix.
        var zip = Path.Combine(pasta, Path.GetFileName(pasta) + ".zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            z.CreateEntryFromFile(json, "relatorio.json", CompressionLevel.Optimal);
            // Each image entry reuses the file just written under the same sanitized name and is
            // stored without compression.
            foreach (var im in imagens) z.CreateEntryFromFile(Path.Combine(pasta, Seguro(im.Nome)), Seguro(im.Nome), CompressionLevel.NoCompression);
        }
        return new Salvo(pasta, json, zip);
    }

    /// <summary>
    /// Keeps only the last path segment and turns invalid file-name characters into '_', so
    /// "fotos/tela.png" becomes "tela.png". An empty result falls back to "imagem.png".
    /// </summary>
    private static string Seguro(string n)
    {
        var b = Path.GetFileName(n);
        foreach (var c in Path.GetInvalidFileNameChars()) b = b.Replace(c, '_');
        return b == "" ? "imagem.png" : b;
    }

    /// <summary>Lê a pasta de um relatório já salvo (para reenviar sem gerar tudo de novo).</summary>
    public static (JsonObject Rel, List<Imagem> Imagens) Ler(string pasta)
    {
        // Throws if relatorio.json is missing or does not hold a JSON object.
        var rel = JsonNode.Parse(File.ReadAllText(Path.Combine(pasta, "relatorio.json")))!.AsObject();
        var imagens = new List<Imagem>();
        if (rel["imagensArquivos"] is JsonArray arr)
            foreach (var it in arr)
            {
                var n = Seguro(it?["nome"]?.GetValue<string>() ?? "");
                var f = Path.Combine(pasta, n);
                // Images listed in the JSON but no longer on disk are skipped. A missing type
                // defaults to "image/png".
                if (File.Exists(f)) imagens.Add(new Imagem(n, it?["tipo"]?.GetValue<string>() ?? "image/png", File.ReadAllBytes(f)));
            }
        rel.Remove("imagensArquivos");
        return (rel, imagens);
    }

    /// <summary>O que o servidor vai conferir, antes de mandar (o mesmo limite): null = pode ir.</summary>
    public static string? Conferir(JsonObject rel, IReadOnlyList<Imagem> imagens, int enviadosHoje)
    {
        // Checks run in order (daily count, report size, image count, then type and size of each
        // image, then the total), and the first failure is the message returned.
        if (enviadosHoje >= MaxPorDia) return $"já foram {enviadosHoje} envios hoje deste computador (o limite é {MaxPorDia} por dia)";
        var bytes = Encoding.UTF8.GetByteCount(rel.ToJsonString());
        if (bytes > MaxRelatorio) return $"o relatório tem {bytes / 1048576.0:0.0} MB (o limite é 2 MB): desmarque as imagens ou gere de novo com menos divergências";
        if (imagens.Count > MaxImagens) return $"{imagens.Count} imagens (o limite é {MaxImagens})";
        foreach (var im in imagens)
        {
            if (im.Tipo != "image/png" && im.Tipo != "image/jpeg") return $"a imagem {im.Nome} não é PNG nem JPEG";
            if (im.Dados.Length > MaxImagem) return $"a imagem {im.Nome} tem {im.Dados.Length / 1048576.0:0.0} MB (o limite é 3 MB)";
        }
        // Estimates the body size: each image becomes ceil(n/3)×4 base64 characters plus 200 bytes
        // for its fields, with 1024 more for the envelope. A 3 MiB image (3145728 bytes) gives
        // 4194304 + 200, so four maximum images already pass 14 MB even though each one is within
        // its own limit.
        var total = bytes + imagens.Sum(x => (x.Dados.Length + 2L) / 3L * 4L + 200L) + 1024L;
        if (total > MaxCorpo) return $"o envio teria {total / 1048576.0:0.0} MB (o limite é 14 MB)";
        return null;
    }

    /// <summary>O corpo do envio, como o servidor espera: licença + relatório + imagens em base64.</summary>
    public static JsonObject Corpo(string licenca, string mid, string canal, string version, int build, JsonObject rel, IReadOnlyList<Imagem> imagens)
    {
        var o = new JsonObject
        {
            ["licenca"] = licenca, ["mid"] = mid, ["canal"] = canal,
            ["version"] = version, ["build"] = build, ["relatorio"] = rel.DeepClone(),
        };
        // With no images the "imagens" key is left out entirely.
        if (imagens.Count > 0)
            o["imagens"] = new JsonArray(imagens.Select(x => (JsonNode)new JsonObject
            {
                ["nome"] = x.Nome, ["tipo"] = x.Tipo, ["base64"] = Convert.ToBase64String(x.Dados),
            }).ToArray());
        return o;
    }

    /// <summary>Manda um relatório já gerado para o servidor. Se a licença não for aceita
    /// (o servidor responde "licenca_invalida"), renova uma vez e tenta de novo.</summary>
    public static async Task<Envio> Enviar(System.Net.Http.HttpClient http, string servidor,
        Func<string> licenca, Func<Task<bool>> renovar, string mid, string canal, string version, int build,
        JsonObject rel, IReadOnlyList<Imagem> imagens, int enviadosHoje)
    {
        var conferir = Conferir(rel, imagens, enviadosHoje);
        // Failing the local check returns Status 0 with code "limite_local" and makes no request.
        if (conferir != null) return new Envio(false, 0, "limite_local", conferir, null);

        var renovou = false;
        // There are at most two attempts, and the second happens only after a 401 followed by a
        // successful renewal.
        for (int tentativa = 0; tentativa < 2; tentativa++)
        {
            // The license is read through the delegate on each attempt, so the retry uses the
            // renewed value.
            var lic = licenca();
            if (string.IsNullOrEmpty(lic))
                return new Envio(false, 0, "sem_licenca", "sem licença neste computador (entre de novo no DorveFen)", null);
            var corpo = Corpo(lic, mid, canal, version, build, rel, imagens).ToJsonString();
            HttpResponseMessage r;
            try
            {
                using var c = new System.Net.Http.StringContent(corpo, Encoding.UTF8);
                c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                r = await http.PostAsync(servidor.TrimEnd('/') + Rota, c).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { return new Envio(false, 0, "sem_conexao", "sem conexão com o servidor", null); }
            var status = (int)r.StatusCode;
            string erro = "", id = "";
            try
            {
                // A response body that is not JSON is ignored, leaving erro and id empty. id uses
                // ToString so that a numeric id also works.
                var d = JsonNode.Parse(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                erro = d?["erro"]?.GetValue<string>() ?? "";
                id = d?["id"]?.ToString() ?? "";
            }
            catch { }
            if (status == 200)
                return new Envio(true, 200, "", "Enviado à equipe · id " + id, id, renovou);
            // An empty error code also triggers renewal, which covers a 401 whose body could not
            // be parsed.
            if (status == 401 && tentativa == 0 && (erro == "licenca_invalida" || erro == ""))
            {
                bool novo;
                // A renewal that throws counts as a renewal that failed.
                try { novo = await renovar().ConfigureAwait(false); }
                catch { novo = false; }
                if (novo) { renovou = true; continue; }
            }
            // This returns every other outcome, including a second 401, with Renovou recording
            // whether the license was renewed.
            return new Envio(false, status, erro, Motivo(status, erro), null, renovou);
        }
        return new Envio(false, 401, "licenca_invalida", Motivo(401, "licenca_invalida"), null, renovou);
    }

    /// <summary>
    /// The guarded 403 and 400 cases come before their plain forms, so specific codes win. Unknown
    /// statuses show the number and the code if there is one.
    /// </summary>
    public static string Motivo(int status, string erro) => status switch
    {
        401 => "a licença deste computador não foi aceita (entre de novo no DorveFen)",
        403 when erro == "canal" => "o envio de relatórios é só da versão com o motor",
        403 when erro == "maquina_bloqueada" => "este computador foi bloqueado pelo administrador",
        403 => "o servidor recusou o envio para este usuário" + (erro != "" ? " (" + erro + ")" : ""),
        429 => "limite de " + MaxPorDia + " envios por dia deste computador",
        413 => "o relatório ficou grande demais para o servidor",
        400 when erro == "imagens" || erro == "imagem" => "o servidor recusou as imagens (só PNG ou JPEG, até " + MaxImagens + ", de até 3 MB)",
        400 => "o servidor recusou o relatório (formato)",
        507 => "o servidor está sem espaço agora; tente mais tarde",
        0 => "sem conexão com o servidor",
        _ => $"o servidor respondeu {status}" + (erro != "" ? " (" + erro + ")" : ""),
    };

    /// <summary>Quantos envios deste computador entraram hoje (o servidor aceita até <see cref="MaxPorDia"/>).</summary>
    public static int EnviadosHoje(string pastaBase)
    {
        try
        {
            // Expects {"dia": "yyyy-MM-dd", "n": count}. An entry from another day counts as 0,
            // and any read or parse failure also yields 0.
            var doc = JsonNode.Parse(File.ReadAllText(Path.Combine(pastaBase, "envios.json")));
            return doc?["dia"]?.GetValue<string>() == DateTime.Now.ToString("yyyy-MM-dd")
                ? doc["n"]!.GetValue<int>() : 0;
        }
        catch { return 0; }
    }

    public static void ContarEnvio(string pastaBase)
    {
        try
        {
            Directory.CreateDirectory(pastaBase);
            // Reads the current count before writing it back plus one, so the first send on a new
            // day writes 1. Any errors are swallowed.
            File.WriteAllText(Path.Combine(pastaBase, "envios.json"), new JsonObject
            {
                ["dia"] = DateTime.Now.ToString("yyyy-MM-dd"), ["n"] = EnviadosHoje(pastaBase) + 1,
            }.ToJsonString());
        }
        catch { }
    }

    /// <summary>A versão do .NET do build vira a versão mostrada: terceiro número abaixo de 100 fica como está,
    /// a partir de 100 vira o número menos 99 (0.2.167 → "0.2.68", build 167).</summary>
    public static (string Version, int Build) Versao(Version? v)
    {
        if (v == null) return ("0.0.0", 0);
        // The "00" format pads the result: 1.0.105 becomes "1.0.06", while 1.3.7 stays "1.3.7".
        // Build keeps the raw third number.
        return v.Build < 100 ? ($"{v.Major}.{v.Minor}.{v.Build}", v.Build)
                             : ($"{v.Major}.{v.Minor}.{v.Build - 99:00}", v.Build);
    }

    /// <summary>O resumo, escrito a partir dos dados do relatório (nada pedido, nada inventado).</summary>
    public static string Resumo(JsonObject rel)
    {
        // Each sentence is added only when its section exists, and missing values print as empty
        // text.
        var sb = new StringBuilder();
        sb.Append($"DorveFen {Texto(rel["versao"])} (canal {Texto(rel["canal"])}), motor {Texto(rel["saude"]?["versao"])}. ");
        if (rel["maquina"] is JsonObject ms)
            sb.Append($"Máquina: {Texto(ms["modelo"])} · {Texto(ms["cpu"])} · {Texto(ms["gpu"])} (driver {Texto(ms["driver"])}) · {Texto(ms["energia"])} · {Texto(ms["hz"])} Hz. ");
        if (rel["avisos"] is JsonArray av && av.Count > 0) sb.Append("Avisos: " + string.Join("; ", av.Select(Texto)) + ". ");
        if (rel["saude"] is JsonObject sd)
            sb.Append($"Saúde: {Texto(sd["qps"])} qps, {Texto(sd["perdidos"])} quadros perdidos, pior intervalo {Texto(sd["piorIntervaloMs"])} ms. ");
        // The shadow sentence requires "ativa" to be true. qpsResolume falls back to
        // resolume.qpsSaida, pauses are mentioned only when they are not "0", and "aviso" is
        // appended when present.
        if (rel["sombra"] is JsonObject sh && (sh["ativa"]?.GetValue<bool>() ?? false))
            sb.Append($"Sombra ({Texto(sh["fonte"])}): {Texto(sh["comparacoes"])} comparações, {Texto(sh["comparacoesIguaisPct"])}% iguais, {Texto(sh["divergencias"])} divergências; modo {(sh["modo"] == null ? "—" : Texto(sh["modo"]))}; Resolume {Texto(sh["qpsResolume"] ?? sh["resolume"]?["qpsSaida"])} qps de {Texto(sh["resolume"]?["hz"])} Hz; estado {Texto(sh["estado"])}{(sh["dda"]?["pausas"] is JsonNode pp && Texto(pp) != "0" ? "; " + Texto(pp) + " pausa(s) com a DDA fechada" : "")}{(sh["aviso"] is JsonNode aw ? "; " + Texto(aw) : "")}. ");
        // An array of steps is joined with arrows, and any other value is printed as its text.
        if (rel["passos"] is JsonNode pp2 && Texto(pp2) != "") sb.Append("Passos: " + (pp2 is JsonArray aa ? string.Join(" → ", aa.Select(Texto)) : Texto(pp2)));
        var tx = sb.ToString().Trim();
        // Longer text is cut to 1999 characters plus "…", so the result is never longer than
        // MaxResumo (2000).
        return tx.Length <= MaxResumo ? tx : tx[..(MaxResumo - 1)] + "…";
    }

    /// <summary>
    /// JSON string values come out without quotes, while objects and arrays come out as their JSON
    /// text.
    /// </summary>
    internal static string Texto(JsonNode? n) => n?.ToString() ?? "";

    /// <summary>Até <see cref="MaxImagens"/> imagens por envio.</summary>
    public sealed record Imagem(string Nome, string Tipo, byte[] Dados);

    /// <summary>
    /// These are the full paths of the folder, relatorio.json and the zip created by Salvar.
    /// </summary>
    public sealed record Salvo(string Pasta, string Json, string Zip);

    /// <summary>Resultado do envio: Status 0 = sem conexão ou barrado antes de mandar.
    /// Renovou = a licença foi renovada durante o envio.</summary>
    public sealed record Envio(bool Ok, int Status, string Erro, string Texto, string? Id, bool Renovou = false);

    /// <summary>
    /// These options are used only when writing relatorio.json to disk.
    /// </summary>
    private static readonly JsonSerializerOptions Bonito = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
