using System.IO.Compression;

namespace DorveFen;

/// <summary>
/// Baixa o programa NOVO (o ZIP do canal), confere o SHA-256 dele contra o manifesto assinado
/// e o guarda para instalar. Obter e instalar são separados: o usuário baixa, confere, e aí troca,
/// junto com o motor que vem no mesmo pacote, já verificado.
/// </summary>
public static class ExeDownload
{
    // ------------------------------------------------------ estado (pedido pela página)
    static readonly object Trava = new();
    static string _fase = "parado", _erro = "", _caminho = "", _versao = "";
    static double _pct;
    static Task? _tarefa;

    public static object Status()
    {
        lock (Trava)
            return new
            {
                ok = true,
                fase = _fase,
                pct = Math.Round(_pct, 1),
                erro = _erro,
                caminho = _caminho,
                versao = _versao,
            };
    }

    /// <summary>Começa a baixar + conferir. No-op se já estiver rolando (status diz o andamento).</summary>
    public static object Iniciar()
    {
        lock (Trava)
        {
            // A run still in flight is not restarted; the caller gets its status instead. A new
            // run clears the error, progress and path, but _versao keeps the previous value until
            // the manifest is read.
            if (_tarefa is not null && !_tarefa.IsCompleted) return Status();
            _fase = "verificando";
            _erro = "";
            _pct = 0;
            _caminho = "";
            _tarefa = Task.Run(Baixar);
        }
        return Status();
    }

