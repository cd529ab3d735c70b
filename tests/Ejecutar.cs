/*
 * Resultado carries a process's exit code and its captured output and error text. Ejecutar finds
 * the root by walking up from the test's base folder until it finds Programa.sln, and starts
 * processes with all three streams redirected. Correr closes input at once, reads error
 * asynchronously while reading output, and then waits for exit, so neither pipe can fill and block
 * the child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Runs the built programs in bin/ under Mono, as the bridge runs the helper.
internal sealed class Resultado
{
    public int Codigo;
    public string Salida, Error;
}

internal static class Ejecutar
{
    public static readonly string Raiz = BuscarRaiz();
    public static readonly string Bin = Path.Combine(Raiz, "bin");

    static string BuscarRaiz()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Programa.sln"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public static Process Iniciar(string exe, params string[] args)
    {
        // Every argument is quoted, with inner quotes escaped, so Factura 12 stays one argument
        // and an empty string still passes as "".
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")));
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        return Process.Start(psi);
    }

    public static Resultado Correr(string exe, params string[] args)
    {
        using (var p = Iniciar(exe, args))
        {
            p.StandardInput.Close();
            var error = p.StandardError.ReadToEndAsync();
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return new Resultado { Codigo = p.ExitCode, Salida = salida, Error = error.Result };
        }
    }

    public static Resultado Programa(params string[] args)
    {
        return Correr("mono", new[] { Path.Combine(Bin, "Programa.exe") }.Concat(args).ToArray());
    }
}
