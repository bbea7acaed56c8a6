using System;
using System.Threading;

namespace DorveFen.Motor;

// Lê o anel de uma saída do mixer no prazo da placa: o quadro que toca no prazo vem do relógio
// (Qpc0 + N/48000) menos o atraso da saída, reamostrado pelo sinc para a taxa da placa e posto nos
// canais da placa (mono, estéreo a partir de Inicio, ou livre pelos mapas).
public sealed class LeitorSaida(Mixer mix, string id)
{
    public readonly string Id = id;
    /// <summary>Leituras em que o anel ainda não tinha o trecho pedido (tocou silêncio no lugar).</summary>
    public long Faltas;
    private int taxa = Mixer.Taxa;
    private NucleoSinc nuc = NucleoSinc.Para(1);

    /// <summary>Taxa da placa: o núcleo do corte certo sai do cache aqui, fora do laço do áudio.</summary>
    public void TaxaPlaca(int t)
    {
        nuc = NucleoSinc.Para(Mixer.Taxa / (double)t);
        taxa = t;
    }

    public void Ler(double prazo, int frames, float[] buf, int canais, int taxaPlaca)
    {
        if (taxaPlaca != taxa) TaxaPlaca(taxaPlaca);
        var s = mix.SaidaDe(Id);
        if (s == null) return;
        var c = s.Cfg;
        double passo = Mixer.Taxa / (double)taxa;
        double pos = (prazo - mix.Qpc0) * Mixer.Taxa / mix.Freq - c.AtrasoMs * Mixer.Taxa / 1000.0;
        long fim = Volatile.Read(ref s.NFim);
        const int meio = NucleoSinc.Pontos / 2;
        int modo = c.Canais == "mono" ? 0 : c.Canais == "livre" ? 2 : 1, j0 = c.Inicio - 1;
        bool falta = false;
        for (int i = 0; i < frames; i++)
        {
            double p = pos + i * passo;
            long k = (long)Math.Floor(p);
            float l = 0, r = 0;
            // Os 16 pontos do sinc (k-7..k+8) precisam estar escritos e ainda no anel.
            if (k + meio < fim && k - meio >= fim - Mixer.Anel) nuc.Ler(s.AL, s.AR, Mixer.Mascara, p, out l, out r);
            else falta = true;
            int b = i * canais;
            if (modo == 0) { if (j0 < canais) buf[b + j0] += 0.5f * (l + r); }
            else if (modo == 1) { if (j0 < canais) buf[b + j0] += l; if (j0 + 1 < canais) buf[b + j0 + 1] += r; }
            else
            {
                foreach (var m in c.MapaL) if (m <= canais) buf[b + m - 1] += l;
                foreach (var m in c.MapaR) if (m <= canais) buf[b + m - 1] += r;
            }
        }
        if (falta) Faltas++;
    }
}