    static void Fase(string f, double pct = -1)
    {
        lock (Trava)
        {
            _fase = f;
            // A negative pct changes only the phase and keeps the current percentage.
            if (pct >= 0) _pct = pct;
        }
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>Manifesto antigo ou forjado: o servidor nunca pode fazer o usuário baixar uma lista
    /// de versões mais antiga do que a maior já vista.</summary>
    static string Marca => System.IO.Path.Combine(Pack.Dir, "manifesto-maior.txt");

    static int MaiorVisto()
    {
        var m = 0;
        try { m = int.Parse(System.IO.File.ReadAllText(Marca).Trim()); } catch { }
        // The floor is never below the running program's own build. If the marker file is missing
        // or unreadable, the swallowed parse error counts as 0, and the floor is still the build
        // already installed.
        return Math.Max(m, ContentUpdate.ExeBuildAtual);
    }

    static void Guardar(int b)
    {
        try
        {
            // An equal or lower build leaves the file untouched. Write failures are ignored, so
            // the next check falls back to whatever value is still stored, or to the installed
            // build.
            if (b <= MaiorVisto()) return;
            System.IO.Directory.CreateDirectory(Pack.Dir);
            System.IO.File.WriteAllText(Marca, b.ToString());
        }
        catch { }
    }

    sealed class SemAssinatura : Exception
    {
        public SemAssinatura() : base("sem_assinatura") { }
    }

    static async Task Baixar()
    {
        string versao = "";
        try
        {
            // 1. o manifesto assinado diz o que é e o hash
            await ContentUpdate.Check();
            var ultimo = ContentUpdate.Latest;
            if (ultimo is null || !ultimo.Value.TryGetProperty("exe", out var exe)
                || exe.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new SemAssinatura();
            var build = exe.GetProperty("build").GetInt32();
            versao = exe.GetProperty("version").GetString() ?? "";
            var sha = exe.GetProperty("sha256").GetString() ?? "";
            var arq = exe.TryGetProperty("file", out var f) ? f.GetString() ?? "" : "";
            // manifesto antigo ou forjado: nunca faz o usuário baixar/instalar
            // um programa que não seja mais novo que o maior build já ouvido
            if (ultimo.Value.GetProperty("build").GetInt32() < MaiorVisto())
                throw new Exception("o servidor mandou uma lista de versões mais antiga do que a já conhecida. Nada foi baixado.");
            // The high-water mark is stored only after the rollback check has passed, so an older
            // list can never lower it. Guardar itself only ever raises the value.
            Guardar(ultimo.Value.GetProperty("build").GetInt32());
            if (build <= ContentUpdate.ExeBuildAtual)
                throw new Exception("você já está com este programa (ou mais novo).");
            // The version must be plain digits and dots, such as 2.14.3, and the file must be
            // exactly DorveFen-2.14.3.zip. The temp, exe and engine names built from versao
            // therefore contain no path separators.
            if (!System.Text.RegularExpressions.Regex.IsMatch(versao, @"^\d+\.\d+\.\d+$") ||
                arq != "DorveFen-" + versao + ".zip" || !System.Text.RegularExpressions.Regex.IsMatch(sha, @"^[0-9a-fA-F]{64}$"))
                throw new Exception("dados do programa novo inválidos no manifesto");
            var assinado = true;
            lock (Trava) _versao = versao;

            // 2. baixa o zip para um .part temporário
            Fase("baixando", 0);
            // For 2.14.3 this is dorvefen-2.14.3.zip.part in the temp folder. File.Create
            // overwrites a leftover from an earlier run of the same version.
            var parte = Path.Combine(Path.GetTempPath(), "dorvefen-" + versao + ".zip.part");
            {
                using var resp = await Http.GetAsync("https://downloads.example" + Canal.Download + "/" + Uri.EscapeDataString(arq),
                    HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                // With no Content-Length the total is 0, so progress stays at 0 until the
                // "conferindo" phase sets 100.
                var total = resp.Content.Headers.ContentLength ?? 0;
                using (var st = await resp.Content.ReadAsStreamAsync())
                using (var outp = File.Create(parte))
                {
                    var buf = new byte[64 * 1024];
                    long lidos = 0;
                    int n;
                    while ((n = await st.ReadAsync(buf)) > 0)
                    {
                        await outp.WriteAsync(buf.AsMemory(0, n));
                        lidos += n;
                        if (total > 0) Fase("baixando", lidos * 100.0 / total);
                    }
                }
            }
            Fase("conferindo", 100);
            byte[] novo;
            byte[]? motor = null;
            var pastaMotor = new List<(string, byte[])>();
            // o motor vem no mesmo zip (em pasta ou solto); ele não é essencial: sem hash válido
            // no manifesto assinado, o programa segue sem motor
            using (var zip = ZipFile.OpenRead(parte))
            {
                // The exe named after the version is preferred. Otherwise any .exe not starting
                // with DorveFen.Motor is taken, so the engine is never mistaken for the program.
                // Name ignores folders, so a match can sit anywhere in the zip.
                var entry = zip.Entries.FirstOrDefault(x => x.Name.Equals("DorveFen-" + versao + ".exe", StringComparison.OrdinalIgnoreCase))
                    ?? zip.Entries.FirstOrDefault(x => x.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                                       && !x.Name.StartsWith("DorveFen.Motor", StringComparison.OrdinalIgnoreCase))
                    ?? throw new Exception("o .zip não tem o DorveFen.exe");
                using (var es0 = entry.Open())
                using (var ms = new MemoryStream())
                {
                    await es0.CopyToAsync(ms);
                    novo = ms.ToArray();
                }
                // hash do motor declarado no manifesto assinado
                string hashMotorEsperado = "";
                if (ultimo.Value.TryGetProperty("motor", out var motorProp)
                    && motorProp.ValueKind == System.Text.Json.JsonValueKind.Object)
                    hashMotorEsperado = motorProp.TryGetProperty("sha256", out var hp) ? (hp.GetString() ?? "") : "";

                // FullName only matches an engine at the zip root. A motor/ folder is checked
                // first and takes precedence over it.
                var me = zip.Entries.FirstOrDefault(x => x.FullName.Equals("DorveFen.Motor.exe", StringComparison.OrdinalIgnoreCase));
                // pasta inteira do motor (motor/...): lida e conferida pelo pacote do motor
                if (zip.Entries.FirstOrDefault(x => x.FullName.Equals("motor/DorveFen.Motor.exe", StringComparison.OrdinalIgnoreCase)) is not null)
                {
                    // The engine is optional: without a 64-hex hash in the signed manifest it is
                    // logged and skipped. A hash that is present but does not match aborts the
                    // whole download.
                    if (System.Text.RegularExpressions.Regex.IsMatch(hashMotorEsperado, @"^[0-9a-fA-F]{64}$"))
                        pastaMotor = await MotorPacote.LerPastaMotor(zip, hashMotorEsperado, motorProp);
                    else
                        MainForm.Log("programa novo: o .zip traz o motor, mas o manifesto assinado não tem o hash dele; o motor não foi gravado");
                }
                else if (me is not null
                         && System.Text.RegularExpressions.Regex.IsMatch(hashMotorEsperado, @"^[0-9a-fA-F]{64}$"))
                {
                    using (var ems = me.Open())
                    using (var ms = new MemoryStream())
                    {
                        await ems.CopyToAsync(ms);
                        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ms.ToArray())).Equals(hashMotorEsperado, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("o motor (DorveFen.Motor.exe) baixado não confere com a versão oficial (SHA-256 diferente). Nada foi gravado.");
                        motor = ms.ToArray();
                    }
                }
                else if (me is not null)
                {
                    MainForm.Log("programa novo: o .zip traz o motor, mas o manifesto assinado não tem o hash dele; o motor não foi gravado");
                }
            }
            // The zip has been closed and everything needed is already in memory.
            try { File.Delete(parte); } catch { }

            // 3. confere o SHA-256 contra o manifesto (que é assinado) — tem que bater!
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(novo));
            // This runs before anything reaches the destination folder, so a mismatch leaves no
            // exe or engine behind.
            if (!hash.Equals(sha, StringComparison.OrdinalIgnoreCase))
                throw new Exception("o arquivo baixado não confere com a versão oficial (SHA-256 diferente). Nada foi gravado.");

            // 4. guarda o novo onde dá para TROCAR depois: na pasta do programa atual (que o usuário
            //    escolheu) se dá, senão em Documentos\DorveFen (que é gravável)
            var aqui = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
            // When running from inside the temp folder, with no known path, or from a folder it can't
            // write to, the file is saved to Documents\DorveFen instead.
            if (aqui.StartsWith(Path.GetTempPath().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || aqui == "" || !Apresentacao.Baixar.PodeEscrever(aqui))
                aqui = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorveFen");
            Directory.CreateDirectory(aqui);
            var dest = Path.Combine(aqui, "DorveFen-" + versao + ".exe");
            // Writing to .part and then moving keeps a crash from leaving a partial
            // DorveFen-<version>.exe. An existing file of the same version is replaced.
            await File.WriteAllBytesAsync(dest + ".part", novo);
            File.Move(dest + ".part", dest, true);
            // só depois do exe novo no lugar: a pasta do motor do pacote vira motor-<versao>,
            // ao lado do exe novo
            if (pastaMotor.Count > 0)
                MotorPacote.GravarPastaMotor(Path.Combine(aqui, "motor-" + versao), pastaMotor);
            if (motor is not null)
            {
                var motorDest = System.IO.Path.Combine(aqui, "DorveFen.Motor-" + versao + ".exe");
                await System.IO.File.WriteAllBytesAsync(motorDest + ".part", motor);
                System.IO.File.Move(motorDest + ".part", motorDest, true);
            }
            lock (Trava)
            {
                _caminho = dest;
                _fase = assinado ? "pronto" : "pronto-https";
                _pct = 100;
            }
            MainForm.Log("programa novo baixado: " + dest + " (" + (assinado ? "conferido pela assinatura" : "conferido pelo servidor") + ")");
        }
        catch (SemAssinatura)
        {
            // sem manifesto assinado válido (offline/adiado): o usuário baixa pela página de downloads
            lock (Trava) { _fase = "pagina"; _erro = ""; }
        }
        catch (Exception e)
        {
            // Status shows this message to the page as the error.
            lock (Trava) { _fase = "erro"; _erro = e.Message; }
            MainForm.Log("baixar programa: " + e.Message);
        }
    }

    /// <summary>Abre a pasta com o .exe novo selecionado (para o usuário trocar quando quiser).</summary>
    public static object AbrirPasta()
    {
        string p;
        lock (Trava) p = _caminho;
        // This fails if the file was removed after the download.
        if (p == "" || !System.IO.File.Exists(p)) return new { ok = false, erro = "nada baixado" };
        // /select opens the folder with the file highlighted. The quotes keep paths that contain
        // spaces intact.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"") { UseShellExecute = true });
        return new { ok = true, caminho = p };
    }
}
