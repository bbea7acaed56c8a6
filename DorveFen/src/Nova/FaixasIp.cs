using System.Net;
using System.Net.Sockets;

namespace DorveFen.Nova;

/// <summary>
/// Faixa da rede de cada placa, e se duas placas estão na mesma.
/// A faixa é derivada do IP e do prefixo da máscara de cada placa.
/// </summary>
public static class FaixasIp
{
    public readonly record struct IpPlaca(string Placa, string Tipo,
        bool Ligada, IPAddress Ip, int Prefixo);

    static uint U(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    /// <summary>
    /// Prefix 0 needs its own case because C# masks the shift count, so shifting by 32 would keep
    /// every bit. Prefix 24 gives 255.255.255.0.
    /// </summary>
    static uint Mascara(int prefixo)
        => prefixo <= 0 ? 0 : uint.MaxValue << (32 - prefixo);

    static bool Conta(IpPlaca x)
        => x.Ligada && x.Tipo != "virtual"
        && x.Ip.AddressFamily == AddressFamily.InterNetwork
        && !x.Ip.ToString().StartsWith("169.254.")
        && x.Prefixo > 0;

    /// <summary>Placa cuja faixa já contém este IP, exceto a própria.</summary>
    public static (string Placa, string Ip)? MesmaFaixa(
        IEnumerable<IpPlaca> ips, string ip, string exceto)
    {
        if (!IPAddress.TryParse(ip, out var x)
            || x.AddressFamily != AddressFamily.InterNetwork) return null;
        foreach (var o in ips.Where(Conta).Where(o => o.Placa != exceto))
            if ((U(o.Ip) & Mascara(o.Prefixo)) == (U(x) & Mascara(o.Prefixo)))
                return (o.Placa, o.Ip.ToString());
        return null;
    }

    /// <summary>Faixas de mais de uma placa, par a par.</summary>
    public static List<(string A, string B, string Faixa)> Repetidas(IEnumerable<IpPlaca> ips)
    {
        var v = ips.Where(Conta).ToList();
        var r = new List<(string A, string B, string Faixa)>();
        for (var i = 0; i < v.Count; i++)
            for (var j = i + 1; j < v.Count; j++)
            {
                if (v[i].Placa == v[j].Placa) continue;
                var p = Math.Min(v[i].Prefixo, v[j].Prefixo);
                var m = Mascara(p);
                if ((U(v[i].Ip) & m) != (U(v[j].Ip) & m)) continue;
                var rede = U(v[i].Ip) & m;
                var faixa = $"{rede >> 24}.{(rede >> 16) & 0xFF}.{(rede >> 8) & 0xFF}.{rede & 0xFF}/{p}";
                // Each range is reported once, by its first pair, so a third card in it adds no
                // row.
                if (!r.Any(x => x.Faixa == faixa)) r.Add((v[i].Placa, v[j].Placa, faixa));
            }
        return r;
    }

    /// <summary>
    /// Rótulo da versão: a partir da revisão 100, mostra a revisão contada
    /// a partir de 01 e o build entre parênteses; fora disso, a versão sem
    /// os metadados.
    /// </summary>
    public static string Rotulo(string versao)
    {
        var semMeta = versao.Split('+')[0];
        var p = semMeta.Split('.');
        return p.Length == 3 && int.TryParse(p[2], out var revisao) && revisao >= 100
            ? $"{p[0]}.{p[1]}.{revisao - 99:00} (build {revisao})" : semMeta;
    }
}
