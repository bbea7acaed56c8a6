using System;
using System.Collections.Generic;
using System.Linq;

namespace DorveFen.Motor;

public sealed class CadeiaDsp
{
    private readonly Biquad[] graf = Enumerable.Range(0, 10).Select(_ => new Biquad()).ToArray();
    private readonly Biquad[] param = Enumerable.Range(0, 6).Select(_ => new Biquad()).ToArray();
    private Biquad[] ativos = Array.Empty<Biquad>();
    public readonly Compressor Comp = new();
    public readonly Gate Gate = new();
    private bool compOn, gateOn;
    private string chave = "";
    public DspCfg Cfg = new();

    public int Filtros => ativos.Length;
    public bool CompOn => compOn;
    public bool GateOn => gateOn;

    /// Reconstrói os coeficientes só se mudou; bypass do comp sai zerando a redução.
    public void Configurar(DspCfg c, double fs)
    {
        // The key is compared first, so a call with unchanged settings keeps every filter's state
        // and the dynamics envelopes exactly as they are.
        var ch = c.Chave();
        if (ch == chave) return;
        chave = ch;
        Cfg = c;
        var lista = new List<Biquad>();
        if (c.EqOn)
        {
            for (int i = 0; i < 10; i++)
                if (Math.Abs(c.Graf[i]) >= 0.05)
                { graf[i].Definir("pico", fs, DspCfg.FreqGraf[i], 1.41, c.Graf[i]); lista.Add(graf[i]); }
            for (int i = 0; i < c.Param.Count && i < 6; i++)
            {
                var p = c.Param[i];
                // Peak and shelf types at under 0.05 dB are flat and are left out. Other types
                // stay in even at zero gain, because their shape does not depend on gain.
                bool nulo = !p.On || (p.Tipo is "pico" or "grave" or "agudo") && Math.Abs(p.Ganho) < 0.05;
                if (nulo) continue;
                param[i].Definir(p.Tipo, fs, p.Freq, p.Q, p.Ganho);
                lista.Add(param[i]);
            }
        }
        // Qualquer filtro NOVO que entrou na cadeia começa limpo.
		foreach (var f in lista) if (!ativos.Contains(f)) f.Zerar();
        // Sections that were already running keep their history, so moving a slider does not reset
        // them mid-signal.
        ativos = lista.ToArray();
        bool comp = c.Comp.On, gate = c.Gate.On;
        Comp.Definir(c.Comp, fs);
        Gate.Definir(c.Gate, fs);
        // zera o ganho-redução ao ativar (evita um "tranco" num sinal já alto);
        // o gate também começa zerado ao ativar
        if (comp && !compOn) Comp.Zerar();
        if (gate && !gateOn) Gate.Zerar();
        compOn = comp; gateOn = gate;
        // While bypassed, the reduction reads as zero, so nothing reports a stale value.
        if (!compOn) Comp.ReducaoDb = 0f;
    }

    public Biquad[] Ativos => ativos;

    /// bloco do audio thread: gate → eq em par → comp
    public void Processar(float[] l, float[] r, int n)
    {
        ProcessarGate(l, r, n);
        ProcessarEq(l, r, n);
        ProcessarComp(l, r, n);
    }

    /// parte do bloco: gate é estéreo e vem ANTES do eq
    public void ProcessarGate(float[] l, float[] r, int n)
    {
        if (gateOn) Gate.Processar(l, r, n);
    }

    /// parte do bloco: comp sempre depois do eq
    public void ProcessarComp(float[] l, float[] r, int n)
    {
        if (compOn) Comp.Processar(l, r, n);
    }

    /// parte do bloco do eq só (seções em par); comp/gate ficam de fora
    public void ProcessarEq(float[] l, float[] r, int n)
    {
        var a = ativos;
        int k = 0;
        // Sections run two at a time through ParBiquad. With an odd count, the last one runs
        // alone.
        for (; k + 1 < a.Length; k += 2) ParBiquad.Processar(a[k], a[k + 1], l, r, n);
        if (k < a.Length) a[k].Processar(l, r, n);
    }

    /// <summary>
    /// The cascade response in dB is the sum of each section's response in dB.
    /// </summary>
    public double RespostaDb(double fs, double f) { double db = 0; foreach (var b in ativos) db += b.RespostaDb(fs, f); return db; }
}
