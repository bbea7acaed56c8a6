using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorveFen.Tests.App;

/// <summary>
/// O lado do motor no protocolo, jogado pelo teste: um "DorveFen.Motor.exe" que é só um script (anota
/// os argumentos e dorme) e este servidor do pipe que o app abre, respondendo cada pedido.
/// </summary>
sealed class MotorFalso : IDisposable
{
    public const string Script = "#!/bin/sh\nd=$(dirname \"$0\")\nprintf '%s\\n' \"$$\" \"$@\" > \"$d/args.tmp\" && mv \"$d/args.tmp\" \"$d/args.txt\"\nexec sleep 60\n";

    /// <summary>Monta a pasta com o motor de mentira e devolve o caminho do exe.</summary>
    public static string Instalar(string pasta)
    {
        var exe = Path.Combine(pasta, "DorveFen.Motor.exe");
        File.WriteAllText(exe, Script);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return exe;
    }

    readonly NamedPipeServerStream pipe;
    readonly StreamReader ler;
    readonly SemaphoreSlim trava = new(1, 1);
    readonly int protocolo;
    public readonly string[] Args;
    public readonly ConcurrentQueue<JsonObject> Pedidos = new();

    MotorFalso(NamedPipeServerStream p, string[] args, int protocolo)
    {
        pipe = p; Args = args; this.protocolo = protocolo;
        ler = new StreamReader(p, new UTF8Encoding(false));
        _ = Task.Run(Servir);
    }

    /// <summary>Espera o app subir o script, abre o pipe com o nome que ele recebeu e aceita a conexão.</summary>
    public static async Task<MotorFalso> Aceitar(string pasta, int protocolo = 5)
    {
        var arq = Path.Combine(pasta, "args.txt");
        var limite = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(arq))
        {
            if (DateTime.UtcNow > limite) throw new TimeoutException("o app não subiu o motor");
            await Task.Delay(20);
        }
        var args = File.ReadAllLines(arq);
        File.Delete(arq);
        var nome = args[Array.IndexOf(args, "--pipe") + 1];
        var p = new NamedPipeServerStream(nome, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using var cts = new CancellationTokenSource(10000);
        await p.WaitForConnectionAsync(cts.Token);
        return new MotorFalso(p, args, protocolo);
    }

    async Task Servir()
    {
        try
        {
            string? l;
            while ((l = await ler.ReadLineAsync()) != null)
            {
                var m = JsonNode.Parse(l)!.AsObject();
                Pedidos.Enqueue(m);
                var t = m["t"]!.GetValue<string>();
                var r = new JsonObject { ["t"] = "r", ["id"] = m["id"]!.DeepClone(), ["ok"] = true };
                if (t == "ola") { r["protocolo"] = protocolo; r["versao"] = "0.2.teste"; }
                if (t == "maquina")
                {
                    r["fabricante"] = "Fab"; r["modelo"] = "M1"; r["cpu"] = "cpu"; r["gpu"] = "gpu"; r["gpuDriver"] = "1.0";
                    r["tomada"] = "na tomada"; r["planoEnergia"] = "Alto desempenho {8c5e7fda}"; r["modoEnergia"] = "melhor";
                    r["tela"] = new JsonObject { ["hz"] = 60, ["hzExato"] = 59.94 }; r["avisos"] = new JsonArray("aviso-teste");
                }
                await Escrever(r.ToJsonString());
                // "sair": o motor responde e termina (o script dorme; o pid dele é a 1ª linha).
                if (t == "sair") { try { System.Diagnostics.Process.GetProcessById(int.Parse(Args[0])).Kill(); } catch { } break; }
            }
        }
        catch { }
    }

    async Task Escrever(string linha)
    {
        await trava.WaitAsync();
        try { var b = Encoding.UTF8.GetBytes(linha + "\n"); await pipe.WriteAsync(b); await pipe.FlushAsync(); }
        finally { trava.Release(); }
    }

    /// <summary>Espera um pedido do tipo t chegar (e o devolve).</summary>
    public JsonObject Esperar(string t, int ms = 5000)
    {
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < limite)
        {
            var achado = Pedidos.FirstOrDefault(x => x["t"]!.GetValue<string>() == t);
            if (achado != null) return achado;
            Thread.Sleep(10);
        }
        throw new TimeoutException("o app não pediu " + t);
    }

    public void Dispose() { try { pipe.Dispose(); } catch { } }
}
