using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Mantiene vivo el motor del programa con el mínimo de recursos necesario:
// una ventana invisible, un ícono cerca del reloj y, cada 5 segundos,
// una consulta al motor. El estado se abre en el navegador desde el GUI
// del motor (http://127.0.0.1:9110/).
internal static class AnfitrionPrograma
{
    [STAThread]
    static int Main(string[] args)
    {
        // Una segunda ejecución no debe competir con la del ícono: encuentra
        // el programa en marcha y termina enseguida.
        bool primero;
        string marca = Marca();
        // Non-alphanumeric characters are stripped so the product name cannot put a backslash or
        // other stray character into the session-local mutex name.
        using (var exclusion = new Mutex(true,
            @"Local\" + Regex.Replace(marca, "[^A-Za-z0-9]", "") + "PuenteImpresionAnfitrion",
            out primero))
        {
            if (!primero)
                return 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Anfitrion(marca, args));
            // Keeps the mutex referenced, and so held, until the message loop ends.
            GC.KeepAlive(exclusion);
        }
        return 0;
    }

    // Marca con la que se muestra: la primera palabra del nombre del producto.
    internal static string Marca()
    {
        object[] partes = Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyProductAttribute), false);
        string producto = partes.Length > 0
            ? ((AssemblyProductAttribute)partes[0]).Product : "Puente";
        int espacio = producto.IndexOf(' ');
        // Example: "Acme Print Bridge" gives "Acme". A name without a space, or one that starts
        // with a space, is returned whole.
        return espacio > 0 ? producto.Substring(0, espacio) : producto;
    }
}

internal sealed class Anfitrion : ApplicationContext
{
    private const string URL = "http://127.0.0.1:9110/";

    private readonly string marca;
    private readonly string carpeta;
    private readonly string puenteExe;
    private readonly NotifyIcon icono;
    private readonly Icon iconoNormal;
    private readonly System.Windows.Forms.Timer reloj;
    private readonly ToolStripMenuItem itemInicio;

    private Process puente;
    private int fallosPing;
    private int esperaSeg = 5;                 // retraso antes de un nuevo arranque
    private DateTime proximoArranque = DateTime.MinValue;
    private bool saliendo;

