using System.Diagnostics;

namespace DorveFen.Motor;

internal sealed partial class VideoM
{
    /// <summary>
    /// A thread do anel: enche cada slot livre com o próximo quadro tocado (p) — DXV pela DLL nos
    /// buffers do slot, o resto pelo Media Foundation na textura compartilhada do slot. O slot em
    /// decodificação fica tomado (P = -2); se a janela mudou no meio (geração nova), o quadro vai fora.
    /// Sem slot livre ou sem quadro a tocar, espera <c>acorda</c>.
    /// </summary>
    void Decodificar()
    {
        byte[] pacote = [];
        MfGpu? mfgpu = null;
        int qAnterior = -1, genAnterior = -1;
        while (!parar)
        {
            Slot? s = null;
            long p = 0; int q = -1, gen = 0;
            lock (lk)
            {
                foreach (var c in anel)
                    if (!c.Pronto && c.P == -1) { s = c; break; }
                if (s != null)
                {
                    p = proxP; q = Quadro(p); gen = geracao;
                    if (q < 0) s = null;                 // fim do trecho: nada até a janela mudar
                    else { proxP++; s.P = -2; }
                }
            }
            if (s == null) { acorda.WaitOne(100); continue; }
            if (gen != genAnterior) { qAnterior = -1; genAnterior = gen; }
            // The same source frame as the previous one (a one-frame window in a loop): the
            // texture already shows it, so the MF path skips both the decode and the copy.
            bool repete = q == qAnterior;
            bool ok = false;
            long t = Stopwatch.GetTimestamp();
            try
            {
                if (!mf)
                {
                    var am = F.Mov!.Video!.Amostras[q];
                    if (pacote.Length < am.Tam) pacote = new byte[am.Tam];
                    F.Fonte!.Ler(am.Pos, pacote.AsSpan(0, am.Tam));
                    int r;
                    unsafe
                    {
                        fixed (byte* d0 = s.A0, d1 = s.A1)
                            r = DxvLib.Decodificar(pacote.AsSpan(0, am.Tam), F.Lc, F.Ac, d0, t0Bytes, d1, t1Bytes);
                    }
                    if (r < 0) UltimoErro = $"quadro {q}: {DxvLib.Erro(r)}";
                    else ok = true;
                }
                else if (repete) ok = true;
                else
                {
                    mfgpu ??= MfGpu.Compartilhado();
                    decMf ??= new DecodVideoMf(F, mfgpu);
                    s.Mf ??= new SlotMf(mfgpu, MfGpu.DeviceMotor ?? throw new InvalidOperationException("o motor está sem placa de vídeo"), F.W, F.H);
                    ok = decMf.Ler(q, s.Mf);
                    if (!ok) UltimoErro = $"quadro {q}: " + (decMf.UltimoErro != "" ? decMf.UltimoErro : "o Media Foundation não entregou");
                }
            }
            catch (Exception e) { UltimoErro = $"quadro {q}: {e.Message}"; }
            double ms = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
            lock (lk)
            {
                if (ok && gen == geracao)
                {
                    s.P = p; s.Quadro = q; s.Repete = repete; s.Pronto = true;
                    Decodificados++;
                    DecMsSoma += ms;
                    if (ms > DecMsMax) DecMsMax = ms;
                }
                else { s.P = -1; s.Pronto = false; }
            }
            if (ok) qAnterior = q;
            else
            {
                // A failed frame is skipped; the short wait keeps a broken file from spinning the
                // thread through the whole clip.
                if (gen == geracao) ErrosDec++;
                acorda.WaitOne(10);
            }
        }
    }
}
