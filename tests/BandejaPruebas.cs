/*
 * These tests drive the tray program through Bandeja, which creates it on the shared UI thread and
 * reaches its menu and tooltip. BandejaPruebas waits for exactly one bridge process in /proc, then
 * acts through the menu or by killing processes. It checks the bridge's environment, its /ping
 * answer, the tooltip and the process list. MenuPruebas passes a bridge path with no file, so no
 * bridge runs, and points SCHTASKS_DIR and PATH at temporary folders, restoring them in finally
 * blocks. Both classes share the xUnit collection "Bandeja", so their tests never run in parallel
 * and each starts after the previous Bandeja has been disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

// Jobs of the tray program with the stand-in bridge from bin/.
[Collection("Bandeja")]
public class BandejaPruebas
{
    /// <summary>
    /// Tooltip suffix expected once the bridge is up, computed once from the non-empty lines of
    /// lpstat -e: with two queues it reads "– activo (2 impresoras)".
    /// </summary>
    static readonly string Activo = "– activo (" + Ejecutar.Correr("lpstat", "-e").Salida.Split('\n').Count(l => l.Length > 0) + " impresoras)";

    /// <summary>
    /// Polls /proc for up to 10 s until exactly one bridge is live and fails the test otherwise, so
    /// a leftover second bridge also fails it.
    /// </summary>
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
            // environ entries are NUL-separated, so the trailing \0 matches the value 1 exactly
            // and not a longer value such as 10.
            Assert.Contains("PUENTE_SUPERVISADO=1\0", File.ReadAllText("/proc/" + pid + "/environ"));
            string ping = null;
            // The process can exist before the port is open, so the ping is retried and the
            // WebException from a closed port is swallowed until it answers.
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
            // The bridge is killed only after the tooltip has shown it active, so the final check
            // proves recovery from the crash and not just startup.
            Assert.True(Bandeja.Esperar(() => bandeja.Tooltip.EndsWith(Activo), 15000));
            Ejecutar.Correr("kill", "-9", pid.ToString());
            // Any bridge pid other than the killed one counts as the restarted bridge.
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
            // Clic runs the handler synchronously on the UI thread, so the old process must
            // already be gone when it returns; only the new one gets time to appear.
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
            // Terminada waits for Application.Run to return. After that, no bridge may remain, and
            // Dispose skips clicking Salir again.
            Assert.True(bandeja.Terminada(10000));
            Assert.Empty(Bandeja.Puentes());
        }
    }
}

// The tray menu's "Iniciar con Windows" and "Ver registro", with no bridge. The program's folder
// is the test runner's, so the files it looks for there are put there and removed again.
[Collection("Bandeja")]
public class MenuPruebas
{
    static readonly string Carpeta = Bandeja.Carpeta;
    static readonly string SinPuente = Path.Combine(Ejecutar.Bin, "no-existe.exe");

    /// <summary>
    /// A fresh folder under the temp path, named by a GUID so runs cannot collide.
    /// </summary>
    static string Temporal()
    {
        string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void IniciarConWindowsRegistraYQuitaLaTarea()
    {
        string xml = Path.Combine(Carpeta, "tarea-arranque.xml"), tareas = Temporal();
        string tarea = Path.Combine(tareas, "AnfitrionPrograma Puente Impresion.xml");
        File.Copy(Path.Combine(Ejecutar.Bin, "tarea-arranque.xml"), xml, true);
        // The test expects the task to appear as a file inside SCHTASKS_DIR, so it points that
        // variable at its own empty folder.
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", tareas);
        try
        {
            using (var bandeja = new Bandeja(SinPuente))
            {
                // Before any click the task file does not exist, so the item must be enabled and
                // unchecked.
                var item = bandeja.Abierto("Iniciar con Windows");
                Assert.True(item.Enabled);
                Assert.False(item.Checked);

                // Each click toggles the startup task: this one must create the file, the next one
                // must remove it, and the check mark follows.
                bandeja.Clic("Iniciar con Windows");
                Assert.True(File.Exists(tarea));
                Assert.True(bandeja.Abierto("Iniciar con Windows").Checked);

                bandeja.Clic("Iniciar con Windows");
                Assert.False(File.Exists(tarea));
                Assert.False(bandeja.Abierto("Iniciar con Windows").Checked);

                // schtasks fails when it can't keep the task.
                Environment.SetEnvironmentVariable("SCHTASKS_DIR", "/dev/null/tareas");
                // /dev/null is a file, so nothing can be created under it. The failure must appear
                // as a window text naming exit code 1.
                bandeja.Clic("Iniciar con Windows");
                Assert.Contains("No se pudo cambiar el arranque con Windows (código 1)", bandeja.Ventanas);
            }
        }
        finally
        {
            // Runs even when an assertion fails, so later tests see no task template, no
            // SCHTASKS_DIR and no leftover folder.
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", null);
            File.Delete(xml);
            Directory.Delete(tareas, true);
        }
    }

    [Fact]
    public void VerRegistroAbreElLogOLaCarpeta()
    {
        // Recording notepad.exe and explorer.exe, first on PATH.
        string programas = Temporal(), ejecutados = Path.Combine(programas, "ejecutados");
        // Each script appends its own name and its first argument to ejecutados, recording which
        // program the menu started and on what.
        foreach (string nombre in new[] { "notepad.exe", "explorer.exe" })
        {
            File.WriteAllText(Path.Combine(programas, nombre), "#!/bin/sh\necho \"$(basename \"$0\") $1\" >> '" + ejecutados + "'\n");
            Ejecutar.Correr("chmod", "+x", Path.Combine(programas, nombre));
        }
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", programas + ":" + path);
        string log = Path.Combine(Carpeta, "puente.log"), logTemporal = Path.Combine(Path.GetTempPath(), "puente.log");
        // Any puente.log already in the temp folder is set aside and deleted for the test, then
        // written back in finally.
        string apartado = File.Exists(logTemporal) ? File.ReadAllText(logTemporal) : null;
        try
        {
            File.Delete(logTemporal);
            File.WriteAllText(log, "GET /ping\n");
            using (var bandeja = new Bandeja(SinPuente))
            {
                bandeja.Clic("Ver registro");
                // The program is started without waiting for it, so the test polls for the record
                // file.
                Assert.True(Bandeja.Esperar(() => File.Exists(ejecutados), 5000));
                Assert.Equal("notepad.exe " + log, File.ReadAllText(ejecutados).Trim());

                // With the log gone, the same item must open the program's folder in explorer
                // instead.
                File.Delete(log);
                File.Delete(ejecutados);
                bandeja.Clic("Ver registro");
                Assert.True(Bandeja.Esperar(() => File.Exists(ejecutados), 5000));
                Assert.Equal("explorer.exe " + Carpeta, File.ReadAllText(ejecutados).Trim());
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            File.Delete(log);
            if (apartado != null) File.WriteAllText(logTemporal, apartado);
            Directory.Delete(programas, true);
        }
    }
}
