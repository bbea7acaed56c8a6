namespace DorveFen;

/// <summary>Modo de segurança da saída: desligada, ou ligada mostrando o Logo ou o Preto.</summary>
public enum ModoSeg { Desligada, Logo, Preto }

/// <summary>Decisões puras do modo de segurança: desligada, ou ligada mostrando Preto ou Logo.</summary>
public static class SegurancaModo
{
    /// <summary>Estado do modo de segurança a partir de ligada/preto.</summary>
    public static ModoSeg De(bool ligada, bool preto)
        => ligada ? (preto ? ModoSeg.Preto : ModoSeg.Logo) : ModoSeg.Desligada;

    /// <summary>Ao apertar Preto: no Preto → (false, false); fora dele → (true, true).</summary>
    public static (bool, bool) AoApertarPreto(ModoSeg atual)
        => atual == ModoSeg.Preto ? (false, false) : (true, true);

    /// <summary>Ao apertar Segurança: só troca quando ela está desligada.</summary>
    public static (bool troca, bool estado) AoApertarSeguranca(ModoSeg atual)
    {
        // In Preto or Logo nothing changes, and the second value carries no meaning.
        if (atual != ModoSeg.Desligada) return (false, false);
        // From off, the change always carries estado false.
        return (true, false);
    }

    /// <summary>Saiu do Preto: o logo tem de ser reenviado na hora.</summary>
    public static bool PrecisaReenviarLogo(ModoSeg antes, ModoSeg depois)
        => antes == ModoSeg.Preto && depois != ModoSeg.Preto;
}
