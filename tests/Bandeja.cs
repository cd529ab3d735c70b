using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The tray program's Anfitrion, created as AnfitrionPrograma.Main creates it, on a UI thread of
// its own with a message loop; its menu and tooltip are reached through its NotifyIcon.
internal sealed class Bandeja : IDisposable
{
    public static readonly string PuenteExe = Path.Combine(Ejecutar.Bin, "AnfitrionPrograma-bridge-win.exe");
    // The program's folder: under the test runner, the runner's. The bridge logs there.
    public static readonly string Carpeta = Path.GetDirectoryName(Application.ExecutablePath);
    static readonly string Log = Path.Combine(Carpeta, "puente.log");
    static readonly Assembly Anfitrion = Assembly.LoadFrom(Path.Combine(Ejecutar.Bin, "AnfitrionPrograma.exe"));
    const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    // Mono's Windows Forms posts WM_QUIT to the first UI thread, so every Anfitrion runs on that one.
    static readonly BlockingCollection<Action> Pendientes = new BlockingCollection<Action>();
    static Control ui;

    readonly ManualResetEvent terminada = new ManualResetEvent(false);
    readonly bool habiaLog = File.Exists(Log);
    NotifyIcon icono;

    static Control IniciarHilo()
    {
        Control control = null;
        var listo = new ManualResetEvent(false);
        var hilo = new Thread(() =>
        {
            control = new Control();
            control.CreateControl();
            listo.Set();
            foreach (Action accion in Pendientes.GetConsumingEnumerable()) accion();
        });
        hilo.IsBackground = true;
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        listo.WaitOne();
        return control;
    }

    public Bandeja(string puente)
    {
        ui = ui ?? IniciarHilo();
        var listo = new ManualResetEvent(false);
        Pendientes.Add(() =>
        {
            object marca = Anfitrion.GetType("AnfitrionPrograma").GetMethod("Marca", Privado).Invoke(null, null);
            Type tipo = Anfitrion.GetType("Anfitrion");
            var contexto = (ApplicationContext)Activator.CreateInstance(tipo, marca, new[] { "--puente", puente });
            icono = (NotifyIcon)tipo.GetField("icono", Privado).GetValue(contexto);
            listo.Set();
            Application.Run(contexto);
            terminada.Set();
        });
        listo.WaitOne();
    }

    public T EnUi<T>(Func<T> f)
    {
        return (T)ui.Invoke(f);
    }

    ToolStripMenuItem Item(string texto)
    {
        return icono.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == texto);
    }

    // Shows and closes the menu, so that its Opening handler sets the item as a user sees it.
    public ToolStripMenuItem Abierto(string texto)
    {
        return EnUi(() =>
        {
            icono.ContextMenuStrip.Show();
            icono.ContextMenuStrip.Close();
            return Item(texto);
        });
    }

    // Texts of the open windows; Mono shows a balloon as a window of its own.
    public string Ventanas { get { return EnUi(() => string.Join("\n", Application.OpenForms.Cast<Form>().Select(f => f.Text))); } }

    public void Clic(string texto)
    {
        EnUi(() => { Item(texto).PerformClick(); return 0; });
    }

    public string Tooltip { get { return EnUi(() => icono.Text); } }

    public bool Terminada(int ms) { return terminada.WaitOne(ms); }

    public void Dispose()
    {
        if (!terminada.WaitOne(0)) Clic("Salir");
        terminada.WaitOne(10000);
        foreach (int pid in Puentes()) Ejecutar.Correr("kill", pid.ToString());
        if (!habiaLog) File.Delete(Log);
    }

    // Live bridge processes, as /proc shows them.
    public static List<int> Puentes()
    {
        var pids = new List<int>();
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            int pid;
            try
            {
                if (int.TryParse(Path.GetFileName(d), out pid) && File.ReadAllText(d + "/cmdline").Contains(PuenteExe)) pids.Add(pid);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return pids;
    }

    public static bool Esperar(Func<bool> condicion, int ms)
    {
        for (DateTime fin = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < fin; Thread.Sleep(200))
            if (condicion()) return true;
        return condicion();
    }
}
