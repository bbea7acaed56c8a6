using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace DorveFen;

/// <summary>
/// Quais redes deste computador podem comandar. Rede virtual (Hamachi, ZeroTier, VPN, Hyper-V, vEthernet),
/// conexão PPP e rede grande demais são recusadas, a menos que o operador as libere nesta execução.
/// O endereço que não é de nenhuma rede aceita não é da minha rede.
/// </summary>
public static class OrigemRede
{
  /// <summary>Enumerador das redes. Injetável para o teste — o real lê as interfaces do sistema.</summary>
  public static Func<IReadOnlyList<Placa>> Enumerador { get; set; } = Enumerar;

  /// <summary>Placa sem gateway e cujo nome é de rede só desta máquina — vEthernet, WSL e Hyper-V.</summary>
  private static readonly Regex SoMaquina = new(@"vethernet|wsl|hyper-v", RegexOptions.IgnoreCase | RegexOptions.Compiled);

  /// <summary>Nomes de adaptador que costumam vir marcados como físicos e não são.</summary>
  private static readonly string[] Virtuais =
  {
    "hamachi", "zerotier", "vpn", "virtual", "vmware", "vbox", "hyper-v", "vethernet",
    "tap-", "tap ", "wireguard", "tailscale", "openvpn", "npcap", "docker", "wsl", "radmin",
    "anyconnect", "nordlynx", "pseudo",
  };

  /// <summary>
  /// Chaves das redes que o operador confirmou na entrada, Id|rede. Fica na memória e só vale nesta execução.
  /// </summary>
  private static readonly ConcurrentDictionary<string, byte> liberadasPeloOperador = new();

  private static readonly object trava = new();
  private static IReadOnlyList<Placa> cache = Array.Empty<Placa>();
  private static long cacheEm;
  private static bool lido;

  /// <summary>Relógio do cache. Injetável para o teste não depender do tempo real.</summary>
  public static Func<long> Relogio { get; set; } = () => Environment.TickCount64;

