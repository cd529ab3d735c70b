using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

// Jobs of the tray program with the stand-in bridge from bin/.
public class BandejaPruebas
{
    static readonly string Activo = "– activo (" + Ejecutar.Correr("lpstat", "-e").Salida.Split('\n').Count(l => l.Length > 0) + " impresoras)";

    static int UnPuente()
    {
        Assert.True(Bandeja.Esperar(() => Bandeja.Puentes().Count == 1, 10000));
        return Bandeja.Puentes()[0];
    }

    [Fact]
    public void ArrancaElPuenteSupervisado()
    {
        using (new Bandeja(Bandeja.PuenteExe))
        {
            int pid = UnPuente();
            Assert.Contains("PUENTE_SUPERVISADO=1\0", File.ReadAllText("/proc/" + pid + "/environ"));
            string ping = null;
            Assert.True(Bandeja.Esperar(() =>
            {
                try { ping = new WebClient().DownloadString("http://127.0.0.1:9110/ping"); }
                catch (WebException) { }
                return ping != null;
            }, 10000));
            Assert.Contains("{\"name\":\"Oficina\",\"isDefault\":true}", ping);
            Assert.Contains("{\"name\":\"Etiquetas\",\"isDefault\":false}", ping);
        }
    }

    [Fact]
    public void ElVigilanteReiniciaElPuenteCaido()
    {
        using (var bandeja = new Bandeja(Bandeja.PuenteExe))
        {
            int pid = UnPuente();
            Assert.True(Bandeja.Esperar(() => bandeja.Tooltip.EndsWith(Activo), 15000));
            Ejecutar.Correr("kill", "-9", pid.ToString());
            Assert.True(Bandeja.Esperar(() => Bandeja.Puentes().Any(p => p != pid), 15000));
            Assert.True(Bandeja.Esperar(() => bandeja.Tooltip.EndsWith(Activo), 15000));
        }
    }

    [Fact]
    public void ReiniciarPuenteLoReemplaza()
    {
        using (var bandeja = new Bandeja(Bandeja.PuenteExe))
        {
            int pid = UnPuente();
            bandeja.Clic("Reiniciar puente");
            Assert.DoesNotContain(pid, Bandeja.Puentes());
            Assert.True(Bandeja.Esperar(() => Bandeja.Puentes().Count == 1, 3000));
        }
    }

    [Fact]
    public void SalirDetieneElPuente()
    {
        using (var bandeja = new Bandeja(Bandeja.PuenteExe))
        {
            UnPuente();
            bandeja.Clic("Salir");
            Assert.True(bandeja.Terminada(10000));
            Assert.Empty(Bandeja.Puentes());
        }
    }
}
