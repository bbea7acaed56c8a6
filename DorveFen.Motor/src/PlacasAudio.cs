/*
 * Plays audio to a Windows sound device through WASAPI and turns device notifications into simple
 * events. FluxoPlaca starts its own high-priority thread in the constructor; that thread opens the
 * device through the IAbridorPlaca, picks a format (the mix format when shared, the first accepted
 * candidate when exclusive), initializes, primes the buffer with silence, starts, then loops on
 * the device event, writing the block from Montar into the device buffer through Escrever. The
 * thread and an outside Abandonar call race on `fase`, and only the winner publishes state; the
 * loser logs and discards. Callers block on Esperar until `aberto` is set. AvisosPlacas forwards
 * device callbacks to Mudou as a kind and a device id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static DorveFen.Motor.Wasapi;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using ID3D11RenderTargetView = Vortice.Direct3D11.ID3D11RenderTargetView;
using ID3D11ShaderResourceView = Vortice.Direct3D11.ID3D11ShaderResourceView;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace DorveFen.Motor;

// Saída numa placa: uma thread por dispositivo, acordada pelo evento da placa. No modo exclusivo o buffer inteiro é
// preenchido a cada ciclo; no compartilhado, só o que o `GetCurrentPadding` deixa livre. O prazo de cada bloco vem do
// relógio da placa (`GetPosition`) quando ele existe, senão do `GetCurrentPadding`.
public sealed class FluxoPlaca : Fluxo
{
    private const int AUDCLNT_SHAREMODE_EXCLUSIVE = 1;
    private const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    private const uint AUDCLNT_STREAMFLAGS_NOPERSIST = 0x00080000;
    private const uint AUDCLNT_BUFFERFLAGS_SILENT = 2;
    private const int AUDCLNT_E_UNSUPPORTED_FORMAT = unchecked((int)0x88890008);
    /// <summary>
    /// Returned by the exclusive Initialize when the requested duration does not fit the driver's
    /// alignment; Rodar then retries with a duration derived from GetBufferSize.
    /// </summary>
    private const int AUDCLNT_E_BUFFER_SIZE_NOT_ALIGNED = unchecked((int)0x88890019);

    private readonly IAbridorPlaca abridor;

    /// <summary>
    /// True for an abandoned attempt whose thread ThreadViva still reports as running, that is, one
    /// still stuck in a driver call.
    /// </summary>
    public bool Presa => Abandonado && ThreadViva;

    /// <summary>
    /// Set once the outcome is known, and again in Rodar's finally, so Esperar returns as soon as
    /// the thread ends.
    /// </summary>
    private readonly ManualResetEventSlim aberto = new(false);
    /// <summary>
    /// Leaves 0 only once: to 1 when the thread publishes a result, to 2 in Largar; whichever
    /// CompareExchange fails has lost.
    /// </summary>
    private int fase;  // 0 em curso, 1 no pé, 2 abandonada: CompareExchange decide quem fala
    public long DesdeMs, PrazoMs;
    public int Tentativa;
    /// <summary>
    /// Probe mode: the thread stops before Start, after Initialize when shared or after
    /// IsFormatSupported when exclusive, and sets Respondeu.
    /// </summary>
    public readonly bool Prova;
    public volatile bool Respondeu;

    [DllImport("kernel32.dll")] private static extern IntPtr CreateEventW(IntPtr a, bool manual, bool ini, IntPtr nome);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("avrt.dll", CharSet = CharSet.Unicode)] private static extern IntPtr AvSetMmThreadCharacteristicsW(string task, ref uint index);
    [DllImport("avrt.dll")] private static extern bool AvRevertMmThreadCharacteristics(IntPtr h);

    public FluxoPlaca(Mixer m, string dispId, string modo, int bufferMs, IAbridorPlaca? abridor = null, bool prova = false) : base(m)
    {
        DispId = dispId;
        // O modo fixa na criação.
        Modo = modo == "exclusivo" ? "exclusivo" : "compartilhado";
        // 3 ms é a borda do Initialize no modo exclusivo; 200 é o teto.
        BufferMs = Math.Clamp(bufferMs, 3, 200);
        this.abridor = abridor ?? AbridorWasapi.Instancia;
        Prova = prova;
        // Rodar reads DispId, Modo, BufferMs, abridor and Prova, so they are all assigned before
        // Start.
        th = new Thread(Rodar) { IsBackground = true, Name = "áudio: placa", Priority = System.Threading.ThreadPriority.Highest };
        th.Start();
    }

    public bool Esperar(int ms) => aberto.Wait(ms);

    // Abandono e o "no pé" decidem sozinhos: o primeiro a largar a fase ganha, o outro recua. A thread abandonada vê
    // `Abandonado` depois do driver responder e se descarta; a ocupação morre sozinha.
    private bool Largar()
    {
        if (Interlocked.CompareExchange(ref fase, 2, 0) != 0) return false;
        Abandonado = true;
        parar = true;
        leitores = Array.Empty<LeitorSaida>();
        return true;
    }

    public bool Abandonar(string codigo, string texto)
    {
        // Returns false without touching Codigo or Erro when the thread already published (fase 1)
        // or the stream was already abandoned.
        if (!Largar()) return false;
        Codigo = codigo;
        Erro = texto;
        Estado = "erro";
        aberto.Set();
        Log.E($"áudio: placa {(Nome == "" ? DispId : Nome)} ({DispId}, {Modo}): {texto} " +
              $"[{codigo}: sem resposta em {PrazoMs / 1000.0:0.#} s, tentativa {Tentativa + 1}; a thread presa fica abandonada e a placa é reaberta com um cliente novo]");
        return true;
    }

    public override void Dispose()
    {
        parar = true;
        // If the opening thread has not published yet, it is abandoned here and base.Dispose is
        // skipped; the thread releases its own resources in finally. Only a published stream (fase
        // 1) reaches base.Dispose.
        if (Abandonado || Largar())
        {
            if (Estado == "abrindo") Estado = "fechada";
            return;
        }
        base.Dispose();
    }

    // Texto honesto do Windows quando o formato não dá — o que o dispositivo oferece, ou a orientação certa (modo errado etc.).
    private void Falhar(int hr, string onde)
    {
        var (c, t) = Wasapi.Explicar(hr, Modo == "exclusivo");
        // While playing, fase is already 1, so this returns 1 and the error is still recorded;
        // only an abandoned attempt (2) is discarded.
        if (Interlocked.CompareExchange(ref fase, 1, 0) == 2)
        {
            Log.E($"áudio: placa {DispId} (tentativa abandonada): {onde}: {t} (0x{hr:x8}) — descartado");
            return;
        }
        Codigo = c; Erro = t; Estado = "erro";
        Log.E($"áudio: placa {Nome} ({DispId}, {Modo}): {onde}: {t} (0x{hr:x8})");
    }

    private unsafe void Rodar()
    {
        uint idx = 0;
        // Pro Audio: prioridade de agendamento da thread.
        var tarefa = IntPtr.Zero;
        // If this fails, tarefa stays zero and no revert is attempted in finally.
        try { tarefa = AvSetMmThreadCharacteristicsW("Pro Audio", ref idx); } catch { }
        IPlacaDispositivo? disp = null;
        IAudioClient? cli = null;
        IAudioRenderClient? render = null;
        IAudioClock? clock = null;
        // Auto-reset, initially unsignaled; the device signals it once SetEventHandle is called.
        var ev = CreateEventW(IntPtr.Zero, false, false, IntPtr.Zero);
        var fmtP = IntPtr.Zero;
        bool abriu = false;   // já abriu: uma exceção depois disso derruba o fluxo (Caiu)
        bool tocando = false;
        try
        {
            disp = abridor.Dispositivo(DispId, out int hr);
            if (disp == null) { Falhar(hr, "abrir"); return; }
            Nome = disp.Nome ?? DispId;
            if (Prova && !disp.Ativa) { Falhar(unchecked((int)0x80070490), "prova"); return; }  // mmdevice: NOT_FOUND (desconectada pra valer)
            cli = disp.Ativar();

            Formato fmt;
            if (Modo != "exclusivo")
            {
                hr = cli.GetMixFormat(out fmtP);
                if (hr < 0) { Falhar(hr, "formato"); return; }
                fmt = Formato.De(fmtP);
                // Duration is in 100 ns units: BufferMs 10 gives 100000.
                hr = cli.Initialize(0, AUDCLNT_STREAMFLAGS_EVENTCALLBACK | AUDCLNT_STREAMFLAGS_NOPERSIST, (long)(BufferMs * 10_000.0), 0, fmtP, IntPtr.Zero);
                // Each blocking driver call is followed by this check: an attempt abandoned
                // meanwhile returns without publishing, and finally releases what was opened.
                if (Abandonado) return;
                if (hr < 0) { Falhar(hr, "iniciar"); return; }
            }
            else
            {
                hr = EscolherExclusivo(cli, out fmt, out fmtP);
                if (Abandonado) return;
                if (hr != 0) { Falhar(hr, Prova ? "prova (formato exclusivo)" : "formato exclusivo"); return; }
                if (Prova)  // a placa só precisa responder sem falhar
                {
                    if (Interlocked.CompareExchange(ref fase, 1, 0) != 0) return;
                    Respondeu = true; Estado = "ok";
                    aberto.Set();
                    Log.E($"áudio: placa {Nome} ({DispId}, exclusivo): respondeu à prova (estado + IsFormatSupported {fmt.Nome}, sem Initialize nem Start)");
                    return;
                }
                hr = cli.GetDevicePeriod(out var per, out var min);
                // Device period capped by BufferMs, floored by the minimum. With per 100000, min
                // 30000: BufferMs 5 gives 50000, and BufferMs 20 gives 100000.
                var alvo = Math.Max(min, Math.Min((long)(10_000.0 * BufferMs), Math.Max(per, min)));
                hr = cli.Initialize(AUDCLNT_SHAREMODE_EXCLUSIVE, AUDCLNT_STREAMFLAGS_EVENTCALLBACK, alvo, alvo, fmtP, IntPtr.Zero);
                if (Abandonado) return;
                if (hr == AUDCLNT_E_BUFFER_SIZE_NOT_ALIGNED)  // alinha pelo número do driver
                {
                    cli.GetBufferSize(out var n);
                    // Buffer frames to 100 ns units, rounded: 441 frames at 44100 Hz gives 100000
                    // (10 ms). Initialize is then retried on a freshly activated client instead of
                    // the one it already failed on.
                    alvo = (long)(10_000_000.0 * n / fmt.Taxa + 0.5);
                    Soltar(cli);
                    cli = null;
                    cli = disp.Ativar();
                    hr = cli.Initialize(AUDCLNT_SHAREMODE_EXCLUSIVE, AUDCLNT_STREAMFLAGS_EVENTCALLBACK, alvo, alvo, fmtP, IntPtr.Zero);
                    if (Abandonado) return;
                }
                if (hr < 0) { Falhar(hr, "iniciar exclusivo"); return; }
            }

            // Shared probe: Initialize succeeded, so the device answered; it is released in
            // finally without Start.
            if (Prova)
            {
                if (Interlocked.CompareExchange(ref fase, 1, 0) != 0) return;
                Respondeu = true; Estado = "ok";
                aberto.Set();
                Log.E($"áudio: placa {Nome} ({DispId}, {Modo}): respondeu à prova (estado + Initialize, sem Start)");
                return;
            }

            cli.GetBufferSize(out var cap);
            cli.GetStreamLatency(out var lat);
            // Stream latency plus one full buffer: lat 100000 and cap 480 at 48000 Hz give 10 + 10
            // = 20 ms.
            var latMs = lat / 10_000.0 + cap * 1000.0 / fmt.Taxa;
            var bufMs = cap * 1000.0 / fmt.Taxa;

            cli.SetEventHandle(ev);
            var gid = typeof(IAudioRenderClient).GUID;
            if (cli.GetService(ref gid, out var obj) < 0) { Falhar(-1, "render"); return; }
            render = (IAudioRenderClient)obj;
            double taxaClock = 0;
            var cgid = typeof(IAudioClock).GUID;
            if (cli.GetService(ref cgid, out var cobj) >= 0)
            {
                clock = (IAudioClock)cobj;
                clock.GetFrequency(out var f);
                taxaClock = f;
            }
            // The whole buffer is filled with silence before Start, so `enviado`, the running
            // count of frames handed to the device, begins at cap.
            if (render.GetBuffer(cap, out _) >= 0) render.ReleaseBuffer(cap, AUDCLNT_BUFFERFLAGS_SILENT);
            long enviado = cap;

            // Set before Start so finally calls Stop even if Start throws or the attempt is
            // abandoned right after.
            tocando = true;
            hr = cli.Start();
            if (Abandonado) return;   // abandonada durante o Start: não toca
            if (hr < 0) { Falhar(hr, "tocar"); return; }
            // Losing here means Abandonar won during opening; the stream played briefly and
            // finally stops and releases it.
            if (Interlocked.CompareExchange(ref fase, 1, 0) != 0)
            {
                Log.E($"áudio: placa {Nome} ({DispId}): abriu depois do timeout (tentativa abandonada) — descartado");
                return;
            }
            Canais = fmt.Canais; Taxa = fmt.Taxa; FormatoNome = fmt.Nome;
            LatenciaMs = latMs; BufferMs = bufMs;
            foreach (var l in leitores) l.TaxaPlaca(Taxa);
            Estado = "ok"; Erro = ""; Codigo = "";
            abriu = true;
            aberto.Set();
            Log.E($"áudio: placa {Nome} aberta ({Modo}, {FormatoNome}, buffer {BufferMs:0.0} ms, latência {LatenciaMs:0.0} ms)");

            // Sized for a full buffer; it grows only if a larger request appears.
            var mix = new float[(long)cap * Canais];
            double freq = Stopwatch.Frequency;
            while (!parar)
            {
                // The 200 ms timeout lets `parar` be rechecked even when the device never signals.
                WaitForSingleObject(ev, 200);
                if (parar) break;
                var cpu0 = CpuDaThreadMs(); var t0 = Stopwatch.GetTimestamp(); var cy0 = CiclosThread();
                // Quanto cabe agora: no compartilhado, o que o padding deixa livre; no exclusivo, o buffer inteiro.
                uint livre;
                double prazo;
                if (Modo != "exclusivo")
                {
                    hr = cli.GetCurrentPadding(out var usado);
                    if (hr < 0) { Falhar(hr, "tocando"); break; }
                    livre = cap - usado;
                    // Padding 0 means the device drained everything queued, which is counted as an
                    // underrun.
                    if (usado == 0) Subexecucoes++;
                }
                else livre = cap;
                // Nothing fits, so the cycle is skipped along with its statistics.
                if (livre == 0) continue;
                if (clock != null && taxaClock > 0 && clock.GetPosition(out var pos, out var pfreq) >= 0 && pfreq > 0)
                {
                    // Frames played so far per the device clock. In exclusive mode, having played
                    // everything sent counts as an underrun.
                    var quadros = pos * (double)Taxa / taxaClock;
                    if (Modo == "exclusivo" && quadros >= enviado) Subexecucoes++;
                    // The clock's performance-counter reading (100 ns units) converted to
                    // Stopwatch ticks, plus the time to play what is still queued; 480 queued
                    // frames at 48000 Hz put the deadline 10 ms after that reading.
                    prazo = pfreq / 10_000_000.0 * freq + (enviado - quadros) / Taxa * freq;
                }
                else
                {
                    cli.GetCurrentPadding(out var usado);
                    // Without a usable clock: now plus the duration of the frames still queued.
                    prazo = Stopwatch.GetTimestamp() + (double)usado / Taxa * freq;
                }
                hr = render.GetBuffer(livre, out var ptr);
                if (hr < 0) { Falhar(hr, "tocando"); break; }
                if (mix.Length < (long)livre * Canais) mix = new float[(long)livre * Canais];
                Montar(prazo, (int)livre, mix);
                Escrever(ptr, mix, (int)livre, fmt);
                render.ReleaseBuffer(livre, 0);
                enviado += livre;
                Ciclos++;
                // Underruns is recomputed as the sum of all readers' Faltas, only when some reader
                // reports any.
                foreach (var l in leitores) if (l.Faltas > 0) { Underruns = leitores.Sum(y => y.Faltas); break; }
                CpuMs += CpuDaThreadMs() - cpu0; OcupadoMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / freq; CiclosCpu += CiclosThread() - cy0;
            }
            // The loop reaches here in "erro" only through a break after Falhar; a plain stop by
            // `parar` does not raise Caiu.
            if (Estado == "erro") Caiu?.Invoke(this);
        }
        catch (Exception e)
        {
            // An abandoned attempt only logs. Otherwise the error is recorded, and Caiu fires only
            // if the stream had already opened.
            if (Interlocked.CompareExchange(ref fase, 1, 0) == 2) Log.E($"áudio: placa {DispId} (tentativa abandonada): {e.Message} — descartado");
            else { Codigo = "erro"; Erro = e.Message; Estado = "erro"; Log.E($"áudio: placa {DispId}: {e.Message}"); if (abriu) Caiu?.Invoke(this); }
        }
        finally
        {
            aberto.Set();
            // Stop só se o Start foi mandado; sem Start não há o que parar.
            try { if (tocando) cli?.Stop(); } catch { }
            // Released in reverse order of acquisition: clock and render before the client they
            // came from.
            foreach (object? o in new object?[] { clock, render, cli }) Soltar(o);
            try { disp?.Dispose(); } catch { }
            if (fmtP != IntPtr.Zero)
            {
                // The exclusive format came from Formato.Alocar and is freed with FreeHGlobal, as
                // in EscolherExclusivo; the shared one came from GetMixFormat.
                if (Modo == "exclusivo") Marshal.FreeHGlobal(fmtP);
                else Marshal.FreeCoTaskMem(fmtP);
            }
            CloseHandle(ev);
            if (tarefa != IntPtr.Zero) { try { AvRevertMmThreadCharacteristics(tarefa); } catch { } }
            // An error state is kept so it stays visible; an abandoned stream keeps what Abandonar
            // wrote.
            if (!Abandonado && Estado != "erro") Estado = "fechada";
        }
    }

    // Primeiro formato que a placa aceita no exclusivo: canais do mix; taxas 48 kHz, a do mix, 44,1 e 96 kHz;
    // float 32, 24 em 32, 24 e 16 bits.
    private static int EscolherExclusivo(IAudioClient cli, out Formato f, out IntPtr fmtP)
    {
        f = default; fmtP = IntPtr.Zero;
        int hr = cli.GetMixFormat(out var px);
        if (hr < 0) return hr;
        var fonte = Formato.De(px);
        Marshal.FreeCoTaskMem(px);
        List<Formato> cand = new();
        // Distinct drops the mix rate when it repeats 48000 or 44100, so a 48 kHz mix yields 3
        // rates × 4 = 12 candidates, tried in this order.
        foreach (var taxa in ((int[])[48000, fonte.Taxa, 44100, 96000]).Distinct())
        {
            cand.Add(new(fonte.Canais, taxa, 32, 32, true, fonte.Mascara));
            cand.Add(new(fonte.Canais, taxa, 32, 24, false, fonte.Mascara));
            cand.Add(new(fonte.Canais, taxa, 24, 24, false, fonte.Mascara));
            cand.Add(new(fonte.Canais, taxa, 16, 16, false, fonte.Mascara));
        }
        foreach (var c in cand)
        {
            var p = c.Alocar();
            hr = cli.IsFormatSupported(AUDCLNT_SHAREMODE_EXCLUSIVE, p, out var maisProximo);
            // On success, ownership of `p` passes to the caller through fmtP.
            if (hr == 0) { f = c; fmtP = p; return 0; }
            if (maisProximo != IntPtr.Zero) Marshal.FreeCoTaskMem(maisProximo);
            // A rejected candidate and any suggested format are both freed before the next try.
            Marshal.FreeHGlobal(p);
        }
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    }

    private static unsafe void Escrever(IntPtr buf, float[] src, int n, Formato f)
    {
        int total = n * f.Canais;
        // Float output takes the mixed samples unchanged.
        if (f.Float) { Marshal.Copy(src, 0, buf, total); return; }
        if (f.Bits == 16)
        {
            var p = (short*)buf;
            // 1.0 maps to 32767 and -1.0 to -32767; values outside the range are clamped.
            for (int i = 0; i < total; i++) p[i] = (short)Math.Clamp((int)Math.Round(src[i] * 32767f), -32768, 32767);
        }
        else if (f.Bits == 24)  // três bytes por amostra, little-endian
        {
            var p = (byte*)buf;
            for (int i = 0; i < total; i++)
            {
                int v = (int)Math.Clamp(Math.Round(src[i] * 8388607.0), -8388608.0, 8388607.0);
                // The low three bytes of the integer are stored, so -1 becomes FF FF FF.
                p[i * 3] = (byte)v; p[i * 3 + 1] = (byte)(v >> 8); p[i * 3 + 2] = (byte)(v >> 16);
            }
        }
        else
        {
            var p = (int*)buf;
            int mascara = f.BitsValidos == 24 ? unchecked((int)0xFFFFFF00) : -1;  // 24 em 32: o driver lê os de cima
            // 1.0 maps to 2147483520 (0x7FFFFF80); for 24 valid bits the mask clears the low byte,
            // giving 0x7FFFFF00.
            for (int i = 0; i < total; i++) p[i] = (int)Math.Clamp(Math.Round(src[i] * 2147483520.0), -2147483648.0, 2147483647.0) & mascara;
        }
    }
}

// Avisos do Windows sobre as placas: ligada, desligada e troca da placa padrão de saída.
[ComVisible(true)]
public sealed class AvisosPlacas : IMMNotificationClient
{
    /// <summary>
    /// Receives the kind ("ligada", "desligada" or "padrao") and the device id.
    /// </summary>
    public Action<string, string>? Mudou;

    /// <summary>
    /// Only state 1 (active) counts as connected; any other state is reported as disconnected.
    /// </summary>
    public void OnDeviceStateChanged(string id, int state) => Mudou?.Invoke(state == 1 ? "ligada" : "desligada", id);

    public void OnDeviceAdded(string id) => Mudou?.Invoke("ligada", id);

    public void OnDeviceRemoved(string id) => Mudou?.Invoke("desligada", id);

    public void OnDefaultDeviceChanged(int flow, int role, string id)
    {
        // A null id is passed on as "".
        if (flow == 0 && role == 1) Mudou?.Invoke("padrao", id ?? "");  // saída, multimídia
    }

    /// <summary>
    /// Property changes are ignored.
    /// </summary>
    public void OnPropertyValueChanged(string id, PROPERTYKEY key) { }
}
