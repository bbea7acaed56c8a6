using System.Globalization;

namespace DorveFen.Motor;

/// <summary>Decide se a captura segue normal, reduzida ou pausada, pela fluidez
/// da saída do Resolume e pela carga da GPU.</summary>
public static class SaudeSombra
{
    /// <summary>
    /// The messages below hardcode 85% and 95%; they must change together with Pausa and Reduz.
    /// </summary>
    public const double Reduz = 0.95;
    public const double Pausa = 0.85;
    public const double GpuMax = 90;

    /// <summary>Devolve (estado, qps, motivo).</summary>
    public static (string, int, string) Decidir(double hz, double qpsSaida, double gpuPct, int qpsPedido)
    {
        var ci = CultureInfo.InvariantCulture;
        // GPU load is checked first and wins over any frame-rate result.
        if (gpuPct > GpuMax)
            return ("pausada", 0, string.Format(ci, "GPU do sistema em {0:0}% (acima de {1:0}%)", gpuPct, GpuMax));
        // hz ≤ 0 or a negative rate means no measurement, so only the GPU rule applies. At 60 Hz
        // it pauses below 51 and reduces below 57.
        if (hz > 0 && qpsSaida >= 0)
        {
            double razao = qpsSaida / hz;
            if (razao < Pausa)
                return ("pausada", 0, string.Format(ci, "Resolume a {0:0.0} qps, abaixo de 85% de {1:0.##} Hz ({2:0.0})",
                    qpsSaida, hz, hz * Pausa));
            if (razao < Reduz)
                return ("reduzida", Math.Min(1, qpsPedido), string.Format(ci, "Resolume a {0:0.0} qps, abaixo de 95% de {1:0.##} Hz ({2:0.0})",
                    qpsSaida, hz, hz * Reduz));
        }
        return ("normal", Math.Clamp(qpsPedido, 1, 5), "");
    }
}
