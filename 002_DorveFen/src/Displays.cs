using System.Text.Json;

namespace DorveFen;

/// <summary>Os monitores do Windows (a ser escrito).</summary>
static class Displays
{
    public static object List() => throw new NotImplementedException();
    public static object Extend() => throw new NotImplementedException();
    public static object Mode(JsonElement d) => throw new NotImplementedException();
    public static object Hdr(JsonElement d) => throw new NotImplementedException();
    public static object Primary(JsonElement d) => throw new NotImplementedException();
}
