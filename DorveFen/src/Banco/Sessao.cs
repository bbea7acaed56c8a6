using System.Diagnostics;

namespace DorveFen.Banco;

/// <summary>
/// A sessão do cofre. Com o app aberto, os vídeos que a licença e a concessão deixam ficam abertos no disco
/// (o Resolume toca o arquivo direto) e todo o resto fica trancado; a cada <see cref="Intervalo"/> ms a
/// permissão é conferida de novo, e o que estava em uso (o Resolume segurando o arquivo) é tentado outra vez.
/// Depois que o app fecha, o vigia (<c>--banco-vigia</c>, outro processo) tranca tudo.
/// </summary>
public static class Sessao
{
    const int Intervalo = 5000;
    static readonly object trava = new();
    static Mutex? dono;
    static bool temDono, iniciada, aberta, vigiaLancado;
    static volatile bool pendente;
    static System.Threading.Timer? relogio;

    /// <summary>Algum arquivo ficou por mexer porque estava em uso (o Resolume com ele aberto).</summary>
    public static bool PendenteResolume => pendente;

    public static string Estado() => !iniciada ? "parado" : pendente ? "pendente" : aberta ? "aberto" : "trancado";

    /// <summary>Sobe a sessão: pega a trava do banco, lança o vigia e ajusta o cofre agora e de tempos em tempos.</summary>
    public static void Iniciar()
    {
        if (iniciada) return;
        iniciada = true;
        dono = new Mutex(false, Config.NomeTrava);
        // o vigia da vez anterior pode estar no meio de uma volta: ele solta ao ver o app aberto
        try { dono.WaitOne(); } catch (AbandonedMutexException) { }
        temDono = true;
        if (Config.LancarVigia) LancarVigia();
        relogio = new System.Threading.Timer(_ => Conferir(), null, 0, Intervalo);
    }

    static void LancarVigia()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--banco-vigia") { UseShellExecute = false, CreateNoWindow = true });
            vigiaLancado = p != null;
        }
        catch (Exception e) { Config.Log("banco: o vigia não subiu: " + e.Message); }
    }

    /// <summary>Do relógio: ajusta tudo se a permissão mudou ou se algo ficou pendente. Pula se uma volta ainda corre.</summary>
    static void Conferir()
    {
        if (!Monitor.TryEnter(trava)) return;
        try
        {
            if (Chaves.PodeDestrancar().ok != aberta || pendente || !ajustou) Ajustar(null);
        }
        catch (Exception e) { Config.Log("banco: sessão: " + e.Message); }
        finally { Monitor.Exit(trava); }
    }
    static bool ajustou;

    /// <summary>Abre o que a permissão deixa e tranca o resto; <paramref name="ids"/> null = todos.</summary>
    public static void Ajustar(IEnumerable<string>? ids)
    {
        lock (trava)
        {
            var pode = Chaves.PodeDestrancar().ok;
            var pend = Passo(ids, pode, false);
            if (ids == null) { aberta = pode; ajustou = true; pendente = pend > 0; }
            else if (pend > 0) pendente = true;
        }
    }

    /// <summary>Abre agora os vídeos pedidos (se a permissão deixa).</summary>
    public static void Destrancar(List<string> ids) => Ajustar(ids);

    /// <summary>O app está fechando: para os downloads e solta a trava; sem vigia, tranca tudo aqui mesmo.</summary>
    public static void AoFechar()
    {
        Servico.PararTudo();
        relogio?.Dispose();
        relogio = null;
        if (!vigiaLancado)
        {
            try { lock (trava) Passo(null, false, true); }
            catch (Exception e) { Config.Log("banco: trancar ao fechar: " + e.Message); }
        }
        if (temDono) { try { dono!.ReleaseMutex(); } catch { } temDono = false; }
    }

    /// <summary>
    /// O vigia: espera o app fechar, pega a trava e tranca tudo. O que está em uso (o Resolume, ou o motor que
    /// segue tocando no solo) fica pra próxima volta, até não sobrar nada ou o app abrir de novo.
    /// </summary>
    public static void VigiaPosSaida(IEnumerable<string>? ids, int intervaloMs)
    {
        while (Config.AppAberto()) Thread.Sleep(intervaloMs);
        using var m = new Mutex(false, Config.NomeTrava);
        try { m.WaitOne(); } catch (AbandonedMutexException) { }   // o app caiu segurando a trava: agora ela é nossa
        try
        {
            while (Passo(ids, false, true) > 0 && !Config.AppAberto()) Thread.Sleep(intervaloMs);
        }
        finally { m.ReleaseMutex(); }
    }

    /// <summary>
    /// Uma volta pelos vídeos da pasta: abre (com a chave inteira) ou tranca (com qualquer chave, inclusive a de
    /// só trancar) o que não está no estado pedido. Devolve quantos ficaram em uso.
    /// </summary>
    static int Passo(IEnumerable<string>? ids, bool abrir, bool saindo)
    {
        var alvo = ids?.ToHashSet();
        int pend = 0;
        foreach (var (id, it) in Local.Itens())
        {
            if ((alvo != null && !alvo.Contains(id)) || it.Cofre == null || it.Estado == "corrompido") continue;
            var chave = abrir ? Chaves.ChaveAbrir(id) : null;
            bool trancar = chave == null;
            if (it.Estado == (trancar ? "trancado" : "aberto")) continue;
            chave ??= Chaves.Chave(id);
            if (chave == null) continue;   // sem chave nenhuma deste vídeo não há o que fazer
            var arq = Local.Caminho(id);
            try
            {
                // o app saiu e o motor segue tocando este vídeo no solo: não mexe no arquivo sob o show
                if (saindo && Config.SoloAtivo() && CofreArquivo.SoMotorAberto(arq)) { pend++; continue; }
                var r = CofreArquivo.Aplicar(arq, chave, it.Cofre, trancar);
                if (r == CofreArquivo.Res.EmUso) { pend++; continue; }
                var estado = r switch
                {
                    CofreArquivo.Res.Ok or CofreArquivo.Res.Ja => trancar ? "trancado" : "aberto",
                    CofreArquivo.Res.Corrompido => "corrompido",
                    _ => null,
                };
                if (estado != null) Local.Mudar(d => { if (d.Videos.TryGetValue(id, out var x)) x.Estado = estado; });
            }
            catch (Exception e) { Config.Log("banco: cofre " + id + ": " + e.Message); }
        }
        return pend;
    }
}
