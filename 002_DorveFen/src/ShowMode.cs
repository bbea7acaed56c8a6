namespace DorveFen;

/// <summary>Modo apresentação (a ser escrito).</summary>
static class ShowMode
{
    public static object Status() => throw new NotImplementedException();
    public static object Set(bool on) => throw new NotImplementedException();
    public static void Off() => throw new NotImplementedException();
}
