/*
 * Reports CPU, RAM and GPU usage for the machine. Uso is the entry point: it records the request
 * time, starts a single background thread on first use, wakes that thread and returns the cached
 * sample with its age. Laco samples about once a second through a Coletor. After 15 s without a
 * non-minimized request it disposes the Coletor, drops the cache and blocks until the next
 * request. Coletor reads CPU through PDH "% Processor Utility", or through GetSystemTimes deltas
 * when that counter is unavailable; RAM through GlobalMemoryStatusEx; and GPU memory and 3D load
 * through PDH counters, filtered to one DXGI adapter by its LUID.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Vortice.DXGI;

namespace DorveFen;

/// <summary>
/// Uso da máquina — CPU, memória e GPU — num fio de fundo, lido uma vez a cada 1 s. Para, sozinho, depois de 15 s
/// sem pedido, e acorda no primeiro pedido depois disso.
/// </summary>
static class Maquina
{
    /// <summary>
    /// Guards only the lazy creation of fio, so concurrent first calls start one thread.
    /// </summary>
    static readonly object trava = new();
    static readonly AutoResetEvent acordar = new(false);
    static Thread? fio;
    /// <summary>
    /// TickCount64 of the last non-minimized request, starting at 0. A first call that is minimized
    /// therefore finds the thread already past its 15 s idle limit, so no sampling begins.
    /// </summary>
    static long ultimaConsulta;
    static object? ultimo;
    static long ultimoEm;

    public static object Uso(bool minimizado = false)
    {
        // Minimized calls neither extend the keep-alive nor wake the thread; they only read
        // whatever is cached.
        if (!minimizado)
            Interlocked.Exchange(ref ultimaConsulta, Environment.TickCount64);
        lock (trava)
        {
            if (fio == null)
            {
                fio = new Thread(Laco) { IsBackground = true, Name = "DorveFen uso da maquina", Priority = ThreadPriority.BelowNormal };
                fio.Start();
            }
        }
        if (!minimizado)
            acordar.Set();
        var u = Volatile.Read(ref ultimo);
        // idadeMs is the sample's age. For example, a sample stored at tick 10000 and read at tick
        // 10400 gives 400.
        return u == null ? new { ok = true, pronto = false } : new { ok = true, pronto = true, idadeMs = Environment.TickCount64 - Interlocked.Read(ref ultimoEm), uso = u };
    }

    static void Laco()
    {
        Coletor? c = null;
        while (true)
        {
            try
            {
                if (Environment.TickCount64 - Interlocked.Read(ref ultimaConsulta) > 15000)
                {
                    c?.Dispose();
                    c = null;
                    Volatile.Write(ref ultimo, null);
                    // Uso updates ultimaConsulta before calling Set, so the check passes after
                    // waking. A Set left over from earlier calls makes WaitOne return at once, and
                    // the loop then just checks again and waits.
                    acordar.WaitOne();
                    continue;
                }
                c ??= new Coletor();
                var amostra = c.Amostra();
                if (amostra != null) { Volatile.Write(ref ultimo, amostra); Interlocked.Exchange(ref ultimoEm, Environment.TickCount64); }
            }
            catch (Exception e)
            {
                // Any failure throws away the collector, so the next pass rebuilds it from
                // scratch. The loop itself never exits.
                MainFormLog("maquina: " + e.Message);
                try { c?.Dispose(); } catch { }
                c = null;
            }
            Thread.Sleep(1000);
        }
    }

    static void MainFormLog(string s)
    {
        // Log-write errors are swallowed so that logging cannot stop the sampling thread.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "dorvefen-desktop.log"), $"{DateTime.Now:HH:mm:ss} {s}{Environment.NewLine}"); } catch { }
    }

    /// <summary>Uma amostra avulsa: coleta, espera o intervalo e devolve a segunda coleta.</summary>
    public static object? AmostraUnica(int intervaloMs = 1000)
    {
        // PDH rate counters and the GetSystemTimes fallback both need two readings. The first call
        // sets the baseline, and only the second, taken intervalMs later, is returned.
        using var c = new Coletor();
        c.Amostra();
        Thread.Sleep(intervaloMs);
        return c.Amostra();
    }

    // ------------------------------------------------------------------------
    // Coletor
    // ------------------------------------------------------------------------

    public sealed class Coletor : IDisposable
    {
        /// <summary>
        /// Handles use 0 to mean "absent". Fechar and the checks in Amostra rely on that.
        /// </summary>
        nint qCpu, cCpu;
        nint qGpu, cMemDed, cMemSh, c3d;
        long gpuCriadaEm;
        readonly Placa? placa;
        /// <summary>
        /// When true, CPU usage comes from GetSystemTimes deltas stored in ociosoAnt, kernelAnt and
        /// userAnt instead of the PDH counter.
        /// </summary>
        bool cpuPorTempo;
        ulong ociosoAnt, kernelAnt, userAnt;

        const double GB = 1024.0 * 1024 * 1024;

        /// <summary>
        /// Time in milliseconds spent inside the most recent Amostra call.
        /// </summary>
        public double CustoMsUltima;

        public Coletor()
        {
            try
            {
                var s = Pdh.PdhOpenQueryW(null, 0, out qCpu);
                // The initial collect primes the rate counter so that the next collect can produce
                // a value. If opening the query or adding the counter fails, the query is closed
                // and the GetSystemTimes fallback is used.
                if (s == 0 && Pdh.PdhAddEnglishCounterW(qCpu, @"\Processor Information(_Total)\% Processor Utility", 0, out cCpu) == 0)
                    Pdh.PdhCollectQueryData(qCpu);
                else
                {
                    Fechar(ref qCpu);
                    cpuPorTempo = true;
                }
            }
            catch { cpuPorTempo = true; }
            if (cpuPorTempo && GetSystemTimes(out var o, out var k, out var u)) { ociosoAnt = o; kernelAnt = k; userAnt = u; }
            try { placa = AcharPlaca(); }
            catch { placa = null; }
            CriarGpu();
        }

        /// <summary>
        /// (Re)cria a query de GPU com os contadores de memória dedicada, compartilhada e de uso 3D.
        /// </summary>
        void CriarGpu()
        {
            // Counter handles belong to their query, so they are zeroed together with it.
            // gpuCriadaEm is set even when there is no adapter or setup fails, which makes Amostra
            // retry after 30 s.
            Fechar(ref qGpu);
            cMemDed = cMemSh = c3d = 0;
            gpuCriadaEm = Environment.TickCount64;
            if (placa is null) return;
            try
            {
                if (Pdh.PdhOpenQueryW(null, 0, out qGpu) != 0) { qGpu = 0; return; }
                // Each counter is optional: a failed add leaves its handle at 0, and Amostra skips
                // it.
                if (Pdh.PdhAddEnglishCounterW(qGpu, @"\GPU Adapter Memory(*)\Dedicated Usage", 0, out cMemDed) != 0) cMemDed = 0;
                if (Pdh.PdhAddEnglishCounterW(qGpu, @"\GPU Adapter Memory(*)\Shared Usage", 0, out cMemSh) != 0) cMemSh = 0;
                if (Pdh.PdhAddEnglishCounterW(qGpu, @"\GPU Engine(*engtype_3D)\Utilization Percentage", 0, out c3d) != 0) c3d = 0;
                Pdh.PdhCollectQueryData(qGpu);
            }
            catch { Fechar(ref qGpu); }
        }

        static Placa? AcharPlaca()
        {
            // Enumerates adapters until EnumAdapters1 fails. Software adapters and the vendor id
            // 0x1414 are skipped.
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            Placa? escolhida = null;
            for (uint i = 0; f.EnumAdapters1(i, out var ad).Success; i++)
            {
                using (ad)
                {
                    var d = ad.Description1;
                    if ((d.Flags & AdapterFlags.Software) != 0 || d.VendorId == 0x1414) continue;
                    // Builds the name fragment PDH uses for the adapter. For example, HighPart 0
                    // and LowPart 0x1A2B give "luid_0x00000000_0x00001A2B", the same shape reLuid
                    // extracts from instance names.
                    var luid = $"luid_0x{(uint)d.Luid.HighPart:X8}_0x{d.Luid.LowPart:X8}";
                    var dedicada = (ulong)d.DedicatedVideoMemory;
                    // Adapters with under 512 MiB (536870912 bytes) of dedicated memory count as
                    // integrated. A 128 MiB adapter is integrated and an 8 GiB adapter is not.
                    var cand = new Placa(d.Description.Trim(), luid, dedicada, (ulong)d.SharedSystemMemory, dedicada < 512UL << 20);
                    // Keeps the adapter with the most dedicated memory. On a tie, the first one
                    // enumerated wins.
                    if (escolhida is null || cand.Dedicada > escolhida.Dedicada) escolhida = cand;
                }
            }
            return escolhida;
        }

        sealed record Placa(string Nome, string Luid, ulong Dedicada, ulong Compartilhada, bool Integrada);

        /// <summary>Uma coleta de CPU, memória e GPU.</summary>
        public object? Amostra()
        {
            var sw = Stopwatch.GetTimestamp();
            double? cpu = null;
            string cpuFonte = cpuPorTempo ? "tempo" : "utility";
            if (!cpuPorTempo)
                try
                {
                    // Only counter status 0 or 1 is accepted. FMT_NOCAP100 lets values above 100
                    // through, and Clamp then limits them.
                    if (Pdh.PdhCollectQueryData(qCpu) == 0 && Pdh.PdhGetFormattedCounterValue(cCpu, Pdh.FMT_DOUBLE | Pdh.FMT_NOCAP100, out _, out var cv) == 0 && cv.CStatus <= 1)
                        cpu = Math.Clamp(cv.Double, 0, 100);
                }
                catch { }
            else
                try
                {
                    if (GetSystemTimes(out var o, out var k, out var u))
                    {
                        // The kernel time from GetSystemTimes includes idle time, so busy time is
                        // kernel + user − idle. For example, idle 600, kernel 800 and user 200
                        // give 100·(1000−600)/1000 = 40.
                        double d = o - ociosoAnt, dt = k - kernelAnt, du = u - userAnt;
                        ociosoAnt = o; kernelAnt = k; userAnt = u;
                        // A zero interval, such as a call right after construction, leaves cpu
                        // null.
                        if (dt + du > 0) cpu = Math.Clamp(100 * (dt + du - d) / (dt + du), 0, 100);
                    }
                }
                catch { }

            object? memoria = null;
            try
            {
                // dwLength has to hold the struct size before the call, as the Win32 API requires.
                var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (GlobalMemoryStatusEx(ref m) && m.ullTotalPhys > 0)
                {
                    var usado = m.ullTotalPhys - m.ullAvailPhys;
                    // For example, 16 GiB total with 6 GiB available gives usadoGB 10, totalGB 16
                    // and pct 62.5.
                    memoria = new { pct = R1(100.0 * usado / m.ullTotalPhys), usadoGB = R1(usado / GB), totalGB = R1(m.ullTotalPhys / GB) };
                }
            }
            catch { }

            object? gpu = null, gpuGeral = null;
            if (placa is not null)
            {
                // A query de GPU é refeita a cada 30 s; na coleta logo depois, o uso 3D repete a leitura anterior.
                var refeita = Environment.TickCount64 - gpuCriadaEm > 30000;
                // If no earlier 3D reading exists, gpuAnt is null and the "gpu" field stays null
                // for that sample.
                if (refeita) CriarGpu();
                try
                {
                    if (qGpu != 0 && Pdh.PdhCollectQueryData(qGpu) == 0)
                    {
                        // Integrada: memória compartilhada; nas demais, a dedicada.
                        var mem = placa.Integrada ? cMemSh : cMemDed;
                        var memTotal = placa.Integrada ? placa.Compartilhada : placa.Dedicada;
                        // Sums every counter instance whose name carries this adapter's LUID. For
                        // example, 2 GiB used out of 8 GiB gives pct 25.
                        var u = mem == 0 ? (double?)null : Pdh.SomaPorLuid(mem, Pdh.FMT_LARGE, placa.Luid);
                        if (u is not null && memTotal > 0)
                            gpu = new { pct = R1(Math.Clamp(100.0 * u.Value / memTotal, 0, 100)), usadoGB = R1(u.Value / GB), totalGB = R1(memTotal / GB), placa = placa.Nome, compartilhada = placa.Integrada };
                        // 3D utilization is summed across all matching engine instances, so the
                        // total can exceed 100 before clamping.
                        var p = c3d == 0 ? (double?)null : Pdh.SomaPorLuid(c3d, Pdh.FMT_DOUBLE | Pdh.FMT_NOCAP100, placa.Luid);
                        if (refeita)
                            gpuGeral = gpuAnt;
                        else if (p is not null)
                            gpuGeral = gpuAnt = new { pct = R1(Math.Clamp(p.Value, 0, 100)), placa = placa.Nome };
                    }
                }
                catch { }
            }

            CustoMsUltima = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            // Each part whose source failed or is missing comes out as null instead of failing the
            // whole sample.
            return new { cpu = cpu is null ? (double?)null : R1(cpu.Value), cpuFonte, ram = memoria, vram = gpu, gpu = gpuGeral };
        }

        /// <summary>
        /// The last 3D reading, reused in the sample taken right after the GPU query is recreated.
        /// </summary>
        object? gpuAnt;

        static double R1(double v) => Math.Round(v, 1);

        /// <summary>
        /// Zeroes the handle after closing, so repeated calls and Dispose are no-ops.
        /// </summary>
        static void Fechar(ref nint q)
        {
            if (q != 0) { try { Pdh.PdhCloseQuery(q); } catch { } q = 0; }
        }

        public void Dispose()
        {
            Fechar(ref qCpu);
            Fechar(ref qGpu);
        }
    }

    // ------------------------------------------------------------------------
    // P/Invoke
    // ------------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Field order and types follow the Win32 MEMORYSTATUSEX layout that GlobalMemoryStatusEx
        /// fills in.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    static class Pdh
    {
        public const uint FMT_DOUBLE = 0x0200, FMT_LARGE = 0x0400, FMT_NOCAP100 = 0x8000;
        /// <summary>
        /// Status returned by the size query when a buffer is needed.
        /// </summary>
        const uint MORE_DATA = 0x800007D2;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] public static extern uint PdhOpenQueryW(string? src, nint user, out nint query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] public static extern uint PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);
        [DllImport("pdh.dll")] public static extern uint PdhCollectQueryData(nint query);
        [DllImport("pdh.dll")] public static extern uint PdhCloseQuery(nint query);
        [DllImport("pdh.dll")] public static extern uint PdhGetFormattedCounterValue(nint counter, uint fmt, out uint type, out Valor value);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhGetFormattedCounterArrayW(nint counter, uint fmt, ref uint bytes, out uint count, nint buffer);

        static readonly Regex reLuid = new("luid_0x[0-9A-Fa-f]{8}_0x[0-9A-Fa-f]{8}", RegexOptions.Compiled);
        /// <summary>
        /// One array entry: a pointer to the instance name followed by the value. Valor keeps its
        /// status at offset 0 and its double/long union at offset 8.
        /// </summary>
        struct Item { public nint Nome; public Valor V; }
        [StructLayout(LayoutKind.Explicit)]
        public struct Valor { [FieldOffset(0)] public uint CStatus; [FieldOffset(8)] public double Double; [FieldOffset(8)] public long Large; }

        /// <summary>Soma os contadores cujo nome traz o LUID da placa.</summary>
        public static double? SomaPorLuid(nint counter, uint fmt, string luid)
        {
            uint bytes = 0, count;
            // A first call with no buffer only reports the required size in bytes.
            var r = PdhGetFormattedCounterArrayW(counter, fmt, ref bytes, out count, 0);
            // Success without a buffer means there are no instances, so the result is 0. Any
            // status other than MORE_DATA gives null.
            if (r != MORE_DATA || bytes == 0) return r == 0 ? 0 : null;
            var buf = Marshal.AllocHGlobal((int)bytes);
            try
            {
                // The name pointers point into buf, so every name is read before the finally block
                // frees it.
                if (PdhGetFormattedCounterArrayW(counter, fmt, ref bytes, out count, buf) != 0) return null;
                double soma = 0;
                int sz = Marshal.SizeOf<Item>();
                for (int i = 0; i < (int)count; i++)
                {
                    var item = Marshal.PtrToStructure<Item>(buf + i * sz);
                    if (item.V.CStatus > 1) continue; // dado inválido
                    var nome = Marshal.PtrToStringUni(item.Nome) ?? "";
                    var m = reLuid.Match(nome);
                    // Only instances whose embedded LUID equals the adapter's, compared
                    // case-insensitively, are added.
                    if (!m.Success || !string.Equals(m.Value, luid, StringComparison.OrdinalIgnoreCase)) continue;
                    // Reads the union member that matches the requested format.
                    soma += (fmt & FMT_LARGE) != 0 ? item.V.Large : item.V.Double;
                }
                return soma;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
    }
}
