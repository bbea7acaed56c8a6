namespace DorveFen.Nova.Classic;

/// <summary>Fonte de video das placas classicas: codigo numerico e nome legivel.</summary>
public static class Fontes
{
    /// <summary>
    /// Same codes that Nome names explicitly; a code added to only one place falls back to the
    /// generic name.
    /// </summary>
    public static readonly int[] Codigos =
    [
        16, 17, 18, 19, 20,        // DVI, DVI 1 a 4
        32,                        // HDMI
        48,                        // DisplayPort
        64,                        // SDI
        80, 81, 82,                // Dual DVI
        96, 97, 98, 99,            // HDMI 1.4, HDMI 1.4 (1) a (3)
        161, 162,                  // HDMI 1 e 2
        192,                       // HDBaseT
    ];

    /// <summary>
    /// Never throws: an unlisted code yields "fonte " plus the number, so 33 gives "fonte 33".
    /// </summary>
    public static string Nome(int v) => v switch
    {
        16 => "DVI",
        17 => "DVI 1",
        18 => "DVI 2",
        19 => "DVI 3",
        20 => "DVI 4",
        32 => "HDMI",
        48 => "DisplayPort",
        64 => "SDI",
        80 => "Dual DVI",
        81 => "Dual DVI 1",
        82 => "Dual DVI 2",
        96 => "HDMI 1.4",
        97 => "HDMI 1.4 (1)",
        98 => "HDMI 1.4 (2)",
        99 => "HDMI 1.4 (3)",
        161 => "HDMI 1",
        162 => "HDMI 2",
        192 => "HDBaseT",
        _ => "fonte " + v,
    };
}
