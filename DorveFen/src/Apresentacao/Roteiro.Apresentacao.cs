/*
 * Supports driving PowerPoint with four pieces: user32 declarations, translation of exceptions and
 * dialog titles into short error codes, a background watcher that logs and cancels new PowerPoint
 * dialogs, and a way to hand PowerPoint a path short enough to open. ErroApresentacao.De turns an
 * exception into a code. It checks a dialog title first, then HRESULTs showing the COM server is
 * gone, then phrases in the message. VigiaDialogos records the dialogs already open when it is
 * built, polls every 200 ms on its own thread, and publishes the text of the latest new dialog
 * through Visto. CaminhoPpt.ParaAbrir returns short paths unchanged and redirects long ones to a
 * hard link or a copy under a hashed short name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DorveFen.Apresentacao
{
    /// <summary>
    /// Win32 declarations for the window-watching code; Title and ClassName wrap the buffer-filling
    /// calls so callers get plain strings.
    /// </summary>
    internal static class W
    {
        public const uint GA_ROOT = 2;
        public const uint LSFW_LOCK = 1, LSFW_UNLOCK = 2;
        /// <summary>
        /// These are bit flags, meant to be combined with OR in the flags argument of SetWindowPos.
        /// </summary>
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
        public const int HWND_BOTTOM = 1;
        public const int GWL_EXSTYLE = -20;
        public const int SW_HIDE = 0, SW_SHOWNA = 8;
        public const long WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;

        [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsHungAppWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonProc cb, IntPtr data);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(uint a, uint b, out Interop.RECT r, uint c);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool LockSetForegroundWindow(uint code);
        [DllImport("user32.dll")] public static extern IntPtr GetWindowLongPtr(IntPtr h, int idx);
        [DllImport("user32.dll")] public static extern IntPtr SetWindowLongPtr(IntPtr h, int idx, IntPtr v);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern bool GetWindowDisplayAffinity(IntPtr h, out uint affinity);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);

        /// <summary>
        /// Reads at most 511 characters plus the terminator into the 512-character buffer, so
        /// longer titles come back truncated; if the call fails the buffer stays empty and "" is
        /// returned.
        /// </summary>
        public static string Title(IntPtr h)
        {
            var sb = new StringBuilder(512);
            GetWindowText(h, sb, 512);
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern as Title with a 256-character buffer; windows whose class cannot be read
        /// give "".
        /// </summary>
        public static string ClassName(IntPtr h)
        {
            var sb = new StringBuilder(256);
            GetClassName(h, sb, 256);
            return sb.ToString();
        }

        /// <summary>
        /// Enumeration callbacks return true to keep enumerating; every callback in this file
        /// returns true, so each enumeration visits all windows.
        /// </summary>
        public delegate bool EnumProc(IntPtr h, IntPtr l);
        public delegate bool MonProc(IntPtr hMon, IntPtr hdc, ref Interop.RECT r, IntPtr data);
    }

    /// <summary>
    /// Erro LEGÍVEL do PowerPoint: a exceção do COM (ou o título do diálogo que estava aberto) vira um
    /// código curto mais o detalhe original.
    /// </summary>
    public sealed class ErroApresentacao : Exception
    {
        public string Codigo { get; }
        public string Detalhe { get; }

        /// <summary>
        /// The message joins code and detail, e.g. ("senha", "Password") gives "senha: Password";
        /// an empty or null detail leaves just the code, and Detalhe is stored as "" instead of
        /// null.
        /// </summary>
        public ErroApresentacao(string codigo, string detalhe, Exception inner = null)
            : base(codigo + (string.IsNullOrEmpty(detalhe) ? "" : ": " + detalhe), inner)
        {
            Codigo = codigo;
            Detalhe = detalhe ?? "";
        }

        /// <summary>
        /// HRESULTs meaning the PowerPoint process died or stopped answering COM; cast to int
        /// because Exception.HResult is a signed int.
        /// </summary>
        static readonly HashSet<int> Morto = new HashSet<int>
        {
            unchecked((int)0x800706BE), // RPC_S_CALL_FAILED
            unchecked((int)0x80010108), // RPC_E_DISCONNECTED
            unchecked((int)0x800401FD), // CO_E_OBJNOTCONNECTED
            unchecked((int)0x800706BA), // servidor RPC indisponível
            unchecked((int)0x800706BF), // RPC_S_CALL_FAILED_DNE
            unchecked((int)0x80010012), // RPC_E_SERVER_DIED_DNE
        };

        /// <summary>O PowerPoint morreu OU ficou surdo no meio de uma chamada COM — em qualquer lugar da cadeia.</summary>
        public static bool PowerPointMorreu(Exception e)
        {
            // Walks the whole InnerException chain, so a dead-server HRESULT wrapped inside
            // another exception still counts.
            for (var x = e; x != null; x = x.InnerException)
                if (Morto.Contains(x.HResult)) return true;
            return false;
        }

        /// <summary>
        /// Fonte ÚNICA da mensagem de erro. 'dialogo' é o TÍTULO do diálogo do PowerPoint quando há um:
        /// nesse caso ele é o diagnóstico.
        /// </summary>
        public static ErroApresentacao De(Exception e, string dialogo = null)
        {
            // An already translated error is returned as is, so calling De again never wraps it
            // twice.
            if (e is ErroApresentacao ja) return ja;

            var msg = e.Message ?? "";

            // A dialog title takes priority over the exception text. It is lowercased so
            // "Password" or "SENHA" match the keywords, and any other title becomes code
            // "dialogo".
            if (!string.IsNullOrEmpty(dialogo))
            {
                var t = dialogo.ToLowerInvariant();
                if (t.Contains("senha") || t.Contains("password") || t.Contains("contraseña"))
                    return new ErroApresentacao("senha", dialogo, e);
                return new ErroApresentacao("dialogo", dialogo, e);
            }

            // Checked before the message phrases, so a dead server is reported as "pptFechou" even
            // if its message contains one of the later phrases.
            if (PowerPointMorreu(e))
                return new ErroApresentacao("pptFechou", msg, e);

            // Caminho acima do limite de 255 caracteres do PowerPoint.
            if (msg.Contains("255 characters", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("255 caracteres", StringComparison.OrdinalIgnoreCase))
                return new ErroApresentacao("caminhoLongo", msg, e);

            // Arquivo que o PowerPoint não consegue abrir ou considera corrompido.
            if (msg.Contains("could not open", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("não pôde abrir", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("can't read", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("corrupt", StringComparison.OrdinalIgnoreCase))
                return new ErroApresentacao("arquivoInvalido", msg, e);

            // Falha ao iniciar o slideshow (SlideShowSettings.Run).
            if (e is COMException && (msg.Contains("SlideShowSettings", StringComparison.OrdinalIgnoreCase) ||
                                      msg.Contains(".Run", StringComparison.OrdinalIgnoreCase)))
                return new ErroApresentacao("slideshow", msg, e);

            // Matches this phrase for any exception type, not only COMException; anything
            // unmatched falls through to "desconhecido" with the original message.
            if (msg.Contains("janela do slideshow", StringComparison.OrdinalIgnoreCase))
                return new ErroApresentacao("slideshow", msg, e);

            return new ErroApresentacao("desconhecido", msg, e);
        }

        /// <summary>
        /// Há uma SENHA do Office no arquivo? Um arquivo OOXML protegido por senha é gravado como
        /// contêiner OLE (assinatura D0 CF 11 E0) em vez de ZIP.
        /// </summary>
        public static bool TemSenha(string path)
        {
            // Lowercasing makes ".PPT" and ".ppt" behave alike.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // .ppt/.pps/.pot: formato antigo, sempre contêiner OLE — a assinatura não indica senha.
            if (ext is ".ppt" or ".pps" or ".pot") return false;
            // The share flags let the file be read while another process has it open; any I/O
            // failure is treated as no password.
            try
            {
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var head = new byte[4];
                // A file shorter than four bytes, such as an empty one, fails the length check and
                // returns false.
                return f.Read(head, 0, 4) == 4 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Enquanto o PowerPoint trabalha, fica olhando a área de trabalho: cada diálogo NOVO do PowerPoint
    /// é registrado no log e, se continuar aberto depois da espera, é cancelado. Os diálogos que já
    /// estavam abertos na criação são respeitados.
    /// </summary>
    public sealed class VigiaDialogos : IDisposable
    {
        /// <summary>
        /// Starts as the dialogs present at construction and also receives each cancelled dialog,
        /// so neither kind is logged or cancelled again.
        /// </summary>
        readonly HashSet<IntPtr> _antes;
        readonly Thread _t;
        /// <summary>
        /// Volatile so the loop thread sees the flag set by Dispose without a lock.
        /// </summary>
        volatile bool _fim;

        readonly int _esperaMs;

        /// <summary>Texto do último diálogo novo do PowerPoint que apareceu.</summary>
        public volatile string Visto;

        /// <summary>
        /// The snapshot is taken before the thread starts, so dialogs already on screen are never
        /// touched; esperaMs is how long a new dialog may stay open.
        /// </summary>
        public VigiaDialogos(string onde, int esperaMs = 2500)
        {
            _esperaMs = esperaMs;
            _antes = Dialogos();
            _t = new Thread(() => Loop(onde)) { IsBackground = true, Name = "Apresentacao vigia de dialogos" };
            _t.Start();
        }

        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
        const uint WM_CLOSE = 0x0010, WM_COMMAND = 0x0111;
        const int IDCANCEL = 2;

        /// <summary>
        /// Process ids are read again on each call, so a PowerPoint started later is still covered.
        /// Only visible top-level windows of class NUIDialog or #32770 are collected.
        /// </summary>
        static HashSet<IntPtr> Dialogos()
        {
            var pids = Process.GetProcessesByName("POWERPNT").Select(p => (uint)p.Id).ToHashSet();
            var s = new HashSet<IntPtr>();
            W.EnumWindows((h, _) =>
            {
                W.GetWindowThreadProcessId(h, out var p);
                if (!pids.Contains(p) || !W.IsWindowVisible(h)) return true;
                var c = W.ClassName(h);
                if (c == "NUIDialog" || c == "#32770") s.Add(h);
                return true;
            }, IntPtr.Zero);
            return s;
        }

        void Loop(string onde)
        {
            // Maps each new dialog handle to the timestamp of its first sighting; entries are
            // never removed.
            var desde = new Dictionary<IntPtr, long>();
            while (!_fim)
            {
                // Polling every 200 ms: with esperaMs 2500, a dialog first seen at 0 ms is skipped
                // at 200 through 2400 ms (elapsed not above 2500) and is cancelled at about 2600
                // ms.
                Thread.Sleep(200);
                foreach (var h in Dialogos())
                {
                    if (_antes.Contains(h)) continue;
                    // The first sighting only records, reads the text and logs; the same pass
                    // never cancels it.
                    if (!desde.ContainsKey(h))
                    {
                        desde[h] = Stopwatch.GetTimestamp();
                        // O título nem sempre diz a pergunta; os textos dos controles entram junto.
                        Visto = Texto(h);
                        MainForm.Log("apresentação: o PowerPoint mostrou uma pergunta ao " + onde + ": " + Visto);
                        continue;
                    }
                    if (Stopwatch.GetElapsedTime(desde[h]).TotalMilliseconds <= _esperaMs) continue;

                    // Posted messages return without waiting, so a dialog that does not respond
                    // cannot block the loop; both a close and a Cancel command are sent.
                    PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    PostMessage(h, WM_COMMAND, new IntPtr(IDCANCEL), IntPtr.Zero);
                    MainForm.Log($"apresentação: pergunta do PowerPoint cancelada pelo DorveFen ({W.ClassName(h)} '{W.Title(h)}')");
                    // Marks the dialog as handled so later polls skip it even if it stays open.
                    _antes.Add(h);
                }
            }
        }

        /// <summary>
        /// Texto do diálogo para reconhecê-lo: o título mais os textos dos controles (até seis, sem repetição).
        /// </summary>
        static string Texto(IntPtr h)
        {
            // Builds "title: control | control" from child window texts longer than one character
            // after trimming, without duplicates and at most six, e.g. "Microsoft PowerPoint: Yes
            // | No".
            var tudo = new System.Text.StringBuilder(W.Title(h));
            var vistos = new List<string>();
            W.EnumChildWindows(h, (c, _) =>
            {
                var t = W.Title(c).Trim();
                if (t.Length > 1 && !vistos.Contains(t) && vistos.Count < 6) vistos.Add(t);
                return true;
            }, IntPtr.Zero);
            if (vistos.Count > 0) tudo.Append(": ").Append(string.Join(" | ", vistos));
            return tudo.ToString();
        }

        /// <summary>
        /// Waits at most 500 ms for the loop to end; the thread is a background thread, so one
        /// still running does not keep the process alive.
        /// </summary>
        public void Dispose()
        {
            _fim = true;
            _t.Join(500);
        }
    }

    /// <summary>
    /// Caminho que o PowerPoint consegue abrir: acima do limite, o arquivo é aberto por um link físico
    /// com nome curto ou, se não der, por uma cópia.
    /// </summary>
    public static class CaminhoPpt
    {
        /// <summary>
        /// Paths of up to 254 characters pass through unchanged; 255 or more are redirected.
        /// </summary>
        const int Limite = 254;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string novo, string existente, IntPtr sec);

        public static string ParaAbrir(string path)
        {
            if (path.Length <= Limite) return path;

            var fi = new FileInfo(path);
            // Name is the first 8 hex digits of SHA-1 over the lowercased full path, a dash, the
            // cleaned stem and the extension. The same source path always yields the same name, so
            // an earlier link or copy can be reused.
            var nome = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(fi.FullName.ToLowerInvariant()))).Substring(0, 8)
                       + "-" + Curto(Path.GetFileNameWithoutExtension(path)) + Path.GetExtension(path);
            var pastas = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "abrir")
            };
            try
            {
                var raiz = SemPrefixo(Path.GetPathRoot(fi.FullName));
                // A second candidate on the same drive root, since a hard link must stay on the
                // source volume; UNC roots are skipped.
                if (!raiz.StartsWith(@"\\")) pastas.Add(Path.Combine(raiz, "DorveFen-abrir"));
            }
            catch { }

            foreach (var pasta in pastas)
            {
                try
                {
                    var destino = Path.Combine(pasta, nome);
                    // An existing file with the same size and write time is reused without
                    // relinking.
                    if (MesmoArquivo(destino, fi)) return Usar(path, destino, "link já existente");
                    Directory.CreateDirectory(pasta);
                    // CreateHardLink fails when the target already exists, so a stale file under
                    // this name is deleted first.
                    if (File.Exists(destino)) File.Delete(destino);
                    // A false result or any exception moves on to the next folder; only when every
                    // folder fails does the code fall back to copying.
                    if (CreateHardLink(destino, fi.FullName, IntPtr.Zero)) return Usar(path, destino, "link físico (sem copiar)");
                }
                catch { }
            }

            // The copy goes to the first folder and sits outside any try, so a copy failure
            // propagates to the caller.
            var copia = Path.Combine(pastas[0], nome);
            if (!MesmoArquivo(copia, fi))
            {
                File.Copy(fi.FullName, copia, true);
                // Copying the source write time lets MesmoArquivo recognize this copy next time
                // and skip copying again.
                File.SetLastWriteTimeUtc(copia, fi.LastWriteTimeUtc);
            }
            return Usar(path, copia, "cópia com nome curto (vídeos LIGADOS por caminho relativo podem não ser achados)");
        }

        static string Usar(string orig, string dest, string como)
        {
            dest = SemPrefixo(dest);
            MainForm.Log($"apresentação: caminho com {orig.Length} caracteres (o PowerPoint aceita até 255); abrindo por {como}: {dest}");
            return dest;
        }

        static string SemPrefixo(string p)
        {
            // Strips the \\?\ prefix from local paths, e.g. "\\?\C:\x" becomes "C:\x"; \\?\UNC\
            // paths are returned unchanged.
            if (!p.StartsWith(@"\\?\") || p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return p;
            return p.Substring(4);
        }

        /// <summary>
        /// Compares only existence, length and UTC write time, not content; any exception counts as
        /// different.
        /// </summary>
        static bool MesmoArquivo(string f, FileInfo fi)
        {
            try
            {
                var outro = new FileInfo(f);
                return outro.Exists && outro.Length == fi.Length && outro.LastWriteTimeUtc == fi.LastWriteTimeUtc;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps letters (accented ones included), digits, spaces and hyphens, trims, then cuts to
        /// 40 characters. "Aula (final)" becomes "Aula final", and a name with no such characters
        /// becomes "".
        /// </summary>
        static string Curto(string n)
        {
            var sb = new StringBuilder();
            foreach (var ch in n)
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-') sb.Append(ch);
            var s = sb.ToString().Trim();
            return s.Length <= 40 ? s : s.Substring(0, 40).TrimEnd();
        }
    }
}
