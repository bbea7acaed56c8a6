using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DorveFen;

/// <summary>Modo de verificação do app instalado (a ser escrito).</summary>
public static class Verificacao
{
    public static bool Ativo { get; private set; }
    public static int Preparar(string[] args) => throw new NotImplementedException();
    public static void Falar(string texto) => throw new NotImplementedException();
    public static void Aplicar(Form f) => throw new NotImplementedException();
    public static bool TratarMensagem(ref Message m) => throw new NotImplementedException();
    public static bool RotaProibida(string rota) => throw new NotImplementedException();
    public static void IniciarAutoTeste(MainForm f, CoreWebView2 cw, Func<string, string, JsonElement, object?> helper) => throw new NotImplementedException();
}
