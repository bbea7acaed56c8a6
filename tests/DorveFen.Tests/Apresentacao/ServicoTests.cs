using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using DorveFen.Apresentacao;
using Xunit;
using static DorveFen.Tests.App.Pasta;
using static DorveFen.Tests.Apresentacao.Apoio;

namespace DorveFen.Tests.Apresentacao;

/// <summary>As rotas apres/* que o MainForm entrega ao Servico, e o OSC da porta 7010.</summary>
public class ServicoTests
{
    [Fact]
    public void StatusSemNadaAberto()
    {
        var s = J(Servico.Rota("GET", "apres/status", Vazio));
        Assert.True(s.GetProperty("ok").GetBoolean());
        Assert.Equal("none", s.GetProperty("mode").GetString());
        Assert.False(s.GetProperty("doc").GetProperty("open").GetBoolean());
        // The sender name is derived from the active slot: slot 1 has the bare name and the other
        // slots get their number appended.
        Assert.Equal(Servico.NomeDoSender(Servico.Ativo), s.GetProperty("sender").GetString());
        Assert.Equal(1920, s.GetProperty("w").GetInt32());
        Assert.Equal(7010, s.GetProperty("osc").GetInt32());
        // With nothing open, the status still lists one entry per configured slot.
        Assert.Equal(Servico.Quantos, s.GetProperty("slots").GetArrayLength());
    }

    [Fact]
    public void SlotsQuantosEAtivo()
    {
        var s = J(Servico.Rota("POST", "apres/slots", J("""{"quantos":2,"ativo":2}""")));
        Assert.Equal(2, s.GetProperty("quantos").GetInt32());
        Assert.Equal(2, s.GetProperty("ativo").GetInt32());
        Assert.Equal("DorveFen Apresentacao 2", s.GetProperty("sender").GetString());
        var slots = s.GetProperty("slots").EnumerateArray().ToArray();
        Assert.Equal(new[] { "DorveFen Apresentacao", "DorveFen Apresentacao 2" }, slots.Select(x => x.GetProperty("sender").GetString()));
        Assert.Contains(s.GetProperty("eventos").EnumerateArray(), e => e.GetString()!.Contains("apresentações: 2"));
        // The change is written to disk at once, not only kept in memory.
        var cfg = J(File.ReadAllText(Path.Combine(Dados, "apresentacao.json")));
        Assert.Equal(2, cfg.GetProperty("quantos").GetInt32());
        Assert.Equal(2, cfg.GetProperty("ativo").GetInt32());

        // um slot além dos abertos não vira o ativo
        s = J(Servico.Rota("POST", "apres/slots", J("""{"ativo":3}""")));
        Assert.Equal(2, s.GetProperty("ativo").GetInt32());
        Assert.Contains(s.GetProperty("eventos").EnumerateArray(), e => e.GetString()!.EndsWith("tela: slot 3 não existe (apresentações: 2)"));

        // fora de 1..4 é limitado; ao voltar para 1 o ativo que sobrou de fora volta ao 1
        Assert.Equal(4, J(Servico.Rota("POST", "apres/slots", J("""{"quantos":9}"""))).GetProperty("quantos").GetInt32());
        s = J(Servico.Rota("POST", "apres/slots", J("""{"quantos":1}""")));
        Assert.Equal(1, s.GetProperty("quantos").GetInt32());
        Assert.Equal(1, s.GetProperty("ativo").GetInt32());
        Assert.Equal(1, s.GetProperty("slots").GetArrayLength());
    }

