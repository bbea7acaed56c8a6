/*
 * Opens a Pro processor by trying the route saved for its Id first and probing the address again
 * only when that route is missing or fails, so at most two routes are tried.
 */
using System.Text.Json.Nodes;

namespace DorveFen.Nova.Pro;

public sealed partial class ProDriver
{
    /// <summary>
    /// Abre pela rota que a procura guardou; se ela não responde mais, sonda o endereço de novo.
    /// Com senha, entra antes (senha recusada não tenta outra rota).
    /// </summary>
    public async Task<IProcessador> Abrir(Aparelho a, string senha)
    {
        var (host, porta) = Separar(a.Endereco);
        var obs = new List<string>();
        Exception? ultimo = null;
        RotaPro? rota = rotas.TryGetValue(a.Id, out var guardada) ? guardada : null;
        var sondou = false;
        while (true)
        {
            if (rota is null)
            {
                // Set before probing, so a failure on the probed route ends the loop instead of
                // probing again.
                sondou = true;
                var (achado, o) = await Sondar(host, porta, CancellationToken.None);
                obs.AddRange(o);
                if (achado is null) break;
                rota = achado.Value.rota;
            }
            var c = new ProCliente(rota);
            try
            {
                if (!string.IsNullOrEmpty(senha)) await c.Entrar(senha);
                // This call confirms that the route and token work, and supplies the firmware
                // version; the Aparelho's version is kept when the reply has none.
                var s = await c.Get("node/summary?nodeId=1", 3) as JsonObject;
                rotas[a.Id] = rota;
                MainForm.Log($"nova/pro: aberta {a.Modelo} {a.Serie} em {rota}");
                return new ProProcessador(c, a with { Firmware = s?["version"]?.ToString() ?? a.Firmware });
            }
            catch (ProCliente.ErroApi e)
            {
                c.Dispose();
                // With a password, any -2 (refused password or certificate) stops at once; without
                // one, -2 is handled like any other failure.
                if (e.Code == -2 && !string.IsNullOrEmpty(senha)) throw new InvalidOperationException(e.Message, e);
                ultimo = e;
                if (sondou) break;
                rota = null;
            }
        }
        throw new InvalidOperationException(MensagemSemConexao(host, ultimo, obs), ultimo);
    }
}