  /// <summary>O nome do adaptador é de um adaptador virtual conhecido?</summary>
  public static bool NomeVirtual(string? texto)
  {
    if (string.IsNullOrEmpty(texto)) return false;
    return Virtuais.Any(c => texto.Contains(c, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>MAC vazio ou zerado.</summary>
  public static bool SemMac(string? mac) => string.IsNullOrWhiteSpace(mac) || mac.All(c => c is '0' or '-' or ':' or ' ');

  /// <summary>O MAC administrado localmente tem o segundo bit do primeiro byte aceso.</summary>
  public static bool MacAdministradoLocalmente(string? mac)
  {
    if (SemMac(mac)) return false;
    // For "02-00-4C-..." the first byte is 0x02, and 0x02 & 0b10 is not zero, so the address is
    // locally administered.
    var primeiro = new string(mac!.Where(Uri.IsHexDigit).Take(2).ToArray());
    return primeiro.Length == 2 && (Convert.ToInt32(primeiro, 16) & 0b10) != 0;
  }

  /// <summary>Chave estável de uma rede: a placa e a sub-rede dela.</summary>
  public static string Chave(Placa p) => $"{p.Id}|{SubRede(p.Ip, p.Mascara)}";

  /// <summary>O que esta placa é e por que a rede dela é ou não aceita.</summary>
  public static Classe Classificar(Placa p, ISet<string>? liberadas = null)
  {
    var motivos = new List<string>();
    var prefixo = Prefixo(p.Mascara);
    var grande = prefixo < 16;
    // Machine-only networks skip every virtual test, so they are never marked virtual and are
    // accepted unless the network is too large.
    var so = !p.TemGateway && SoMaquina.IsMatch(p.Nome + " " + p.Descricao);
    var virtualizada = false;
    if (!so)
    {
      if (p.Virtual) { virtualizada = true; motivos.Add("marcada como virtual"); }
      if (NomeVirtual(p.Nome + " " + p.Descricao)) { virtualizada = true; motivos.Add($"nome de adaptador virtual ({(p.Nome.Length > 0 ? p.Nome : p.Descricao)})"); }
      if (MacAdministradoLocalmente(p.Mac)) { virtualizada = true; motivos.Add("MAC administrado localmente (adaptador de software)"); }
      if (SemMac(p.Mac)) { virtualizada = true; motivos.Add("sem endereço MAC"); }
      if (string.Equals(p.Tipo, "Ppp", StringComparison.OrdinalIgnoreCase)) { virtualizada = true; motivos.Add("conexão PPP (VPN/discada)"); }
    }
    else motivos.Add("rede só desta máquina (vEthernet/WSL/Hyper-V sem gateway)");
    if (grande) motivos.Add($"rede grande demais (prefixo /{prefixo}, menor que /16)");
    // Release needs a non-empty Id, and the key includes the subnet, so a release stops matching
    // when the card's subnet changes.
    var liberada = liberadas is not null && p.Id.Length > 0 && liberadas.Contains(Chave(p));
    var ruim = virtualizada | grande;
    // Operator release overrides both the virtual and the too-large refusal. Aviso stays true, so
    // a released network still carries its warning.
    return new(virtualizada, grande, so, liberada, Aceita: !ruim | liberada, Aviso: ruim, Motivos: motivos);
  }

  /// <summary>
  /// Este endereço está na sub-rede de uma destas placas? O endereço de loopback sempre está.
  /// </summary>
  public static bool NaMesmaSubrede(IPAddress origem, IEnumerable<Placa> placas)
  {
    if (origem is null) return false;
    if (origem.IsIPv4MappedToIPv6) origem = origem.MapToIPv4();
    // Loopback is accepted even when no card is listed.
    if (IPAddress.IsLoopback(origem)) return true;
    if (origem.AddressFamily != AddressFamily.InterNetwork) return false;
    var bo = origem.GetAddressBytes();
    foreach (var p in placas)
    {
      if (p.Ip.AddressFamily != AddressFamily.InterNetwork || p.Mascara.AddressFamily != AddressFamily.InterNetwork) continue;
      var bi = p.Ip.GetAddressBytes();
      var bm = p.Mascara.GetAddressBytes();
      var igual = true;
      for (var i = 0; i < 4 && igual; i++)
        igual = (bi[i] & bm[i]) == (bo[i] & bm[i]);
      if (igual) return true;
    }
    return false;
  }

  public static int Prefixo(IPAddress mascara)
  {
    var bits = 0;
    foreach (var b in mascara.GetAddressBytes())
      for (var i = 7; i >= 0; i--)
      {
        if ((b & (1 << i)) == 0) return bits;
        bits++;
      }
    return bits;
  }

  public static string SubRede(IPAddress ip, IPAddress mascara)
  {
    var bi = ip.GetAddressBytes();
    var bm = mascara.GetAddressBytes();
    return new IPAddress(new[] { (byte)(bi[0] & bm[0]), (byte)(bi[1] & bm[1]), (byte)(bi[2] & bm[2]), (byte)(bi[3] & bm[3]) }) + "/" + Prefixo(mascara);
  }

  public static IReadOnlyList<RedeAceita> Descrever(IEnumerable<Placa>? placas = null, ISet<string>? liberadas = null)
  {
    return (placas ?? Placas()).Select(p =>
    {
      var c = Classificar(p, liberadas ?? Liberadas);
      // An empty Id gives an empty key, which matches Classificar, where a card without an Id can
      // never be released.
      return new RedeAceita(p.Id, p.Id.Length > 0 ? Chave(p) : "", string.IsNullOrEmpty(p.Nome) ? p.Ip.ToString() : p.Nome,
        p.Ip.ToString(), SubRede(p.Ip, p.Mascara), Prefixo(p.Mascara), c.Virtual, c.Grande, c.Aviso, c.Aceita, c.Liberada, c.SoDaMaquina, c.Motivos);
    }).ToList();
  }

  public static IPAddress Mascara(int prefixo)
  {
    prefixo = Math.Clamp(prefixo, 0, 32);
    // The prefix 0 case is handled separately because C# masks an int shift count to five bits, so
    // -1 << 32 would give all ones instead of zero. Subtraction binds tighter than the shift, so
    // for /24 this is -1 << 8, which is 0xFFFFFF00, or 255.255.255.0.
    var m = (uint)(prefixo == 0 ? 0 : -1 << 32 - prefixo);
    return new IPAddress(new[] { (byte)(m >> 24), (byte)(m >> 16), (byte)(m >> 8), (byte)m });
  }

  /// <summary>As redes que o operador confirmou nesta execução.</summary>
  public static ISet<string> Liberadas => new HashSet<string>(liberadasPeloOperador.Keys);

  /// <summary>Substitui as redes liberadas. Chaves vazias, longas demais ou sem '|' são ignoradas e entram no máximo 32; é memória só, nada fica gravado.</summary>
  public static void DefinirLiberadas(IEnumerable<string> chaves)
  {
    liberadasPeloOperador.Clear();
    // IndexOf('|') > 0 also refuses keys that start with '|', which are keys with an empty Id.
    foreach (var chave in (chaves ?? Array.Empty<string>()).Where(x => !string.IsNullOrEmpty(x) && x.Length <= 200 && x.IndexOf('|') > 0).Take(32))
      liberadasPeloOperador[chave] = 1;
  }

  /// <summary>As placas do sistema. A lista é cacheada e lida de novo quando passa de 5 segundos.</summary>
  public static IReadOnlyList<Placa> Placas()
  {
    lock (trava)
    {
      var agora = Relogio();
      // The list is read again after 5000 ms, or when the clock reads earlier than the cached
      // time, so an injected clock that goes backwards cannot freeze the cache.
      if (!lido || agora - cacheEm > 5000 || agora < cacheEm)
      {
        // A failed enumeration is cached as an empty list for the same 5 seconds. While it lasts,
        // DaMinhaRede accepts only loopback.
        try { cache = Enumerador(); } catch { cache = Array.Empty<Placa>(); }
        cacheEm = agora;
        lido = true;
      }
      return cache;
    }
  }

  /// <summary>As placas cuja rede é aceita, contando as liberadas pelo operador.</summary>
  public static IReadOnlyList<Placa> Aceitas()
  {
    // The released set is read once, so every card is classified against the same set.
    var liberadas = Liberadas;
    return Placas().Where(p => Classificar(p, liberadas).Aceita).ToList();
  }

  /// <summary>O endereço está em uma das redes aceitas?</summary>
  public static bool DaMinhaRede(IPAddress ip) => NaMesmaSubrede(ip, Aceitas());

  private static IReadOnlyList<Placa> Enumerar()
  {
    var lista = new List<Placa>();
    foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
    {
      if (ni.OperationalStatus != OperationalStatus.Up) continue;
      if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
      var props = ni.GetIPProperties();
      var temGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
      var mac = "";
      try { mac = ni.GetPhysicalAddress().ToString(); } catch { /* sem MAC legível */ }
      foreach (var u in props.UnicastAddresses)
      {
        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
        // Prefixes shorter than /8 and point-to-point /31 and /32 addresses are never listed.
        if (u.PrefixLength is < 8 or > 30) continue;
        lista.Add(new Placa(u.Address, Mascara(u.PrefixLength), ni.Name, false, ni.Id, mac, ni.NetworkInterfaceType.ToString(), temGateway, ni.Description));
      }
    }
    return lista;
  }

  /// <summary>Endereço IPv4 de uma interface de rede, com o que o sistema diz dela.</summary>
  public sealed record Placa(IPAddress Ip, IPAddress Mascara, string Nome = "", bool Virtual = false, string Id = "", string Mac = "", string Tipo = "", bool TemGateway = true, string Descricao = "");

  /// <summary>Como cada placa é e por que a rede dela é ou não aceita.</summary>
  public sealed record Classe(bool Virtual, bool Grande, bool SoDaMaquina, bool Liberada, bool Aceita, bool Aviso, IReadOnlyList<string> Motivos);

  /// <summary>Rede descrita para a tela de conexões. <c>Chave</c> é Id|rede.</summary>
  public sealed record RedeAceita(string Id, string Chave, string Nome, string Ip, string SubRede, int Prefixo, bool Virtual, bool Grande, bool Aviso, bool Aceita, bool Liberada, bool SoDaMaquina, IReadOnlyList<string> Motivos);
}