    [Fact]
    public void OscTrocaOAtivo()
    {
        // Two slots are opened so that activating slot 2 is valid.
        Servico.Rota("POST", "apres/slots", J("""{"quantos":2,"ativo":1}"""));
        using var u = new UdpClient(AddressFamily.InterNetwork);
        var porta = new IPEndPoint(IPAddress.Loopback, Servico.OscPort);

        // /dorvefen/apresentacao/ativo 2.0 (float)
        var f = Osc("/dorvefen/apresentacao/ativo", ",f", BitConverter.GetBytes(2f).Reverse().ToArray());
        // UDP can be lost or can arrive before the listener is ready, so the packet is resent on
        // every poll until the active slot changes.
        Assert.True(Esperar(() => { u.Send(f, f.Length, porta); return Servico.Ativo == 2; }));

        // com o slot antes do verbo, sem argumento
        var s1 = Osc("/dorvefen/apresentacao/1/ativo", null, null);
        Assert.True(Esperar(() => { u.Send(s1, s1.Length, porta); return Servico.Ativo == 1; }));

        Servico.Rota("POST", "apres/slots", J("""{"quantos":1}"""));
    }

    /// <summary>
    /// A tela do conversor estático (apres/cmd pptxConversor) funciona antes de qualquer PDF:
    /// a pasta de dados não depende mais de o PdfSource ter sido usado.
    /// </summary>
    [Fact]
    public void ConversorPptxSemPdfAntes()
    {
        // The arg carries the value after a pref: prefix. The answer echoes the stored pref and
        // the conversor state.
        var s = J(Servico.Rota("POST", "apres/cmd", J("""{"cmd":"pptxConversor","arg":"pref:estatico"}""")));
        Assert.True(s.GetProperty("ok").GetBoolean());
        Assert.Equal("estatico", s.GetProperty("pref").GetString());
        Assert.Equal("ausente", s.GetProperty("conversor").GetString());
        Assert.Equal("estatico", File.ReadAllText(Path.Combine(Dados, "pptx-pref.txt")));
        s = J(Servico.Rota("POST", "apres/cmd", J("""{"cmd":"pptxConversor","arg":"pref:powerpoint"}""")));
        Assert.Equal("powerpoint", s.GetProperty("pref").GetString());
    }

    /// <summary>O passador pela janela: o que se liga fica no passador.json e volta ao reler; esquecer volta ao padrão.</summary>
    [Fact]
    public void PassadorGuardaEEsquece()
    {
        // Clicker keeps its settings in a private static _cfg. Reler replaces that field with a
        // fresh Load from disk, which proves the values were saved.
        var cfg = typeof(Clicker).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Static)!;
        void Reler() => cfg.SetValue(null, typeof(Clicker).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));
        // ligar sem aparelho escolhido não liga
        var s = Janela("POST", "apres/clicker", new { block = true, enabled = true });
        Assert.Equal((true, false), (s.GetProperty("block").GetBoolean(), s.GetProperty("enabled").GetBoolean()));
        Reler();
        Assert.True(Janela("GET", "apres/clicker").GetProperty("block").GetBoolean());
        // forget turns block back to false, and that also survives a reload.
        Assert.False(Janela("POST", "apres/clicker/forget").GetProperty("block").GetBoolean());
        Reler();
        Assert.False(Janela("GET", "apres/clicker").GetProperty("block").GetBoolean());
    }

    /// <summary>
    /// Builds an OSC message from the address, then optionally a type-tag string and raw argument
    /// bytes. Each string is ASCII followed by at least one zero byte, padded to a multiple of 4.
    /// For example, the 28-character /dorvefen/apresentacao/ativo gets 4 zeros (32 bytes), and ",f"
    /// gets 2 (4 bytes).
    /// </summary>
    static byte[] Osc(string addr, string? tags, byte[]? arg)
    {
        var b = new List<byte>();
        void Str(string s) { b.AddRange(Encoding.ASCII.GetBytes(s)); do b.Add(0); while (b.Count % 4 != 0); }
        Str(addr);
        if (tags != null) { Str(tags); b.AddRange(arg!); }
        return b.ToArray();
    }

    /// <summary>
    /// Tries up to 60 times with 50 ms pauses, about 3 s in all, and returns false if the condition
    /// never holds.
    /// </summary>
    static bool Esperar(Func<bool> ok)
    {
        for (int i = 0; i < 60; i++) { if (ok()) return true; Thread.Sleep(50); }
        return false;
    }
}
