/*
 * These tests run Programa.exe's spooler commands against the CUPS queues Oficina and Etiquetas.
 * xUnit makes a new instance for each test, so antes holds the Oficina job ids present when that
 * test began. Dispose purges only the ids that appeared since, then deletes the test's temp file.
 * EncolarUno queues the temp file as a raw job and returns its new id. Monitor runs the monitor
 * command, reads a set number of samples and then closes its input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Jobs of Programa.exe that go through the spooler, against the set-up's CUPS queues. Every job
// that a test queues in the stopped queue Oficina is purged again.
public class ColaPruebas : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the temp file exists empty before the
    /// constructor fills it.
    /// </summary>
    readonly string archivo = Path.GetTempFileName();
    readonly List<string> antes = IdsEnCola();

    public ColaPruebas()
    {
        File.WriteAllText(archivo, "prueba de impresion\n");
    }

    public void Dispose()
    {
        foreach (string id in IdsEnCola().Except(antes)) Ejecutar.Correr("cancel", "-x", "Oficina-" + id);
        File.Delete(archivo);
    }

    static List<string> IdsEnCola()
    {
        // Multiline lets ^ match at every line of lpstat -o, so a line such as "Oficina-42 ..."
        // yields "42".
        return Regex.Matches(Ejecutar.Correr("lpstat", "-o", "Oficina").Salida, @"^Oficina-(\d+)", RegexOptions.Multiline)
            .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
    }

    // Samples that monitor prints before its standard input is closed, and its exit code.
    static Tuple<List<string>, int> Monitor(string impresora, int muestras)
    {
        using (var p = Ejecutar.Iniciar("mono", Path.Combine(Ejecutar.Bin, "Programa.exe"), "monitor", impresora, "100"))
        {
            var lineas = new List<string>();
            while (lineas.Count < muestras) lineas.Add(p.StandardOutput.ReadLine());
            // Closing standard input is what stops monitor, which then must exit within 10 s.
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(10000));
            return Tuple.Create(lineas, p.ExitCode);
        }
    }

    string EncolarUno(string nombre)
    {
        Assert.Equal(0, Ejecutar.Programa("raw", "Oficina", archivo, nombre).Codigo);
        // The new job is taken as the last id lpstat lists that was not there when the test began.
        return IdsEnCola().Except(antes).Last();
    }

    [Fact]
    public void ListarMarcaLaPredeterminada()
    {
        var r = Ejecutar.Programa("listar");
        Assert.Equal(0, r.Codigo);
        Assert.Contains("{\"Name\":\"Oficina\",\"Default\":true}", r.Salida);
        Assert.Contains("{\"Name\":\"Etiquetas\",\"Default\":false}", r.Salida);
    }

    [Fact]
    public void InfoDaControladorYPuerto()
    {
        var r = Ejecutar.Programa("info", "Oficina");
        Assert.Equal(0, r.Codigo);
        Assert.StartsWith("{\"Valida\":true", r.Salida);
        Assert.Contains("\"Driver\":\"Generic PostScript Printer\",\"Puerto\":\"file:///dev/null\"}", r.Salida);
    }

    [Fact]
    public void RawEncolaElTrabajoConSuNombre()
    {
        // A job queued with an empty name must be reported as "Documento".
        string id = EncolarUno("Factura 12"), sinNombre = EncolarUno("");
        string muestra = Monitor("Oficina", 1).Item1[0];
        Assert.Contains("{\"Id\":" + id + ",\"Documento\":\"Factura 12\"", muestra);
        Assert.Contains("{\"Id\":" + sinNombre + ",\"Documento\":\"Documento\"", muestra);

        // An unknown printer gives exit code 1 and an error on standard error starting with
        // ERROR=.
        var r = Ejecutar.Programa("raw", "NoExiste", archivo, "x");
        Assert.Equal(1, r.Codigo);
        Assert.StartsWith("ERROR=", r.Error);
    }

    [Fact]
    public void MonitorMuestraLaColaHastaQueSeCierraLaEntrada()
    {
        string id = EncolarUno("Vigilado");
        var m = Monitor("Oficina", 2);
        Assert.Equal(0, m.Item2);
        foreach (string muestra in m.Item1)
        {
            // Oficina is paused, so every sample shows it paused with the queued job still listed.
            Assert.StartsWith("{\"Existe\":true,\"EstadoImpresora\":\"paused\"", muestra);
            Assert.Contains("{\"Id\":" + id + ",\"Documento\":\"Vigilado\"", muestra);
        }

        // A missing printer is reported as Existe false with no jobs, not as a failure.
        Assert.Equal("{\"Existe\":false,\"Trabajos\":[]}", Monitor("NoExiste", 1).Item1[0]);
    }

    [Fact]
    public void CancelarBorraElTrabajo()
    {
        string id = EncolarUno("Para borrar");
        // The extra argument abc must not stop the cancel. Cancelling the same id again returns 1.
        Assert.Equal(0, Ejecutar.Programa("cancelar", "Oficina", id, "abc").Codigo);
        Assert.DoesNotContain(id, IdsEnCola());
        Assert.Equal(1, Ejecutar.Programa("cancelar", "Oficina", id).Codigo);
    }
}
