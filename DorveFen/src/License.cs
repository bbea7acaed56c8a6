/*
 * Keeps a machine-bound, signed license for the Windows app: a token of the form payload.signature
 * is checked with an ECDSA P-256 public key, then stored on disk encrypted for the current Windows
 * user. At startup LoadLocal restores Current and ContentKey from that file, rejecting tokens for
 * another machine, an expired token or a clock set back. Activate and Refresh call the server and
 * pass a 200 reply through Accept, which verifies the token, saves it and replaces the in-memory
 * state. Refresh and Feedback both need Current to be set first, either by LoadLocal or by
 * Activate.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorveFen;

// Licença do app Windows. Verifica a assinatura ECDSA do token;
// ativa e renova online (/api/activate, /api/refresh).
public static class License
{
    public const string Server = "https://licencas.example";
    const string PubKey = // SPKI, mesma do servidor
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEV5iiCAwi6OS++uxmyP3r/xlMyfW+y0v7NNMnFaU0R4zMXEbdnETfWjZAMWdAd7RylkdF2CLVEvAgy/CB8uExog==";
    const string ProdKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEV5iiCAwi6OS++uxmyP3r/xlMyfW+y0v7NNMnFaU0R4zMXEbdnETfWjZAMWdAd7RylkdF2CLVEvAgy/CB8uExog==";
    public static string ChavePublica => ProdKey;

    /// <summary>
    /// The folder and file are under the per-user local application data folder, so each Windows
    /// user has a separate license file.
    /// </summary>
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen");
    static readonly string FilePath = Path.Combine(Dir, "licenca.dat");
    /// <summary>
    /// One shared client for every call; a request longer than 15 seconds throws, and each caller's
    /// catch turns that into its "no connection" outcome.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Iat, Exp and LicExp are compared against Now, which is Unix time in milliseconds, so the
    /// token carries millisecond timestamps.
    /// </summary>
    public record Info(string Token, string Email, string Name, string Role, string Mid,
                       long Iat, long Exp, long? LicExp);
    public record Result(bool Ok, string? Error, string[]? Machines = null);
    /// <summary>
    /// Property names are lower-case so the JSON written by Save and read by LoadLocal uses these
    /// exact keys; lastSeen is the last time the file was rewritten.
    /// </summary>
    record Stored(string licenca, string? ck, long lastSeen);

    public static Info? Current { get; private set; }
    public static byte[]? ContentKey { get; private set; }

    /// <summary>
    /// Prefers the Windows MachineGuid and falls back to the machine name; the value is salted with
    /// a fixed prefix and hashed, giving 64 lowercase hex characters that are compared with the
    /// token's mid.
    /// </summary>
    public static string MachineId()
    {
        // identificador estavel da máquina (hash sem rastro do nome/serial de fora)
        var raw = (Microsoft.Win32.Registry.LocalMachine
                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
                       ?.GetValue("MachineGuid") as string) ?? Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DorveFen|" + raw)))
                      .ToLowerInvariant();
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ---------------------------------------------------------------- verificar

    // [payload].[sig] ECDSA P-256 -> Info. null = assinatura ruim.
    public static Info? Verify(string token)
    {
        // A token must have exactly one dot; any other count is rejected before any cryptography
        // runs.
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PubKey), out _);
            // The signature covers the ASCII text of the base64url payload, not the decoded JSON.
            // The signature is the fixed 64-byte r followed by s form, not DER.
            if (!ec.VerifyData(Encoding.ASCII.GetBytes(parts[0]), B64u(parts[1]),
                               HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            // Missing email, mid, iat or exp makes GetProperty throw, which the catch turns into
            // null; name, role and lic_exp are optional.
            using var doc = JsonDocument.Parse(B64u(parts[0]));
            var r = doc.RootElement;
            return new Info(
                Token: token,
                Email: r.GetProperty("email").GetString() ?? "",
                Name: r.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                Role: r.TryGetProperty("role", out var rl) ? rl.GetString() ?? "" : "",
                Mid: r.GetProperty("mid").GetString() ?? "",
                Iat: r.GetProperty("iat").GetInt64(),
                Exp: r.GetProperty("exp").GetInt64(),
                LicExp: r.TryGetProperty("lic_exp", out var le) && le.ValueKind == JsonValueKind.Number
                        ? le.GetInt64() : null);
        }
        catch { return null; }
    }

    static byte[] B64u(string s)
    {
        // Converts base64url to standard base64 and restores padding: a 22-character string gets
        // (4 - 2) % 4 = 2 '=' signs, reaching 24, while a 24-character string gets (4 - 0) % 4 =
        // 0.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // ------------------------------------------------------------ estado local

    // Carrega do disco; recusa relógio voltado para trás e token expirado.
    public static bool LoadLocal()
    {
        try
        {
            if (!File.Exists(FilePath)) return false;
            // The entropy bytes must match the ones in Save, or Unprotect throws and the method
            // returns false.
            var st = JsonSerializer.Deserialize<Stored>(Encoding.UTF8.GetString(
                         ProtectedData.Unprotect(File.ReadAllBytes(FilePath),
                             Encoding.UTF8.GetBytes("DorveFen"), DataProtectionScope.CurrentUser)));
            if (st == null) return false;
            var info = Verify(st.licenca);
            // A file copied from another computer fails here because its token names a different
            // mid.
            if (info == null || info.Mid != MachineId()) return false;
            // Allows two hours of backward drift: with lastSeen at 10,000,000 ms, a Now of
            // 2,700,000 is below 10,000,000 - 7,200,000 = 2,800,000 and is refused.
            if (Now < st.lastSeen - 2 * 60 * 60 * 1000) return false; // relógio andou pra trás
            if (info.Exp < Now)      // token expirado nem precisa ligar
            {
                // Current is still set so Refresh can send the expired token to the server, but
                // ContentKey is cleared and false is returned.
                Current = info; ContentKey = null; return false;
            }
            Current = info;
            ContentKey = st.ck != null ? Convert.FromBase64String(st.ck) : null;
            // Rewriting the file moves lastSeen forward to this run, so each later start measures
            // clock rollback from the newest run.
            Save(st.licenca, st.ck); // regrava: carimba o relógio desta vez
            // A valid token without a stored ck still counts as not loaded.
            return ContentKey != null;
        }
        catch { return false; }
    }

    static void Save(string token, string? ck)
    {
        Directory.CreateDirectory(Dir);
        // lastSeen is stamped with the current time, clamped to at least zero.
        var json = JsonSerializer.Serialize(new Stored(token, ck, Math.Max(Now, 0)));
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
            Encoding.UTF8.GetBytes("DorveFen"), DataProtectionScope.CurrentUser));
    }

    public static void Logout()
    {
        // A missing or locked file is ignored, and the in-memory state is cleared either way.
        try { File.Delete(FilePath); } catch { }
        Current = null; ContentKey = null;
    }

    // ------------------------------------------------------- ativar / renovar

    static Result Accept(JsonElement r)
    {
        var token = r.GetProperty("licenca").GetString()!;
        var ck = r.TryGetProperty("ck", out var c) ? c.GetString() : null;
        var info = Verify(token);
        // A server reply is held to the same signature and machine checks as the local file before
        // anything is saved.
        if (info == null || info.Mid != MachineId()) return new Result(false, "licenca_invalida");
        Save(token, ck);
        Current = info;
        ContentKey = ck != null ? Convert.FromBase64String(ck) : null;
        return new Result(true, null);
    }

    static async Task<(int code, JsonElement body)> Post(string path, object body)
    {
        var r = await Http.PostAsJsonAsync(Server + path, body).ConfigureAwait(false);
        // The body is parsed as JSON whatever the status code; a non-JSON body throws and is
        // handled by the caller's catch.
        var j = await r.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
        return ((int)r.StatusCode, j);
    }

    public static async Task<Result> Activate(string email, string password)
    {
        try
        {
            var (code, b) = await Post("/api/activate", new
            {
                email, password, mid = MachineId(),
                machine = Environment.MachineName,
                version = System.Windows.Forms.Application.ProductVersion.Split('+')[0],
            }).ConfigureAwait(false);
            if (code == 200) return Accept(b);
            var err = b.TryGetProperty("erro", out var e) ? e.GetString() : "erro";
            // On refusal the server may list the machines already registered; they are returned in
            // Result.Machines.
            var ms = b.TryGetProperty("maquinas", out var mm)
                     ? mm.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : null;
            return new Result(false, err, ms);
        }
        catch { return new Result(false, "sem_conexao"); }
    }

    public static async Task<Result> Refresh()
    {
        // Requires Current, which LoadLocal sets even for an expired token.
        if (Current == null) return new Result(false, "sem_licenca");
        try
        {
            var (code, b) = await Post("/api/refresh", new
            {
                licenca = Current.Token, mid = MachineId(),
                version = System.Windows.Forms.Application.ProductVersion.Split('+')[0],
            }).ConfigureAwait(false);
            if (code == 200) return Accept(b);
            if (code == 401 || code == 403)
                return new Result(false, b.TryGetProperty("erro", out var e) ? e.GetString() : "recusada");
            // Only 401 and 403 count as refusal; server errors and network failures report
            // success, leaving offline use limited by the token expiry checked in LoadLocal.
            return new Result(true, null); // 5xx etc: deixa passar
        }
        catch { return new Result(true, null); } // sem rede: segue, o LoadLocal controla o tempo
    }

    // Envia feedback do usuário, com diagnóstico opcional.
    public static async Task<object> Feedback(JsonElement b)
    {
        if (Current == null) return new { ok = false, erro = "sem_licenca" };
        // Returns the string property cut to at most max characters, or an empty string when it is
        // missing or not a string; for example, a 130-character subject is cut to 120.
        string Fq(string k, int max) => b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "")[..Math.Min(max, (v.GetString() ?? "").Length)] : "";
        try
        {
            var (code, j) = await Post("/api/feedback", new
            {
                licenca = Current.Token, mid = MachineId(),
                tipo = Fq("tipo", 20), assunto = Fq("assunto", 120), mensagem = Fq("mensagem", 5000),
                diag = b.TryGetProperty("diag", out var d2) ? d2.Clone() : default(JsonElement),
                version = Nova.DiagnosticoRede.VersaoPrograma(),
            }).ConfigureAwait(false);
            // Results are anonymous objects with ok and, on failure, erro taken from the reply or
            // built as "http_" plus the status code.
            if (code == 200) return new { ok = true };
            return new
            {
                ok = false, erro = j.TryGetProperty("erro", out var e)
                    ? e.GetString() : "http_" + code,
            };
        }
        catch { return new { ok = false, erro = "sem_conexao" }; }
    }

    // Texto do erro da ativação/renovação para a mensagem amigável do app.
    public static string Message(string? err) => err switch
    {
        "credenciais" => "E-mail ou senha incorretos.",
        "tentativas" => "Muitas tentativas. Espere 15 minutos.",
        "bloqueado" => "Seu acesso foi bloqueado pelo administrador.",
        "vencida" => "Sua licença venceu. Fale com o administrador.",
        "maquina_bloqueada" => "Este computador foi bloqueado pelo administrador.",
        "limite_maquinas" => "Você já usa o DorveFen no número máximo de computadores. Peça ao administrador para liberar uma vaga.",
        "sem_conexao" => "Sem conexão com licencas.example. Na primeira vez é preciso internet.",
        "licenca_invalida" => "Licença inválida. Entre de novo.",
        _ => "Não foi possível entrar (" + err + ")."
    };
}
