using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DorveFen;

/// <summary>O motor: validar pelo SHA-256 do manifesto e gravar a pasta da versão.
///
/// O DorveFen.Motor.exe só é aceito se o SHA-256 dele bate com o SHA informado. Cada biblioteca
/// própria do motor (.dll/.exe na raiz de "motor/") precisa constar na lista "libs" do manifesto,
/// com SHA-256 e tamanho iguais. Arquivos fora disso (exceto LICENSES/) abortam a leitura. Se algo
/// não bate, nada é escrito.</summary>
public static class MotorPacote
{
    // Lê todo o conteúdo de "motor/" do .zip, validando cada arquivo pelo SHA-256 do manifesto.
    public static async Task<List<(string Rel, byte[] Dados)>> LerPastaMotor(
        ZipArchive z, string shaMotor, JsonElement blocoMotor)
    {
        // Lista das bibliotecas próprias do motor: cada nome, o SHA-256 e o tamanho.
        Dictionary<string, (string Sha, long Size)> libs = new(StringComparer.OrdinalIgnoreCase);
        // Without a "libs" array the dictionary stays empty, so every .dll or .exe other than the
        // engine is rejected.
        if (blocoMotor.ValueKind == JsonValueKind.Object
            && blocoMotor.TryGetProperty("libs", out JsonElement la) && la.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement li in la.EnumerateArray())
            {
                string file = li.TryGetProperty("file", out JsonElement lf) ? lf.GetString() ?? "" : "";
                string sha = li.TryGetProperty("sha256", out JsonElement ls) ? ls.GetString() ?? "" : "";
                // Names with a separator are refused, so listed libraries can only sit at the root
                // of "motor/".
                if (file == "" || file.Contains('/') || file.Contains('\\')
                    || !Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$"))
                    throw new Exception("lista das bibliotecas do motor inválida no manifesto");
                // A missing or non-integer size becomes -1, which skips the size check. A repeated
                // file name keeps the last entry.
                libs[file] = (sha, li.TryGetProperty("size", out JsonElement lsz) && lsz.TryGetInt64(out long szb) ? szb : -1);
            }
        }
        List<(string Rel, byte[] Dados)> arquivos = new();
        // Entries with an empty Name are directory entries and carry no data.
        foreach (ZipArchiveEntry e in z.Entries.Where(x => x.FullName.StartsWith("motor/", StringComparison.OrdinalIgnoreCase) && x.Name != ""))
        {
            string rel = e.FullName["motor/".Length..];
            if (rel.Contains("..") || Path.IsPathRooted(rel) || rel.Contains(':'))
                throw new Exception("caminho inválido no .zip do motor: " + e.FullName);
            byte[] dados;
            using (Stream es = e.Open()) using (MemoryStream ms = new()) { await es.CopyToAsync(ms).ConfigureAwait(false); dados = ms.ToArray(); }
            // ToHexString yields uppercase, so the comparisons ignore case and the manifest may
            // use either case.
            string shaArq = Convert.ToHexString(SHA256.HashData(dados));
            if (rel.Equals("DorveFen.Motor.exe", StringComparison.OrdinalIgnoreCase))
            {
                if (!shaArq.Equals(shaMotor, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("o motor (DorveFen.Motor.exe) baixado não confere com a versão oficial (SHA-256 diferente). Nada foi gravado.");
            }
            else if (rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // Biblioteca do motor — só as próprias (lista do manifesto, na raiz).
                if (rel.Contains('/') || !libs.TryGetValue(rel, out (string Sha, long Size) lib))
                    throw new Exception("a biblioteca " + rel + " do motor não está no manifesto assinado. Nada foi gravado.");
                if (!shaArq.Equals(lib.Sha, StringComparison.OrdinalIgnoreCase) || (lib.Size >= 0 && lib.Size != dados.Length))
                    throw new Exception("a biblioteca " + rel + " do motor não confere com a versão oficial (SHA-256 diferente). Nada foi gravado.");
                libs.Remove(rel);   // verificada — resta ver que nenhuma falta
            }
            else if (!rel.StartsWith("LICENSES/", StringComparison.OrdinalIgnoreCase))
                throw new Exception("arquivo inesperado no .zip do motor: " + e.FullName);
            arquivos.Add((rel, dados));
        }
        if (!arquivos.Any(x => x.Rel.Equals("DorveFen.Motor.exe", StringComparison.OrdinalIgnoreCase)))
            throw new Exception("o .zip não tem motor/DorveFen.Motor.exe");
        if (libs.Count > 0)   // o manifesto listou biblioteca própria que o pacote não traz
            throw new Exception("faltam no .zip as bibliotecas do motor: " + string.Join(", ", libs.Keys));
        return arquivos;
    }

    // Grava a pasta do motor numa pasta <versão>.part e troca de uma vez (o antigo é apagado).
    public static void GravarPastaMotor(string destino, List<(string Rel, byte[] Dados)> arquivos)
    {
        string tmp = destino + ".part";
        // Clears a leftover folder from an earlier interrupted run.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        foreach ((string rel, byte[] dados) in arquivos)
        {
            string dir = Path.GetFullPath(Path.Combine(tmp, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder whose name merely begins with the same
            // text, such as "x.part2", from passing.
            if (!dir.StartsWith(Path.GetFullPath(tmp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("caminho inválido: " + rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dir)!);
            File.WriteAllBytes(dir, dados);
        }
        // Directory.Move throws if the target exists, so the old version is deleted first.
        if (Directory.Exists(destino)) Directory.Delete(destino, true);
        Directory.Move(tmp, destino);
    }

}
