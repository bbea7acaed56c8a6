namespace DorveFen.Motor;

/// <summary>As chaves dos vídeos do Banco que o app entregou (pedido "chave"), só na
/// memória do motor. Usado pelo pipe, pelo quadro e pelas aberturas no thread pool.</summary>
internal static class Chaveiro
{
    static readonly object lk = new();
    static readonly Dictionary<string, BlocoTravado> chaves = new();
    static volatile bool bloqueado;

    /// <summary>Permissão do Banco retirada: nenhuma chave nova entra e nada novo do Banco carrega.</summary>
    public static bool Bloqueado { get => bloqueado; set => bloqueado = value; }

    public static int Quantas { get { lock (lk) return chaves.Count; } }

    public static bool Tem(string id) { lock (lk) return chaves.ContainsKey(id); }

    /// <summary>Guarda a chave do vídeo; o chaveiro passa a ser o dono do bloco. Uma chave anterior do mesmo vídeo é zerada.</summary>
    public static void Guardar(string id, BlocoTravado chave)
    {
        lock (lk)
        {
            if (chaves.Remove(id, out var velha) && velha != chave) velha.Dispose();
            chaves[id] = chave;
        }
    }

    public static void Esquecer(string id)
    {
        lock (lk) if (chaves.Remove(id, out var c)) c.Dispose();
    }

    public static void EsquecerTodas()
    {
        lock (lk)
        {
            foreach (var c in chaves.Values) c.Dispose();
            chaves.Clear();
        }
    }

    /// <summary>Usa a chave sem tirá-la do chaveiro (ninguém a zera no meio do uso).</summary>
    public static T Usar<T>(string id, Func<BlocoTravado, T> uso)
    {
        lock (lk)
            return chaves.TryGetValue(id, out var c) ? uso(c) : throw new CofreException("a chave deste vídeo do Banco não chegou");
    }
}
