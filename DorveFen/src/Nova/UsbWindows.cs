/*
 * Finds the vendor programs that hold the USB link and whatever reopens them (services, scheduled
 * tasks, Run registry values), then closes or stops them when the user asks. Ligar wires the
 * static hooks of DevolverUsb once, and DevolverUsb then calls back into Listar, Servicos, Tarefas
 * and Registro. The three scanners share one filter, Fala, which matches text against the Palavras
 * keywords. FecharPrograma and PararServico return anonymous objects with ok and erro fields
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorveFen.Nova.Classic;

namespace DorveFen.Nova;

/// <summary>
/// Devolve o USB: acha os programas da NovaStar e o que os reabre (serviços, tarefas agendadas, registro)
/// e os fecha ou para a pedido do usuário.
/// </summary>
public static class UsbWindows
{
    /// <summary>
    /// Liga a lista da devolução: diz a `DevolverUsb` onde anotar o que se encerrou e como listar processos,
    /// serviços, tarefas e registro. Idempotente.
    /// </summary>
    private static bool ligado;
    public static void Ligar()
    {
        // The static flag makes later calls return at once, so the hooks are assigned and the
        // saved list is loaded only once.
        if (ligado) return;
        ligado = true;
        DevolverUsb.ArquivoAnotados = () => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Processadoras", "usb-encerrados.json");
        DevolverUsb.Carregar();     // o que já se encerrou de sessões anteriores volta à lista (se não foi restaurado)
        DevolverUsb.SoDorveFen = () => UsbAuto.SoDorveFen;
        DevolverUsb.Listar    = Listar;
        DevolverUsb.Servicos  = Servicos;
        DevolverUsb.Tarefas   = Tarefas;
        DevolverUsb.Registro  = Registro;
        // A pending return runs on a thread-pool task so Ligar does not block. Nothing awaits that
        // task, so its exceptions are caught and logged here.
        if (DevolverUsb.Pendente) Task.Run(() => { try { DevolverUsb.DevolverPendenteNaAbertura(); } catch (Exception e) { MainForm.Log("nova/usb: não devolvi o USB ao abrir: " + e.Message); } });
    }

    // Palavras pelas quais o leitor acha o que pode reabrir depois que matamos.
    private static readonly string[] Palavras = new[] { "MarsServerProvider", "marsproxy", "Nova Star", "NovaLCT", "V-Can", "MonitorDaemon" };

    /// <summary>
    /// Returns true when the text contains any keyword, ignoring case, and false for null or empty
    /// text. For example, "C:\Program Files\Nova Star\x.exe" matches "Nova Star".
    /// </summary>
    private static bool Fala(string? s) => !string.IsNullOrEmpty(s)
        && Array.Exists(Palavras, p => s.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Os argumentos de uma linha de comando (o executável entre aspas ou não vem na frente).</summary>
    public static string ArgsDe(string? linha)
    {
        string s = (linha ?? "").Trim();
        if (s == "") return "";
        // With a quoted executable, everything after the closing quote is returned. For example,
        // "\"C:\a b\x.exe\" -s 1" gives "-s 1". Without a closing quote the result is empty.
        if (s[0] == '"') { int fim = s.IndexOf('"', 1); return fim < 0 ? "" : s[(fim + 1)..].Trim(); }
        // With an unquoted executable, the split is at the first space, so an unquoted path that
        // contains spaces is cut there.
        int sp = s.IndexOf(' ');
        return sp < 0 ? "" : s[(sp + 1)..].Trim();
    }

    private static List<DevolverUsb.ProcUsb> Listar(string nome)
    {
        var r = new List<DevolverUsb.ProcUsb>();
        // Each entry records whether the process runs in the same Windows session as this one.
        int minha; using (var me = Process.GetCurrentProcess()) minha = me.SessionId;
        try
        {


            // The query matches on image name: single quotes are stripped from nome and ".exe" is
            // appended, so callers pass the name without its extension.
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId, SessionId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = '" + nome.Replace("'", "") + ".exe'");
            foreach (System.Management.ManagementObject o in s.Get())
                using (o)
                {
                    int pid = Convert.ToInt32(o["ProcessId"]);
                    int pai = Convert.ToInt32(o["ParentProcessId"]);
                    // When WMI gives no executable path, it falls back to CaminhoDe, and then to
                    // an empty string.
                    string exe = o["ExecutablePath"] as string ?? DevolverUsb.CaminhoDe(pid) ?? "";
                    var (paiNome, paiCaminho) = Processo(pai);
                    r.Add(new DevolverUsb.ProcUsb(nome, pid, Convert.ToInt32(o["SessionId"]) == minha, exe,
                        ArgsDe(o["CommandLine"] as string), DevolverUsb.Elevado(pid), pai, paiNome, paiCaminho));
                }
            // This returns only when the whole WMI pass succeeds. Any exception falls through to
            // the Process API below, which cannot supply the command line or the parent, so args
            // are empty and the parent is 0.
            return r;
        }
        catch (Exception e) { MainForm.Log("nova/usb: WMI não leu os processos (" + e.Message + "); sigo sem os argumentos"); }
        Process[] ps;
        // If even the by-name lookup fails, it returns whatever r already holds.
        try { ps = Process.GetProcessesByName(nome); } catch { return r; }
        foreach (var p in ps) using (p) { try { r.Add(new DevolverUsb.ProcUsb(p.ProcessName, p.Id,
            p.SessionId == minha, DevolverUsb.CaminhoDe(p.Id) ?? "", "", DevolverUsb.Elevado(p.Id), 0, "", "")); } catch { } }
        return r;
    }

    private static (string nome, string caminho) Processo(int pid)
    {
        // A parent pid of 0 or less, or a parent that has already exited, yields an empty name and
        // path.
        if (pid <= 0) return ("", "");
        try { using var p = Process.GetProcessById(pid); return (p.ProcessName, DevolverUsb.CaminhoDe(pid) ?? ""); }
        catch { return ("", ""); }
    }

    private static List<DevolverUsb.Reabridor> Servicos()
    {
        var r = new List<DevolverUsb.Reabridor>();
        using var s = new System.Management.ManagementObjectSearcher("SELECT Name, DisplayName, PathName, State FROM Win32_Service");
        foreach (System.Management.ManagementObject o in s.Get())
            using (o)
            {
                string? caminho = o["PathName"] as string;
                // A service is kept when either its executable path or its display name matches a
                // keyword.
                if (!Fala(caminho) && !Fala(o["DisplayName"] as string)) continue;
                r.Add(new DevolverUsb.Reabridor("servico", o["Name"] as string ?? "",
                    $"{o["DisplayName"]} ({o["State"]}) {caminho}".Trim(), 0));
            }
        return r;
    }
private static List<DevolverUsb.Reabridor> Tarefas()
    {
        var r = new List<DevolverUsb.Reabridor>();
        // The arguments ask for verbose CSV output with no header row, one task per line.
        var psi = new ProcessStartInfo("schtasks.exe", "/query /fo csv /v /nh") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        if (p == null) return r;
        // Reading stdout starts before the wait, so a full output pipe cannot stall schtasks while
        // we wait for it to exit.
        Task<string> tOut = p.StandardOutput.ReadToEndAsync();
        // After 8 seconds the process is killed and an empty list is returned.
        if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } return r; }
        foreach (string linha in tOut.Result.Split('\n'))
        {
            if (!Fala(linha)) continue;
            // Splits on the quote-comma-quote separator and strips the leftover quotes. Column 1
            // is taken as the name and column 8 as the detail.
            string[] col = linha.Split("\",\"").Select(x => x.Trim().Trim('"')).ToArray();
            string nome = col.Length > 1 ? col[1] : linha.Trim();
            // Repeated names are skipped, so each task is listed once.
            if (r.Exists(x => x.Nome == nome)) continue;
            r.Add(new DevolverUsb.Reabridor("tarefa", nome, col.Length > 8 ? col[8] : "", 0));
        }
        return r;
    }
private static List<DevolverUsb.Reabridor> Registro()
    {
        var r = new List<DevolverUsb.Reabridor>();
        void Ler(Microsoft.Win32.RegistryKey raiz, string sub, string onde)
        {
            try
            {
                // A missing key returns here. Read or permission errors are swallowed by the catch
                // below, so one failing hive does not stop the other lookups.
                using var k = raiz.OpenSubKey(sub); if (k == null) return;
                foreach (string nome in k.GetValueNames())
                {
                    string? valor = k.GetValue(nome) as string;
                    if (!Fala(valor) && !Fala(nome)) continue;
                    r.Add(new DevolverUsb.Reabridor("registro", nome, $"{onde}: {valor}", 0));
                }
            }
            catch { }
        }
        Ler(Microsoft.Win32.Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "HKCU\\…\\Run");
        Ler(Microsoft.Win32.Registry.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "HKLM\\…\\Run");
        // This key holds the Run entries of 32-bit programs on 64-bit Windows.
        Ler(Microsoft.Win32.Registry.LocalMachine, "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", "HKLM\\…\\WOW6432Node\\…\\Run");
        return r;
    }
public static object FecharPrograma(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Any process that EhProgramaNova does not accept is refused without being touched.
            if (!DevolverUsb.EhProgramaNova(p.ProcessName))
                return new { ok = false, erro = "Esse programa não é da NovaStar: o DorveFen não fecha." };
            string nome = p.ProcessName;
            try { p.CloseMainWindow(); } catch { }
            // The program gets 5 seconds to close from the window request, then it is killed, with
            // up to 4 more seconds of waiting.
            if (!p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(4000); }
            MainForm.Log($"nova/usb: fechou {nome} (PID {pid}) a pedido do usuário (ele reabria o MarsServerProvider)");
            return new { ok = true, fechado = nome };
        }
        catch (ArgumentException) { return new { ok = true, fechado = "", jaFechado = true }; }
        catch (Exception e) { return new { ok = false, erro = "O Windows não deixou fechar: " + e.Message + ". Feche pela bandeja (ícone perto do relógio › Exit)." }; }
    }
public static object PararServico(string nome)
    {
        List<DevolverUsb.Reabridor> svcs;
        try { svcs = Servicos(); } catch (Exception e) { return new { ok = false, erro = "Não li os serviços: " + e.Message }; }
        // Only a name found among the keyword-filtered services, compared ignoring case, can be
        // stopped.
        if (!svcs.Exists(s => s.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase)))
            return new { ok = false, erro = "Serviço não encontrado entre os da NovaStar." };
        try
        {
            // Quotes are removed from the name. ShellExecute with the runas verb makes Windows
            // show the administrator (UAC) prompt.
            var psi = new ProcessStartInfo("sc.exe", "stop \"" + nome.Replace("\"", "") + "\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi); p?.WaitForExit(10000);
            MainForm.Log($"nova/usb: parou o serviço {nome} a pedido do usuário");
            return new { ok = true, servico = nome };
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        { return new { ok = false, cancelado = true, erro = "O pedido de administrador foi cancelado." }; }
        catch (Exception e) { return new { ok = false, erro = e.Message }; }
    }
}