    public Anfitrion(string marca, string[] args)
    {
        this.marca = marca;
        carpeta = Path.GetDirectoryName(Application.ExecutablePath);
        string nombre = Path.GetFileNameWithoutExtension(Application.ExecutablePath)
            + "-bridge-win.exe";
        // The bound i + 1 ensures the flag has a value. If the flag is repeated, the last one
        // wins.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--puente") nombre = args[i + 1];
        puenteExe = Path.Combine(carpeta, nombre);

        try { iconoNormal = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { iconoNormal = SystemIcons.Application; }
        icono = new NotifyIcon();
        icono.Icon = iconoNormal;

        var menu = new ContextMenuStrip();
        var abrir = new ToolStripMenuItem("Abrir estado", null, (s, e) => AbrirEstado());
        abrir.Font = new Font(abrir.Font, FontStyle.Bold);   // acción principal del doble clic
        menu.Items.Add(abrir);
        menu.Items.Add(new ToolStripMenuItem("Ver registro", null, (s, e) => VerRegistro()));
        menu.Items.Add(new ToolStripMenuItem("Reiniciar puente", null, (s, e) => Reiniciar()));
        menu.Items.Add(new ToolStripSeparator());
        itemInicio = new ToolStripMenuItem("Iniciar con Windows", null,
            (s, e) => AlternarInicio());
        menu.Items.Add(itemInicio);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Salir", null, (s, e) => Salir()));
        menu.Opening += (s, e) =>
        {
            itemInicio.Checked = TareaExiste();
            // Without the XML the task can still be removed if it is already registered, but it
            // cannot be created.
            itemInicio.Enabled = File.Exists(XmlTarea()) || itemInicio.Checked;
        };
        icono.ContextMenuStrip = menu;
        icono.DoubleClick += (s, e) => AbrirEstado();
        Tooltip("iniciando…");
        icono.Visible = true;

        reloj = new System.Windows.Forms.Timer();
        reloj.Interval = 5000;
        reloj.Tick += (s, e) => Vigilar();

        Arrancar();
        reloj.Start();
    }

    // Título con el nombre del producto. El tooltip admite como máximo
    // 63 caracteres; lo que sobra se recorta.
    private string Titulo() { return marca + " Impresión"; }

    private void Tooltip(string estado)
    {
        string texto = Titulo() + " – " + estado;
        // NotifyIcon throws if its text is longer than 63 characters.
        icono.Text = texto.Length > 63 ? texto.Substring(0, 63) : texto;
    }

    private void Arrancar()
    {
        if (saliendo) return;
        if (!File.Exists(puenteExe)) { Alerta("falta " + Path.GetFileName(puenteExe)); return; }
        try
        {
            var psi = new ProcessStartInfo(puenteExe);
            psi.WorkingDirectory = carpeta;
            // Environment variables can only be passed with UseShellExecute off.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.EnvironmentVariables["PUENTE_SUPERVISADO"] = "1";
            puente = Process.Start(psi);
            fallosPing = 0;
        }
        catch (Exception e) { Alerta("no arranca: " + e.Message); }
    }

    private void Detener()
    {
        try
        {
            if (puente != null && !puente.HasExited)
            {
                puente.Kill();
                // Waits up to 3 seconds so the old process has ended before a new one starts.
                // Errors are ignored, for example when the process exits between the check and
                // Kill.
                puente.WaitForExit(3000);
            }
        }
        catch { }
        if (puente != null) puente.Dispose();
        puente = null;
    }

    private void Vigilar()
    {
        int impresoras;
        if (Ping(out impresoras))
        {
            fallosPing = 0;
            esperaSeg = 5;
            icono.Icon = iconoNormal;
            Tooltip("activo (" + impresoras + (impresoras == 1
                ? " impresora)" : " impresoras)"));
            return;
        }

        // El motor no responde. Se reinicia; con un poco de paciencia si
        // el proceso aún figura vivo.
        bool vivo = puente != null && !puente.HasExited;
        // A live process is given three failed pings; it is restarted on the fourth consecutive
        // failure, about 20 seconds at the 5-second interval.
        if (vivo && ++fallosPing < 4)
            return;

        Alerta(vivo ? "no responde, reiniciando" : "detenido, reiniciando");
        // While the delay runs, the warning is shown but nothing is restarted.
        if (DateTime.Now < proximoArranque) return;   // aún cumpliendo el retraso
        Detener();
        Arrancar();
        proximoArranque = DateTime.Now.AddSeconds(esperaSeg);
        // The delay doubles after each restart and is capped at 60 seconds: 5, 10, 20, 40, 60, 60…
        // A successful ping resets it to 5.
        esperaSeg = Math.Min(esperaSeg * 2, 60);
    }

    private void Alerta(string estado)
    {
        icono.Icon = SystemIcons.Warning;
        Tooltip(estado);
    }

    private static bool Ping(out int impresoras)
    {
        impresoras = 0;
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(URL + "ping");
            // The 2.5-second timeout stays below the 5-second tick. The request runs on the UI
            // thread and blocks the menu while it waits.
            req.Timeout = 2500;
            // Without a proxy, the loopback request does not go through the system proxy.
            req.Proxy = null;
            using (WebResponse resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
            {
                string s = sr.ReadToEnd();
                if (s.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                    return false;
                // Cada impresora de la respuesta trae un campo "isDefault".
                impresoras = Regex.Matches(s, "\"isDefault\"").Count;
                return true;
            }
        }
        catch { return false; }
    }

    private void AbrirEstado()
    {
        try { Process.Start(URL); } catch { }
    }

    private void VerRegistro()
    {
        string log1 = Path.Combine(carpeta, "puente.log");
        string log2 = Path.Combine(Path.GetTempPath(), "puente.log");
        string abrir = File.Exists(log1) ? log1 : log2;
        try
        {
            if (File.Exists(abrir))
                Process.Start("notepad.exe", "\"" + abrir + "\"");
            else
                Process.Start("explorer.exe", "\"" + carpeta + "\"");
        }
        catch { }
    }

    private void Reiniciar()
    {
        Detener();
        // A manual restart clears the backoff and starts the bridge immediately.
        esperaSeg = 5;
        proximoArranque = DateTime.MinValue;
        Tooltip("reiniciando…");
        Arrancar();
    }

    // ---------------------------------------------------------------
    // Inicio con Windows: una tarea programada descrita en un XML junto al
    // programa (el nombre sale del propio XML para que lo registrado y lo
    // que se desregistra siempre sean la misma tarea).
    private string XmlTarea()
    {
        return Path.Combine(carpeta, "tarea-arranque.xml");
    }

    // El nombre que se quita es el que trae el XML registrado; así, aunque
    // cambiara la marca entre versiones, siempre se quita la misma tarea.
    private string NombreTarea()
    {
        try
        {
            Match m = Regex.Match(File.ReadAllText(XmlTarea()), @"<URI>\\([^<]+)</URI>");
            // The name is HTML-decoded because the XML escapes it. Quotes are removed because the
            // name is passed inside a quoted argument.
            if (m.Success) return WebUtility.HtmlDecode(m.Groups[1].Value).Replace("\"", "");
        }
        catch { }
        return marca + " Puente Impresion";
    }

    private bool TareaExiste()
    {
        return Schtasks("/Query /TN \"" + NombreTarea() + "\"") == 0;
    }

    private void AlternarInicio()
    {
        string nombre = NombreTarea();
        // A result of 0 means schtasks succeeded. Any other code, including -1 when it could not
        // run, is reported in the balloon.
        int code = TareaExiste()
            ? Schtasks("/Delete /TN \"" + nombre + "\" /F")
            : Schtasks("/Create /TN \"" + nombre + "\" /XML \"" + XmlTarea() + "\" /F");
        if (code != 0)
            icono.ShowBalloonTip(5000, Titulo(),
                "No se pudo cambiar el arranque con Windows (código " + code + ").",
                ToolTipIcon.Warning);
    }

    private static int Schtasks(string argumentos)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe", argumentos);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Se leen las salidas redirigidas y se espera un máximo de 15 s.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                // Both pipes are read to the end before waiting, so a full output buffer cannot
                // block schtasks. If it is still running after 15 seconds, reading ExitCode throws
                // and -1 is returned.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                return p.ExitCode;
            }
        }
        catch { return -1; }
    }

    private void Salir()
    {
        // Setting this first stops ExitThreadCore from repeating the shutdown and stops Arrancar
        // from starting the bridge again.
        saliendo = true;
        reloj.Stop();
        Detener();
        icono.Visible = false;
        icono.Dispose();
        ExitThread();
    }

    protected override void ExitThreadCore()
    {
        // Un cierre que no pasa por Salir también detiene el motor.
        if (!saliendo)
        {
            saliendo = true;
            Detener();
            icono.Visible = false;
        }
        base.ExitThreadCore();
    }
}
