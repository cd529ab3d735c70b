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

    public static string Argumentos(string[] args)
    {
        return string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
    }

    public static Resultado Programa(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Programa.exe") + "\" " + Argumentos(args));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (var p = Process.Start(psi))
        {
            var error = p.StandardError.ReadToEndAsync();
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return new Resultado { Codigo = p.ExitCode, Salida = salida, Error = error.Result };
        }
    }
}
