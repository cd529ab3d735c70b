using System;
using Xunit;

public class ProgramaPruebas
{
    internal const string UsoPrefijo = "Uso: listar | info <impresora>";

    [Fact]
    public void VersionYUso()
    {
        var r = Ejecutar.Programa("version");
        Assert.Equal(0, r.Codigo);
        Assert.Equal("1.0.0.0", r.Salida.Trim());

        foreach (var args in new[] { new string[0], new[] { "desconocido" }, new[] { "info" } })
        {
            r = Ejecutar.Programa(args);
            Assert.Equal(2, r.Codigo);
            Assert.StartsWith(UsoPrefijo, r.Error);
        }
    }
}
