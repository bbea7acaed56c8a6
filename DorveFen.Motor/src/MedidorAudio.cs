/*
 * Turns each stereo block into peak and RMS levels in dB for a level meter: the shown peak falls
 * slowly, a held peak stays for 1.5 s, and Json exports all six values. Medir runs once per block
 * with a millisecond clock, and Silencio resets the four live levels to -120.
 */
using System;
using System.Text.Json.Nodes;

namespace DorveFen.Motor;

public sealed class MedidorAudio
{
    public volatile float PicoL = -120, PicoR = -120;        // mostrador (cai 20 dB/s)
    public volatile float RmsL = -120, RmsR = -120;
    float hl, hr; long hAte;                                  // pico segurado (hold 1.5 s)
    public float PicoSeguradoL => Math.Max(hl, PicoL);
    public float PicoSeguradoR => Math.Max(hr, PicoR);

    public void Medir(float[] l, float[] r, int n, long agoraMs)
    {
        float pl = 0, pr = 0; double sl = 0, sr = 0;
        for (int i = 0; i < n; i++)
        {
            float a = l[i], b = r[i];
            pl = Mx.Max(pl, Mx.Abs(a)); pr = Mx.Max(pr, Mx.Abs(b));
            sl += a * a; sr += b * b;
        }
        float dl = (float)Db.DeLin(pl), dr = (float)Db.DeLin(pr);
        // The fall per block assumes 48000 Hz, so a 480-sample block lowers the shown peak by 0.2
        // dB.
        float cai = 20f * n / 48000f;
        PicoL = Math.Max(dl, PicoL - cai); PicoR = Math.Max(dr, PicoR - cai);
        RmsL = (float)Db.DeLin(Math.Sqrt(sl / Math.Max(1, n))); RmsR = (float)Db.DeLin(Math.Sqrt(sr / Math.Max(1, n)));
        // A new peak at or above the held value, or an expired hold, restarts the hold for 1500
        // ms. On expiry the hold restarts from this block's peak.
        if (dl >= hl || dr >= hr || agoraMs > hAte) { hl = Math.Max(dl, agoraMs > hAte ? -120 : hl); hr = Math.Max(dr, agoraMs > hAte ? -120 : hr); hAte = agoraMs + 1500; }
    }

    public void Silencio() => PicoL = PicoR = RmsL = RmsR = -120;

    public JsonObject Json() => new()
    {
        ["picoL"] = Db.R(PicoL), ["picoR"] = Db.R(PicoR),
        ["rmsL"] = Db.R(RmsL), ["rmsR"] = Db.R(RmsR),
        ["seguroL"] = Db.R(PicoSeguradoL), ["seguroR"] = Db.R(PicoSeguradoR)
    };
}
