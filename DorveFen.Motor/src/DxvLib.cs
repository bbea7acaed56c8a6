using System.Reflection;
using System.Runtime.Loader;

namespace DorveFen.Motor;

/// <summary>Decodificação DXV3 numa DLL à parte, carregada sob demanda num
/// AssemblyLoadContext próprio. A DLL precisa responder pela interface esperada.</summary>
public static class DxvLib
{
    /// <summary>Interface que este motor entende. Muda a interface, muda isto.</summary>
    public const int InterfaceEsperada = 1;

    public const string Arquivo = "DorveFen.Dxv.dll";

    /// <summary>Pasta de onde a DLL é carregada; por padrão, a do executável.</summary>
    public static string Pasta = AppContext.BaseDirectory;
    public static string Caminho => Path.Combine(Pasta, Arquivo);

    /// <summary>
    /// These signatures must match the DxvApi methods exactly, because Ligar looks them up by
    /// parameter and return types.
    /// </summary>
    unsafe delegate int FnCab(byte* p, int n);
    unsafe delegate int FnDec(byte* p, int n, int lc, int ac, byte* d0, int c0, byte* d1, int c1);
    delegate string FnErro(int c);

    static readonly object lk = new();
    static FnCab? cab;
    static FnDec? dec;
    static FnErro? erro;
    static bool tentou;

    /// <summary>"ok" depois de carregada; senão, a causa da falha.</summary>
    public static string Estado { get; private set; } = "não carregada";
    public static string Descricao { get; private set; } = "";
    public static string CaminhoCarregado { get; private set; } = "";
    public static bool Pronta => dec is not null;

