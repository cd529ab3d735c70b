/*
 * These tests check Programa.exe's version text and its usage error. They also check that
 * acceso-directo writes a link as key=value lines and overwrites an existing one.
 */
using System;
using System.IO;
using Xunit;

public class ProgramaPruebas
{
    [Fact]
    public void VersionYUso()
    {
        var r = Ejecutar.Programa("version");
        Assert.Equal(0, r.Codigo);
        Assert.Equal("1.0.0.0", r.Salida.Trim());

        // No arguments, an unknown command and info without a printer must each print the usage
        // text on standard error and exit with code 2.
        foreach (var args in new[] { new string[0], new[] { "desconocido" }, new[] { "info" } })
        {
            r = Ejecutar.Programa(args);
            Assert.Equal(2, r.Codigo);
            Assert.StartsWith("Uso: listar | info <impresora>", r.Error);
        }
    }

    [Fact]
    public void AccesoDirectoCreaYReemplazaElArchivo()
    {
        string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        try
        {
            string lnk = Path.Combine(carpeta, "Programa.lnk");
            Assert.Equal(0, Ejecutar.Programa("acceso-directo", lnk, "/opt/a/Programa.exe", "/opt/a", "Programa de impresión").Codigo);
            Assert.Equal(new[] { "Destino=/opt/a/Programa.exe", "Carpeta=/opt/a", "Descripcion=Programa de impresión", "Mostrar=7" },
                File.ReadAllLines(lnk));

            Assert.Equal(0, Ejecutar.Programa("acceso-directo", lnk, "/opt/b/Otro.exe", "/opt/b", "Otro").Codigo);
            // The second call targets the same path, so its first line shows the file was
            // replaced.
            Assert.Equal("Destino=/opt/b/Otro.exe", File.ReadAllLines(lnk)[0]);

            // When the link's parent folder does not exist, acceso-directo must exit with code 1.
            Assert.Equal(1, Ejecutar.Programa("acceso-directo", Path.Combine(carpeta, "no", "a.lnk"), "/a", "/", "x").Codigo);
        }
        finally { Directory.Delete(carpeta, true); }
    }
}
