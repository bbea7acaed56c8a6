/*
 * Runs a named download on a background thread, checks the zip's SHA-256, extracts it into a
 * temporary sibling folder, runs the caller's check on that folder and only then swaps it into the
 * destination. Iniciar registers a Tarefa under the dictionary lock and starts a thread that calls
 * Executar. Callers poll the same Tarefa through Status while the worker moves Fase from
 * "baixando" to "conferindo" and "instalando", ending at "pronto" or "erro". The temporary zip and
 * any leftover extraction folder are removed on success and on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace DorveFen.Apresentacao;

/// <summary>
/// Baixa um componente sob demanda: confere o SHA-256 do zip antes de
/// instalar e acompanha o progresso (ver <see cref="Status"/>). Uma tarefa
/// por nome: pedir de novo enquanto roda devolve a mesma.
/// </summary>
public static class Baixar
{
    /// <summary>
    /// Keyed by task name and guarded by locking this dictionary itself; a finished task stays here
    /// until a new Iniciar with the same name replaces it.
    /// </summary>
    static readonly Dictionary<string, Tarefa> _tarefas = new();

    public sealed class Tarefa
    {
        public string Nome;
        public volatile string Fase = "";
        public volatile bool Rodando;
        public long Bytes;
        public long Total;
        public bool Ok;
        public string Erro = "";
        public DateTime Fim;
        /// <summary>
        /// Snapshot for display: pct is -1 while Total is unknown (0); with Bytes 512 and Total
        /// 2048 it gives 25.
        /// </summary>
        public object Estado() => new { nome = Nome, rodando = Rodando, fase = Fase, bytes = Bytes,
            total = Total, pct = Total > 0 ? Math.Round(100.0 * Bytes / Total) : -1.0,
            ok = Ok, erro = Erro };
    }

    public static Tarefa Status(string nome)
    {
        // Null when no task with that name was ever started.
        lock (_tarefas) return _tarefas.TryGetValue(nome, out var t) ? t : null;
    }

    public static Tarefa Iniciar(string nome, string url, string shaZip, Func<string> destino, Func<string, string> conferirExtraido)
    {
        Tarefa t;
        lock (_tarefas)
        {
            // Only a task still running is reused; a finished one, successful or failed, is
            // replaced by a fresh one, so a retry starts from zero.
            if (_tarefas.TryGetValue(nome, out t) && t.Rodando) return t;
            t = new Tarefa { Nome = nome, Rodando = true, Fase = "baixando" };
            _tarefas[nome] = t;
        }
        new Thread(() =>
        {
            // destino() runs on the worker thread, so an exception from it also ends in "erro". Ok
            // and "pronto" are set only when Executar returns without throwing, and the finally
            // always clears Rodando.
            try { Executar(t, url, shaZip, destino(), conferirExtraido); t.Ok = true; t.Fase = "pronto"; }
            catch (Exception e) { t.Erro = e.Message; t.Fase = "erro"; MainForm.Log($"baixar {nome}: {e.Message}"); }
            finally { t.Fim = DateTime.Now; t.Rodando = false; }
        }) { IsBackground = true, Name = "DorveFen baixar " + nome }.Start();
        return t;
    }

    public static void Executar(Tarefa t, string url, string shaZip, string destino, Func<string, string> conferirExtraido)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destino));
        // A fresh GUID in the temp name keeps two downloads from writing the same zip.
        var zip = Path.Combine(Path.GetTempPath(), $"dorvefen-baixar-{Guid.NewGuid():N}.zip");
        // The extraction folder sits next to destino, so the final Directory.Move stays on the
        // same volume.
        var novo = destino + ".novo-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            if (url.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                var src = new Uri(url).LocalPath;
                t.Total = new FileInfo(src).Length;
                File.Copy(src, zip, true);
                t.Bytes = t.Total;
            }
            else
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                using var r = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                if (!r.IsSuccessStatusCode) throw new Exception($"o servidor respondeu {(int)r.StatusCode} para {url}");
                // Without a Content-Length header Total stays 0 and the percentage shows as -1.
                t.Total = r.Content.Headers.ContentLength ?? 0;
                using var
                    src = r.Content.ReadAsStream();
                using var dst = File.Create(zip);
                var buf = new byte[1 << 16];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); t.Bytes += n; }
            }
            t.Fase = "conferindo";
            string got;
            using (var fs = File.OpenRead(zip)) got = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // Both sides are lowercased, so the expected hash may be given in either case; a
            // mismatch throws before anything is extracted.
            if (got != shaZip.ToLowerInvariant())
                throw new Exception($"o arquivo baixado não confere (sha256 {got[..12]}…, esperado {shaZip[..12]}…): nada foi instalado");
            t.Fase = "instalando";
            ZipFile.ExtractToDirectory(zip, novo);
            /* o conferir roda antes de tocar no destino antigo: falhou, a instalação
               que estava no lugar segue valendo. Ele devolve o motivo, ou null. */
            var conferido = conferirExtraido != null ? conferirExtraido(novo) : null;
            if (conferido != null) throw new Exception(conferido + ": nada foi instalado");
            // The old folder is renamed to a random name before deletion; if the delete fails,
            // that renamed copy is left behind and the install still proceeds.
            if (Directory.Exists(destino))
            {
                var antigo = destino + ".old-" + Guid.NewGuid().ToString("N")[..8];
                Directory.Move(destino, antigo);            // o que já roda segue daí
                try { Directory.Delete(antigo, true); } catch { }
            }
            Directory.Move(novo, destino);
            MainForm.Log($"baixar {t.Nome}: instalado em {destino} (zip sha256 {got[..12]}…)");
        }
        finally
        {
            // After a successful move novo no longer exists, so only a failed run leaves something
            // to delete here.
            try { File.Delete(zip); } catch { }
            try { if (Directory.Exists(novo)) Directory.Delete(novo, true); } catch { }
        }
    }

    /// <summary>
    /// Lowercase hex, the same form Executar compares against.
    /// </summary>
    public static string Sha256Arquivo(string f)
    {
        using var fs = File.OpenRead(f);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Se a pasta aceita escrita: cria a pasta e tenta gravar e apagar um
    /// arquivo de teste nela.
    /// </summary>
    public static bool PodeEscrever(string pasta)
    {
        // The probe file name is random, so it cannot clash with an existing file.
        try { Directory.CreateDirectory(pasta);
            var t = Path.Combine(pasta, ".teste-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(t, ""); File.Delete(t); return true; }
        catch { return false; }
    }
}
