using System.Diagnostics;

namespace DorveFen.Banco;

/// <summary>
/// O que o assinante configura, e por onde o Banco vê o mundo. As funções são ligadas pelo Motor no boot;
/// o Banco só conhece estes contatos.
/// </summary>
public static class Config
{
    /// <summary>
    /// The defaults mean no server token, an invalid license and an empty machine id until the
    /// engine binds its own.
    /// </summary>
    public static Func<string> Servidor = () => "https://servidor.example";
    public static Func<string?> Token = () => null;   // a licença (JWT)
    public static Func<string?> Email = () => null;   // quem é o assinante
    public static Func<bool> LicencaValida = () => false;
    public static Func<string> MaquinaId = () => "";
    public static string Versao = "0";
    public static string ChaveCatalogo = "";   // a chave pública do selo do cardápio
    public static string ChaveCofre = "";

    /// <summary>onde mora o banco: %LOCALAPPDATA%\DorveFen\banco</summary>
    public static string DirDados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveFen", "banco");

    public static Action<string> Log = _ => { };

    /// <summary>abre a janela de escolher pasta; devolve o caminho ou null</summary>
    public static Func<string, string?> EscolherPasta = _ => null;

    /// <summary>o Resolume está rodando agora? (Arena ou Avenue)</summary>
    public static Func<bool> ResolumeRodando = () => Rodando("Arena") || Rodando("Avenue");
    /// <summary>
    /// Any failure while listing processes counts as "not running".
    /// </summary>
    private static bool Rodando(string nome)
    {
        try
        {
            var ps = Process.GetProcessesByName(nome);
            // Only the count is used, so each Process is disposed right away.
            foreach (var p in ps) p.Dispose();
            return ps.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>o Solo está tocando?</summary>
    public static Func<bool> SoloAtivo = () => false;

    /// <summary>o app operacional está aberto?</summary>
    public static Func<bool> AppAberto = () => false;
    /// <summary>
    /// This is milliseconds since the Unix epoch, in UTC.
    /// </summary>
    public static long Agora => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static bool LancarVigia = false;

    public static string NomeTrava = @"GarvaVio.DorveFen.Banco";
}
