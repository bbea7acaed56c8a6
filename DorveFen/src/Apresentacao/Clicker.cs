using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DorveFen.Apresentacao
{
    /// <summary>
    /// Passador (clicker) de apresentação.
    ///
    /// O aparelho é identificado pelo caminho que o Windows dá ao dispositivo,
    /// que traz VID e PID (<c>VID_046D&amp;PID_C52D</c>), e não pelo nome.
    ///
    /// Dois modos: o simples lê as teclas pelo Raw Input e só age nas do
    /// aparelho escolhido; o bloqueador instala um hook de teclado de baixo
    /// nível (<c>WH_KEYBOARD_LL</c>) que engole as teclas do mapa e as executa.
    ///
    /// O hook e o Raw Input exigem uma fila de mensagens, por isso a classe
    /// roda numa thread própria com uma janela de mensagem.
    /// </summary>
    public static class Clicker
    {
        // ── Teclas que servem para aprender o aparelho ───────────────────
        static readonly int[] NavKeys = { 0x22 /*PgDn*/, 0x21 /*PgUp*/, 0x27 /*Right*/,
            0x25 /*Left*/, 0x20 /*Space*/, 0x42 /*B*/, 0xBE /*.*/, 0x74 /*F5*/ };

        // ── Estado ───────────────────────────────────────────────────────
        /// <summary>
        /// Thread dona do hook e do Raw Input. Vive o tempo do processo:
        /// criada na primeira vez que o passador precisa estar de pé.
        /// </summary>
        static Thread? _thread;
        static Sink? _sink;
        /// <summary>
        /// _hook and _hookProc are only touched on the "Passador" thread: every UpdateHook call
        /// goes through Invoke or comes from OnKey, which runs there.
        /// </summary>
        static nint _hook;
        static LowLevelProc? _hookProc;

        static readonly string CfgPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "passador.json");

        static Config _cfg = Load();

        /// <summary>Último aparelho que teclou e a última tecla apertada.</summary>
        static string _lastKey = "", _lastDevice = "";
        static DateTime _lastAt;

        static string _learn = ""; // "", ou a função que se quer ligar ao próximo clique
        static string _lastAction = "";

        // Cache dos nomes de dispositivo: o nome de um device conectado não muda.
        static readonly Dictionary<nint, string> _names = new();
        static readonly Dictionary<nint, bool> _shift = new(); // Shift apertado por aparelho
        static readonly Dictionary<int, long> _hookHandled = new(); // teclas que o hook de teclado de baixo nível (<c>WH_KEYBOARD_LL</c>) já mandou
        /// <summary>Teclas cujo key-down o passador já viu e ainda não viu o key-up: chave = aparelho + VK.</summary>
        static readonly Dictionary<(nint dev, int vk), long> _apertadas = new();
        /// <summary>Prazo, em ms, em que um novo key-down da mesma tecla sem key-up conta como repetição.</summary>
        const int TempoRepetido = 1500;

        // Um dispositivo é um clicker pelo caminho que o Windows lhe dá
        // (VID/PID), não pelo nome: vários aparelhos dizem o mesmo nome.
        static readonly Regex VidPid = new(@"VID[_&](?:000[12])?([0-9A-F]{4})[_&]PID[_&]([0-9A-F]{4})",
            RegexOptions.IgnoreCase);
        static readonly Regex Presenter = new(@"present|spotlight|clicker|pointer|remote|ppt|laser|R400|R500|R800|wireless presenter",
            RegexOptions.IgnoreCase);
        // Nomes de aparelhos conhecidos, para quando o HID não diz o produto.
        static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
        {
            ["046D:C52D"] = "Logitech R400/R800 (receptor)",
            ["046D:C53E"] = "Logitech Spotlight (receptor)",
            ["046D:B503"] = "Logitech Spotlight (Bluetooth)",
        };

        // Caminho bruto → (VID:PID, nome): ler o nome pelo HID abre o aparelho,
        // então o resultado fica guardado.
        static readonly Dictionary<string, (string key, string name)> _keyCache = new();

        /// <summary>
        /// Keys are decimal VK codes as strings: "34" is 0x22 PageDown and "116" is 0x74 F5.
        /// Lookups use vk.ToString().
        /// </summary>
        public static Dictionary<string, string> DefaultMap() => new()
        {
            // PageDown/→/Espaço: avançar. PageUp/←: voltar. B/.: tela preta.
            // F5: recomeçar (goto 1; com Shift, retoma). Esc: ignorado.
            ["34"] = "next", ["39"] = "next", ["32"] = "next", ["33"] = "prev", ["37"] = "prev",
            ["66"] = "black", ["190"] = "black", ["116"] = "start", ["27"] = "ignore"
        };

        static Config Load()
        {
            try
            {
                if (File.Exists(CfgPath))
                {
                    // A missing, unreadable or invalid file silently leaves the defaults.
                    var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(CfgPath));
                    if (c != null)
                    {
                        // A file with "Map": null gets the default map.
                        c.Map ??= DefaultMap();
                        return c;
                    }
                }
            }
            catch { }
            return new();
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)!);
                File.WriteAllText(CfgPath, JsonSerializer.Serialize(_cfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { MainForm.Log("passador: " + e.Message); }
        }

        // A thread que ouve o teclado sobe quando o passador está ligado ou
        // aprendendo.
        public static void Ensure()
        {
            // Started at most once per process. Afterwards the thread stays, and disabling only
            // removes the hook.
            if (_thread != null || (!_cfg.Enabled && _learn == "")) return;
            var pronto = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                _sink = new Sink();
                pronto.Set();
                Application.Run(); // fila de mensagens da thread; dura até o processo morrer
            })
            { IsBackground = true, Name = "Passador" };
            // Must be set before Start; the apartment cannot change once the thread runs.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // If the sink is not ready in 3 s, _sink stays null and Invoke does nothing.
            pronto.Wait(3000);
            Invoke(UpdateHook);
        }

        /// <summary>Roda na thread dona do hook e espera terminar.</summary>
        static void Invoke(Action a)
        {
            // Read once, so the check and the call see the same sink.
            var dono = _sink;
            if (dono == null) return;
            try { dono.Invoke(a); } catch (Exception e) { MainForm.Log("passador: " + e.Message); }
        }

        // ── Status ──
        public static object Status()
        {
            Ensure();
            var keyboards = Keyboards();
            // "simulado" always counts as connected. Any other saved key must be among the current
            // keyboards.
            var plugado = _cfg.Key == "simulado" || (_cfg.Key != "" && keyboards.Any(d => d.key == _cfg.Key));
            // Candidates are clicker-looking keyboards other than the one already chosen.
            var candidatos = keyboards.Where(d => d.presenter && d.key != _cfg.Key).Select(d => new { key = d.key, name = d.name }).ToArray();
            return new
            {
                ok = true,
                enabled = _cfg.Enabled,
                block = _cfg.Block,
                learning = _learn,
                device = new { key = _cfg.Key, name = _cfg.Name },
                connected = plugado,
                map = _cfg.Map,
                candidates = candidatos,
                keyboards = keyboards.Select(d => new { key = d.key, name = d.name, presenter = d.presenter }).ToArray(),
                last = new { key = _lastKey, device = _lastDevice, action = _lastAction, at = _lastAt == default ? "" : _lastAt.ToString("HH:mm:ss") }
            };
        }
        /// <summary>Estado curto do passador.</summary>
        public static object Brief()
            => new
            {
                active = _cfg.Enabled && _cfg.Key != "",
                name = _cfg.Name,
                connected = _cfg.Key == "simulado" || (_cfg.Key != "" && Keyboards().Any(d => d.key == _cfg.Key)),
                learning = _learn
            };

        // ── Learn / Use / Forget ──
        public static object Learn(string func)
        {
            // Null or empty means learning the device itself, and "cancel" stops any learning.
            func = string.IsNullOrEmpty(func) ? "device" : func;
            if (func != "device" && func != "cancel" && !new[] { "next", "prev", "black", "start", "ignore" }.Contains(func)) return new { ok = false, erro = "funcao" };
            if (func == "cancel") { _learn = ""; Invoke(UpdateHook); return Status(); }
            // Mapping a key needs a chosen device, because OnKey only takes mapping presses from
            // it.
            if (func != "device" && _cfg.Key == "") return new { ok = false, erro = "sem_aparelho" };
            _learn = func;
            Ensure(); Invoke(UpdateHook);
            return Status();
        }

        public static object Use(string key)
        {
            var k = Keyboards().FirstOrDefault(d => d.key == key);
            if (k.key == null) return new { ok = false, erro = "aparelho" };
            _cfg.Key = k.key; _cfg.Name = k.name; _cfg.Enabled = true;
            Save(); Ensure(); Invoke(UpdateHook);
            return Status();
        }

        public static object Forget()
        {
            // Restores every default, including the key map, and leaves the clicker disabled.
            _cfg = new();
            _learn = "";
            Save();
            Invoke(UpdateHook);
            return Status();
        }

        // ── Set ──
        public static object Set(JsonElement b)
        {
            if (b.ValueKind == JsonValueKind.Object)
            {
                // Enabling has no effect without a chosen device. GetBoolean throws when the value
                // is not true or false.
                if (b.TryGetProperty("enabled", out var v)) _cfg.Enabled = v.GetBoolean() && _cfg.Key != "";
                if (b.TryGetProperty("block", out var bl)) _cfg.Block = bl.GetBoolean();
                if (b.TryGetProperty("resetMap", out var rm) && rm.GetBoolean()) _cfg.Map = DefaultMap();
            }
            Save(); Ensure(); Invoke(UpdateHook);
            return Status();
        }

        // ── Teclas ──
        static bool IsClicker(nint dev)
        {
            // Any failure reading the device counts as not the clicker.
            try { return _cfg.Enabled && Identify(dev).key == _cfg.Key; }
            catch { return false; }
        }

        static void OnKey(nint dev, int vk, bool down)
        {
            // Shift is kept per device handle, so Shift held on another keyboard does not turn the
            // clicker's F5 into "resume".
            if (vk == 0x10 || vk == 0xA0 || vk == 0xA1) { _shift[dev] = down; return; }
            var tecla = (dev, vk);
            if (!down)
            {
                // A key-up clears the repeat guard for this device and key.
                lock (_apertadas) _apertadas.Remove(tecla);
                return;
            }
            if (IsClicker(dev)) Servico.Registrar($"passador: tecla {KeyName(vk)} (aparelho {Identify(dev).name})");
            lock (_apertadas)
            {
                // A new key-down of the same device and key with no key-up in between is dropped
                // as a repeat. After 1500 ms it counts again, so a lost key-up does not block the
                // key for good.
                if (_apertadas.TryGetValue(tecla, out var desde) && Stopwatch.GetElapsedTime(desde).TotalMilliseconds < TempoRepetido)
                {
                    Servico.Registrar("passador: repetição da mesma tecla ignorada");
                    return;
                }
                _apertadas[tecla] = Stopwatch.GetTimestamp();
            }
            var (key, name) = Identify(dev);
            if (_learn != "" || key == _cfg.Key)
            {
                _lastKey = KeyName(vk); _lastDevice = name; _lastAt = DateTime.Now;
            }
            if (_learn == "device")
            {
                // While learning the device, any keyboard may answer, but only keys in NavKeys are
                // taken. Other keys do not pick a device.
                if (!NavKeys.Contains(vk)) return;
                _cfg.Key = key; _cfg.Name = name; _cfg.Enabled = true;
                _cfg.Map ??= DefaultMap();
                // The pressed key is set to "next" whatever its default. Learning with Left (37)
                // maps 37 to next.
                _cfg.Map[vk.ToString()] = "next";
                _learn = "";
                Save();
                // Called directly, not through Invoke, because OnKey already runs on the sink
                // thread. Sink.Invoke from that thread would wait out its 2 s without the action
                // running.
                UpdateHook();
                _lastAction = "aprendido";
                return;
            }
            if (_learn != "")
            {
                // Learning a function only listens to the chosen device. Keys from other keyboards
                // are dropped, and learning stays on.
                if (key != _cfg.Key) return;
                // A key holds one function. A function may keep several keys.
                foreach (var k in _cfg.Map.Where(p => p.Key == vk.ToString()).Select(p => p.Key).ToList())
                    _cfg.Map.Remove(k);
                _cfg.Map[vk.ToString()] = _learn;
                _lastAction = "mapa: " + _learn;
                _learn = "";
                Save();
                UpdateHook();
                return;
            }
            // Outside learning, only the chosen device acts, and only while enabled.
            if (!_cfg.Enabled || key != _cfg.Key) return;
            // The stamp has no device, so a mapped key from any keyboard within the 400 ms also
            // suppresses this press.
            lock (_hookHandled)
            {
                // o hook já tratou esta tecla
                if (_hookHandled.TryGetValue(vk, out var quando) && Stopwatch.GetElapsedTime(quando).TotalMilliseconds < 400) return;
            }
            // Shift is false when this device never sent Shift.
            Act(vk, _shift.TryGetValue(dev, out var shift) & shift);
        }

        static void Act(int vk, bool shift)
        {
            // Unmapped keys do nothing. "ignore" sets the last action but posts nothing.
            if (!_cfg.Map.TryGetValue(vk.ToString(), out var acao)) return;
            if (_hook == IntPtr.Zero && (acao == "next" || acao == "prev"))
            {
                int slot = Servico.SlotEmFoco();
                // When the focused slot is the active one, that slideshow already took the key, so
                // nothing is posted and the slide does not move twice.
                if (slot != 0 && slot == Servico.Ativo)
                {
                    _lastAction = acao + " (o PowerPoint já recebeu)";
                    Servico.Registrar("passador: PowerPoint em foco, ele mesmo avançou (DorveFen não repete)");
                    return;
                }
                if (slot != 0)
                {
                    Servico.Registrar($"passador: o slideshow do slot {slot} estava em foco e recebeu a tecla; desfeito nele, comando vai para o slot ativo {Servico.Ativo}");
                    // Another slot's slideshow had focus and moved as well. The opposite command
                    // undoes that move there, focus is handed back, and the command below goes to
                    // the active slot.
                    Servico.PostSlot(slot, acao == "next" ? "prev" : "next", "");
                    Servico.DevolverFoco();
                }
            }
            _lastAction = acao;
            switch (acao)
            {
                case "next": Servico.Post("next", ""); break;
                case "prev": Servico.Post("prev", ""); break;
                case "black": Servico.Post("black", ""); break;
                // F5 alone posts goto 1. With Shift it posts resume with no argument.
                case "start": Servico.Post(shift ? "resume" : "goto", shift ? "" : "1"); break;
            }
        }

        // ── Hook (thread dona, com bomba de mensagens) ──
        static void UpdateHook()
        {
            // There is no hook while learning, so the key being learned reaches OnKey through Raw
            // Input instead of being swallowed.
            var want = _cfg.Enabled && _cfg.Block && _cfg.Key != "" && _learn == "";
            if (want)
            {
                if (_hook == IntPtr.Zero)
                {
                    // Held in a static field because the native hook alone does not keep the
                    // delegate from being collected.
                    _hookProc = HookProc; // keep delegate alive (GC)
                    _hook = SetWindowsHookEx(13 /*WH_KEYBOARD_LL*/, _hookProc, GetModuleHandle(null), 0);
                    if (_hook == IntPtr.Zero) MainForm.Log("passador: hook falhou " + Marshal.GetLastWin32Error());
                }
            }
            else if (_hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
        }

        static nint HookProc(int code, nint wParam, nint lParam)
        {
            if (code >= 0)
            {
                var st = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                // Bit 0x10 is LLKHF_INJECTED: synthesized keys are never swallowed or acted on.
                if ((st.flags & 0x10) == 0 /*injetado; passa adiante*/)
                {
                    if (_cfg.Map.ContainsKey(((int)st.vkCode).ToString()))
                    {
                        int msg = wParam.ToInt32();
                        if (msg == 0x100 || msg == 0x104) // key-down
                        {
                            // Stamps the key by VK alone, so OnKey skips the same press for 400 ms
                            // when it arrives through Raw Input, and the command is not sent
                            // twice.
                            lock (_hookHandled) _hookHandled[(int)st.vkCode] = Stopwatch.GetTimestamp();
                            // The hook has no device, so Shift is read from the global key state:
                            // Shift on any keyboard counts.
                            bool shift = (GetAsyncKeyState(0x10) & 0x8000) != 0;
                            _lastKey = KeyName((int)st.vkCode); _lastDevice = "(bloqueio)"; _lastAt = DateTime.Now;
                            Act((int)st.vkCode, shift);
                        }
                        // Both the key-down and the key-up of a mapped key are swallowed, from
                        // every keyboard, because the hook gets no device handle. Keys mapped to
                        // "ignore", such as Esc (27), are swallowed too and trigger nothing.
                        return 1; // engole (down e up)
                    }
                }
            }
            return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        // Aparelho 0: teclas simuladas (teste).
        static (string key, string name) Identify(nint dev)
        {
            if (dev == IntPtr.Zero) return ("simulado", "Teclas simuladas (teste)");
            // The path is cached per handle. WM_INPUT_DEVICE_CHANGE drops the entry, so a reused
            // handle is read again.
            if (!_names.TryGetValue(dev, out var path)) _names[dev] = path = DeviceName(dev);
            return KeyOf(path);
        }

        static (string key, string name) KeyOf(string path)
        {
            path ??= "";
            // Cached by path because computing the result opens the device to read its product
            // name.
            lock (_keyCache) if (_keyCache.TryGetValue(path, out var cached)) return cached;
            var v = KeyOfUncached(path);
            lock (_keyCache) _keyCache[path] = v;
            return v;
        }

        static (string key, string name) KeyOfUncached(string path)
        {
            var m = VidPid.Match(path ?? "");
            // With no VID/PID the whole path is the key, so such a keyboard is matched only by
            // that exact path.
            if (!m.Success) return (path ?? "", "Teclado sem VID (" + ShortPath(path) + ")");
            // "VID_046D&PID_C52D" gives "046D:C52D". "VID&0002046D_PID&B503" skips the 0002 and
            // gives "046D:B503".
            var key = (m.Groups[1].Value + ":" + m.Groups[2].Value).ToUpperInvariant();
            var prod = Product(path);
            var fab = key.StartsWith("046D") ? "Logitech" : key.StartsWith("047D") ? "Kensington" : "";
            // A product string gets the vendor prefixed unless it already contains it, so "R400"
            // under 046D becomes "Logitech R400". Without one, Known is tried, then a name like
            // "Logitech 046D:C52D" or "Teclado 1234:ABCD".
            string name = !string.IsNullOrWhiteSpace(prod)
                ? (fab != "" && !prod.Contains(fab, StringComparison.OrdinalIgnoreCase) ? fab + " " + prod : prod)
                : Known.TryGetValue(key, out var k) ? k
                : (fab != "" ? fab + " " : "Teclado ") + key;
            return (key, name.Trim());
        }

        /// <summary>O trecho legível de um caminho de dispositivo: o que fica entre os dois primeiros '#'.</summary>
        static string ShortPath(string p)
        {
            p ??= "";
            // "\\?\HID#VID_046D&PID_C52D#7&1" gives "VID_046D&PID_C52D". With fewer than two '#'
            // the whole path comes back.
            var a = p.IndexOf('#'); var b = a >= 0 ? p.IndexOf('#', a + 1) : -1;
            return (a < 0 || b <= a) ? p : p[(a + 1)..b];
        }

        // Todo teclado do computador, com os que parecem clicker marcados.
        static List<Kb> Keyboards()
        {
            var teclados = new List<Kb>();
            try
            {
                // RAWINPUTDEVICELIST{IntPtr hDevice; RIM_TYPE dwType;} = 16 bytes, em x64 com o alinhamento
                uint n = 0; int stride = Marshal.SizeOf<RAWINPUTDEVICELIST>();
                // With no buffer, this call only fills n with the count.
                GetRawInputDeviceList(IntPtr.Zero, ref n, (uint)stride);
                if (n == 0) return teclados;
                nint buf = Marshal.AllocHGlobal((int)n * stride);
                try
                {
                    // The loop uses the count this call returns, not the one asked for.
                    n = GetRawInputDeviceList(buf, ref n, (uint)stride);
                    if (n == uint.MaxValue) return teclados;
                    for (int i = 0; i < n; i++)
                    {
                        var d = Marshal.PtrToStructure<RAWINPUTDEVICELIST>(buf + i * stride);
                        if (d.dwType != 1 /*RIM_TYPEKEYBOARD*/) continue;
                        var (key, name) = KeyOf(DeviceName(d.hDevice));
                        // Several handles can share one VID:PID; only the first is listed.
                        if (teclados.Any(x => x.key == key)) continue;
                        // A keyboard counts as a clicker by its name, by vendor 047D, or by a
                        // Known id.
                        bool ok = Presenter.IsMatch(name) || key.StartsWith("047D") || Known.ContainsKey(key);
                        teclados.Add(new Kb(key, name, ok));
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch (Exception e) { MainForm.Log("passador lista: " + e.Message); }
            return teclados;
        }

        /// <summary>
        /// <c>RIDI_DEVICENAME</c> devolve o caminho completo do dispositivo
        /// (na forma <c>\\?\HID#VID_046D&amp;PID_C52D#...</c>), é dele que sai a
        /// leitura.
        /// </summary>
        static string DeviceName(nint dev)
        {
            uint size = 0;
            // The size comes back in characters (CharSet.Unicode). The builder gets one more for
            // the terminator.
            GetRawInputDeviceInfo(dev, RIDI_DEVICENAME, null, ref size);
            if (size == 0) return "";
            var sb = new StringBuilder((int)size + 1);
            GetRawInputDeviceInfo(dev, RIDI_DEVICENAME, sb, ref size);
            return sb.ToString();
        }

        /// <summary>Nome do produto lido pelo HID.</summary>
        static string? Product(string path)
        {
            try
            {
                // Access 0 asks for neither read nor write. Sharing read and write lets the open
                // succeed while the system already holds the keyboard.
                using var h = CreateFile(path, 0, 3 /*share r+w*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
                if (h.IsInvalid) return null;
                var buf = new byte[256];
                // 256 bytes hold up to 128 UTF-16 characters, and trailing zeros are trimmed.
                return HidD_GetProductString(h, buf, buf.Length)
                    ? Encoding.Unicode.GetString(buf).TrimEnd('\0').Trim()
                    : null;
            }
            catch { return null; }
        }

        /// <summary>Nome legível de uma tecla virtual.</summary>
        static string KeyName(int vk) => vk switch
        {
            0x22 => "PageDown", 0x21 => "PageUp", 0x27 => "→", 0x25 => "←", 0x26 => "↑", 0x28 => "↓", 0x20 => "Espaço",
            0x1B => "Esc", 0x0D => "Enter", >= 0x30 and <= 0x5A => ((char)vk).ToString(),
            >= 0x70 and <= 0x87 => "F" + (vk - 0x6F), 0xBE => ".", _ => "0x" + vk.ToString("X2")
        };

        // ── P/Invoke ──
        const int RIDEV_INPUTSINK = 0x00000100;
        const int RIDEV_DEVNOTIFY = 0x00002000;
        const int RID_INPUT = 0x10000003;
        const uint RIDI_DEVICENAME = 0x20000007;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] d, uint n, uint size);
        [DllImport("user32.dll")]
        static extern uint GetRawInputData(nint h, uint cmd, nint data, ref uint size, uint headerSize);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetRawInputDeviceInfo(nint dev, uint cmd, StringBuilder? data, ref uint size);
        [DllImport("user32.dll")]
        static extern uint GetRawInputDeviceList(nint list, ref uint n, uint size);
        [DllImport("user32.dll")]
        static extern bool PostMessage(nint h, int msg, nint w, nint l);

        // hook de teclado de baixo nível: o único jeito de engolir o aperto de um clicker antes do PowerPoint
        delegate nint LowLevelProc(int code, nint wParam, nint lParam);
        [StructLayout(LayoutKind.Sequential)]
        struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }
        [DllImport("user32.dll", SetLastError = true)]
        static extern nint SetWindowsHookEx(int id, LowLevelProc proc, nint mod, uint thread);
        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(nint h);
        [DllImport("user32.dll")]
        static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern nint GetModuleHandle(string? name);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, nint sec, uint disp, uint flags, nint tpl);
        [DllImport("hid.dll")]
        static extern bool HidD_GetProductString(Microsoft.Win32.SafeHandles.SafeFileHandle h, byte[] buf, int len);

        struct RAWINPUTDEVICELIST { public nint hDevice; public uint dwType; }

        struct RAWINPUTDEVICE { public ushort usUsagePage, usUsage; public uint dwFlags; public nint hwndTarget; }

        struct RAWINPUTHEADER { public uint dwType, dwSize; public nint hDevice, wParam; }

        struct RAWKEYBOARD { public ushort MakeCode, Flags, Reserved, VKey; public uint Message, ExtraInformation; }

        public sealed class Config
        {
            public bool Enabled { get; set; }
            public bool Block { get; set; }
            public string Key { get; set; } = "";
            public string Name { get; set; } = "";
            public Dictionary<string, string> Map { get; set; } = DefaultMap();
        }

        private record struct Kb(string key, string name, bool presenter);

        // Janela invisível que recebe WM_INPUT e roda como dono do hook.
        sealed class Sink : NativeWindow
        {
            readonly System.Collections.Concurrent.ConcurrentQueue<Action> _pending = new();

            public Sink()
            {
                CreateHandle(new CreateParams { Parent = new IntPtr(-3) /*HWND_MESSAGE: janela de mensagem, sem tela*/ });
                // INPUTSINK delivers keys when no window of this process has focus. DEVNOTIFY
                // turns on WM_INPUT_DEVICE_CHANGE.
                var rid = new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6 /*teclado*/, dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY, hwndTarget = Handle };
                if (!RegisterRawInputDevices(new[] { rid }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
                    MainForm.Log("passador: RegisterRawInputDevices " + Marshal.GetLastWin32Error());
            }

            /// <summary>Executa na thread do sink e espera.</summary>
            public void Invoke(Action a)
            {
                // Posts WM_APP+1 and waits up to 2 s. After the timeout it returns even if the
                // action has not run.
                if (Handle == IntPtr.Zero) return;
                var done = new ManualResetEventSlim();
                _pending.Enqueue(() => { try { a(); } finally { done.Set(); } });
                PostMessage(Handle, 0x8001 /*WM_APP+1*/, IntPtr.Zero, IntPtr.Zero);
                done.Wait(2000);
            }

            protected override void WndProc(ref Message m)
            {
                // One posted message may find several queued actions, and all of them are run.
                if (m.Msg == 0x8001)
                {
                    while (_pending.TryDequeue(out var a)) a();
                    return;
                }
                if (m.Msg == 0xFF /*WM_INPUT*/)
                {
                    uint size = 0; uint hdr = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
                    GetRawInputData(m.LParam, RID_INPUT, IntPtr.Zero, ref size, hdr);
                    if (size > 0)
                    {
                        nint p = Marshal.AllocHGlobal((int)size);
                        try
                        {
                            // The data is used only when the copied size matches the size first
                            // reported.
                            if (GetRawInputData(m.LParam, RID_INPUT, p, ref size, hdr) == size)
                            {
                                var h = Marshal.PtrToStructure<RAWINPUTHEADER>(p);
                                if (h.dwType == 1 /*RIM_TYPEKEYBOARD*/)
                                {
                                    // The RAWKEYBOARD data starts right after the header.
                                    var k = Marshal.PtrToStructure<RAWKEYBOARD>(p + (int)hdr);
                                    // Flags bit 1 is RI_KEY_BREAK, so a clear bit means key-down.
                                    // VKey 0xFF events never reach OnKey.
                                    if (k.VKey != 0xFF)
                                        Clicker.OnKey(h.hDevice, k.VKey, (k.Flags & 1) == 0 /*RI_KEY_BREAK*/);
                                }
                            }
                        }
                        catch (Exception e) { MainForm.Log("passador WM_INPUT: " + e.Message); }
                        finally { Marshal.FreeHGlobal(p); }
                    }
                }
                else if (m.Msg == 0xFE) // WM_INPUT_DEVICE_CHANGE: limpa o cache do aparelho que sumiu ou chegou
                {
                    _names.Remove(m.LParam); // lParam = HANDLE do dispositivo
                }
                base.WndProc(ref m);
            }
        }
    }
}