    /// <summary>Carrega a lib uma vez. Se a DLL faltar ou for de outra interface, o
    /// motor segue — sem vídeo DXV — e a causa aparece em Estado.</summary>
    public static bool Garantir()
    {
        lock (lk)
        {
            // Only one attempt until Reiniciar: a failure sticks, and later calls return false
            // without touching the disk.
            if (tentou) return dec is not null;
            tentou = true;
            var caminho = Caminho;
            try
            {
                if (!File.Exists(caminho))
                {
                    Estado = "DorveFen.Dxv.dll não está na pasta do motor (" + Pasta + "): reinstale o DorveFen (vídeos DXV indisponíveis)";
                    Log.E("dxv: " + Estado);
                    return false;
                }
                // A separate context lets the DLL's dependencies resolve from Pasta first.
                var ctx = new Contexto(Pasta);
                var t = ctx.LoadFromAssemblyPath(Path.GetFullPath(caminho)).GetType("DorveFen.Dxv.DxvApi")
                    ?? throw new InvalidOperationException("não tem a classe DorveFen.Dxv.DxvApi");
                // Versao must be a public static property whose value is an int; any other type is
                // rejected.
                var versao = (t.GetProperty("Versao", BindingFlags.Public | BindingFlags.Static)
                    ?? throw new InvalidOperationException("não responde DxvApi.Versao")).GetValue(null) is int v
                    ? v : throw new InvalidOperationException("DxvApi.Versao não é número");
                if (versao != InterfaceEsperada)
                    throw new InvalidOperationException($"interface {versao}; este motor usa a {InterfaceEsperada}");
                cab = Ligar<FnCab>(t, "LerCabecalho");
                dec = Ligar<FnDec>(t, "Decodificar");
                erro = Ligar<FnErro>(t, "Erro");
                Descricao = t.GetProperty("Descricao", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string ?? Arquivo;
                CaminhoCarregado = caminho;
                Estado = "ok";
                Log.E("dxv: " + Descricao + " carregada de " + caminho);
                return true;
            }
            catch (Exception e)
            {
                // Clears any delegates already bound, so Pronta stays false when a later step
                // fails.
                cab = null; dec = null; erro = null;
                // A getter that throws inside GetValue arrives wrapped in
                // TargetInvocationException, and the inner message names the cause.
                var msg = e is TargetInvocationException { InnerException: { } i } ? i.Message : e.Message;
                Estado = $"{Arquivo} incompatível ({msg}): vídeos DXV indisponíveis; reinstale o DorveFen ou use uma DLL com a interface {InterfaceEsperada}";
                Log.E("dxv: " + Estado);
                return false;
            }
        }
    }

    static T Ligar<T>(Type t, string nome) where T : Delegate
    {
        var invoke = typeof(T).GetMethod("Invoke")!;
        var m = t.GetMethod(nome, BindingFlags.Public | BindingFlags.Static,
            invoke.GetParameters().Select(p => p.ParameterType).ToArray())
            ?? throw new InvalidOperationException("não tem DxvApi." + nome + " com a assinatura esperada");
        if (m.ReturnType != invoke.ReturnType)
            throw new InvalidOperationException("DxvApi." + nome + " devolve " + m.ReturnType.Name);
        return (T)Delegate.CreateDelegate(typeof(T), m);
    }

    /// <summary>Carrega de novo na próxima chamada — o arquivo trocado em disco vale.</summary>
    public static void Reiniciar()
    {
        // The contexts are not collectible, so after a reload the previous assembly stays loaded
        // next to the new one.
        lock (lk) { tentou = false; cab = null; dec = null; erro = null; Estado = "não carregada"; }
    }

    /// <summary>Mesma assinatura de DxvApi.LerCabecalho.</summary>
    public static unsafe int Cabecalho(ReadOnlySpan<byte> pacote)
    {
        // Requires a successful Garantir first; with cab null the call throws
        // NullReferenceException.
        fixed (byte* p = &pacote.GetPinnableReference()) return cab!(p, pacote.Length);
    }

    /// <summary>Mesma assinatura de DxvApi.Decodificar, com os buffers de saída no lugar dos spans.</summary>
    public static unsafe int Decodificar(ReadOnlySpan<byte> pacote, int lc, int ac,
        byte* d0, int c0, byte* d1, int c1)
    {
        fixed (byte* p = &pacote.GetPinnableReference()) return dec!(p, pacote.Length, lc, ac, d0, c0, d1, c1);
    }

    public static string Erro(int c)
    {
        // Falls back to "erro N" when the DLL is not loaded or its call throws.
        try { return erro?.Invoke(c) ?? "erro " + c; } catch { return "erro " + c; }
    }

    /// <summary>Tamanhos dos dois buffers de saída para o formato e a resolução dados.</summary>
    public static void Tamanhos(int fmt, int lc, int ac, out int t0, out int t1)
    {
        // Counts whole 4×4 blocks and drops partial ones. At 1920×1080 that is 480×270 = 129,600
        // blocks, so t0 is 1,036,800 bytes for formats 0 and 2 and 2,073,600 otherwise; t1 for
        // formats 2 and 3 is 240×135×16 = 518,400.
        int dc = lc / 4, da = ac / 4, nb = dc * da;
        bool blocoDe8 = fmt == 0 || fmt == 2;
        t0 = nb * (blocoDe8 ? 8 : 16);
        bool temPlano1 = fmt == 2 || fmt == 3;
        t1 = temPlano1 ? (lc / 2 / 4) * (ac / 2 / 4) * 16 : 0;
    }

    // Resolve as dependências da DLL na pasta dela; o resto, e o CoreLib, ficam
    // com o contexto padrão.
    sealed class Contexto : AssemblyLoadContext
    {
        string pasta;
        public Contexto(string pasta) : base("DorveFen.Dxv", isCollectible: false) => this.pasta = pasta;
        protected override Assembly? Load(AssemblyName n)
        {
            var f = Path.Combine(pasta, n.Name + ".dll");
            // Returning null hands the name to the default context; CoreLib is always left to it.
            return File.Exists(f) && !string.Equals(n.Name, "System.Private.CoreLib", StringComparison.OrdinalIgnoreCase)
                ? LoadFromAssemblyPath(f) : null;
        }
    }

}
