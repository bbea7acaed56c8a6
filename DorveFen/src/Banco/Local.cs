using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorveFen.Banco;

/// <summary>
/// O que a máquina do cliente guarda do banco: em qual pasta, os vídeos baixados e o termo aceito.
/// </summary>
public sealed class DadosLocais
{
    public string? Pasta { get; set; }                      // onde moram os vídeos
    public List<string> Seguidos { get; set; } = new();     // ids de vídeo seguidos
    public Dictionary<string, ItemLocal> Videos { get; set; } = new();   // id → o que está no disco
    public bool TermoAceito { get; set; }
    public long TermoEm { get; set; }
    public long LimiteKBs { get; set; }
    public long UltimaVisita { get; set; }
}

/// <summary>O índice do banco: lê, grava, e conhece a pasta padrão quando ainda não foi escolhida.</summary>
public static class Local
{
    /// <summary>
    /// The index is loaded lazily under the lock; after Recarregar, the next access reads the file
    /// again.
    /// </summary>
    public static DadosLocais Dados { get { lock (trava) return dados ??= Ler(); } }

    private static DadosLocais? dados;
    private static readonly object trava = new();
    private static string Arq => Path.Combine(Config.DirDados, "indice.json");
    private static readonly JsonSerializerOptions Js = new() { WriteIndented = false };

    private static DadosLocais Ler()
    {
        try
        {
            // A missing file, or JSON null, gives an empty index.
            if (File.Exists(Arq)) return JsonSerializer.Deserialize<DadosLocais>(File.ReadAllText(Arq)) ?? new DadosLocais();
        }
        catch (Exception e)
        {
            Config.Log("banco: índice ilegível: " + e.Message);
            // A copy is kept as .ruim, because the next Gravar overwrites the unreadable file with
            // the empty index.
            try { File.Copy(Arq, Arq + ".ruim", true); } catch { }
        }
        return new DadosLocais();
    }

    public static void Gravar()
    {
        lock (trava)
        {
            if (dados == null) return;
            Directory.CreateDirectory(Config.DirDados);
            // Writing to .tmp and then moving it over the index keeps a crash from leaving a
            // half-written index.
            File.WriteAllText(Arq + ".tmp", JsonSerializer.Serialize(dados, Js));
            File.Move(Arq + ".tmp", Arq, true);
        }
    }

    /// <summary>Muda algo do índice e grava.</summary>
    public static T Mudar<T>(Func<DadosLocais, T> f) { lock (trava) { var r = f(Dados); Gravar(); return r; } }
    /// <summary>
    /// The change and the save happen under one lock. The lock is reentrant, so Dados and Gravar
    /// can take it again inside.
    /// </summary>
    public static void Mudar(Action<DadosLocais> f) { lock (trava) { f(Dados); Gravar(); } }

    /// <summary>
    /// Changes made in memory and not yet saved are lost.
    /// </summary>
    public static void Recarregar() { lock (trava) dados = null; }

    /// <summary>
    /// A pasta padrão: se há um D: pronto e fixo, D:\DorveFen\Banco; senão, nos Documentos.
    /// </summary>
    public static string PastaPadrao()
    {
        try
        {
            var d = new DriveInfo("D");
            if (d.IsReady && d.DriveType == DriveType.Fixed) return @"D:\DorveFen\Banco";
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorveFen", "Banco");
    }

    /// <summary>
    /// The default folder is not stored, so it follows whether D: is ready at each call.
    /// </summary>
    public static string Pasta => Dados.Pasta ?? PastaPadrao();

    /// <summary>o nome em disco do vídeo: o mesmo id dá o mesmo arquivo</summary>
    public static string NomeArquivo(string id)
    {
        // The same id always gives the same name: the first 24 hex characters (96 bits) of the
        // hash, plus ".mov".
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DorveFen|banco|" + id))).ToLowerInvariant();
        return h[..24] + ".mov";
    }

    public static string Caminho(string id) => Path.Combine(Pasta, NomeArquivo(id));
    public static string CaminhoParte(string id) => Caminho(id) + ".part";

    public static ItemLocal? Item(string id) { lock (trava) return Dados.Videos.TryGetValue(id, out var i) ? i : null; }
    /// <summary>
    /// This is a copy of the entries taken under the lock; the ItemLocal objects themselves are
    /// shared.
    /// </summary>
    public static List<KeyValuePair<string, ItemLocal>> Itens() { lock (trava) return Dados.Videos.ToList(); }

    /// <summary>espaço livre no drive da pasta do banco (bytes); -1 se não deu pra olhar</summary>
    public static long Livre(string? pasta = null)
    {
        try
        {
            var raiz = Path.GetPathRoot(Path.GetFullPath(pasta ?? Pasta));
            // -1 means unknown, which is different from no free space.
            return raiz == null ? -1 : new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch { return -1; }
    }

    public static long Total(string? pasta = null)
    {
        try
        {
            var raiz = Path.GetPathRoot(Path.GetFullPath(pasta ?? Pasta));
            return raiz == null ? -1 : new DriveInfo(raiz).TotalSize;
        }
        catch { return -1; }
    }
}
