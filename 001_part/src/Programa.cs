/*
 * Command-line printing helper for Windows. Main reads a command from the first argument, runs one
 * static method for it and maps the outcome to an exit code: 0 for success, 1 for failure with an
 * ERROR= line on standard error, and 2 for usage. Results are written to the shared writer in
 * salida as hand-built JSON, with Json and Num handling escaping and number formatting. Spooler
 * commands open a printer handle and close it in a finally block; variable-size queries call the
 * API once with no buffer to learn the size, allocate unmanaged memory, call again, then free it.
 * Monitor calls Muestra repeatedly until standard input ends or ten minutes pass, while printto
 * and acceso-directo go through the shell instead of the spooler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

// ---------------------------------------------------------------------------
// Auxiliar de impresion.
//
// Uso:
//   listar
//   info <impresora>
//   raw <impresora> <archivo> <trabajo>
//   monitor <impresora> [ms]
//   cancelar <impresora> <id>...
//   printto <archivo> <impresora> <copias>
//   acceso-directo <lnk> <exe> <carpeta> <descripcion>
//   version
// ---------------------------------------------------------------------------
internal static partial class Programa
{
    /// <summary>
    /// Writer for every JSON result, created at the start of Main, so any method that writes to it
    /// needs Main to have run first. AutoFlush pushes each Monitor line out as soon as it is
    /// written.
    /// </summary>
    static TextWriter salida;

    // --------------------- API de impresion raw -----------------------------

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string impresora, out IntPtr h, IntPtr defaults);

    /// <summary>
    /// Every successful OpenPrinter in this class is paired with this call in a finally block.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr h);

    /// <summary>
    /// Returns the new job id, or 0 on failure, which is why Raw tests for zero rather than a bool.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(IntPtr h, int nivel, ref DOC_INFO_1 info);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr h);

    /// <summary>
    /// escritos receives how many bytes the spooler accepted, which Raw compares against the full
    /// length.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(IntPtr h, byte[] datos, int n, out int escritos);

    /// <summary>
    /// Listar calls this twice: first with a null buffer and cb 0 so that only necesario is filled,
    /// then with a buffer of that size; devueltos is the number of records written.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool EnumPrinters(uint flags, string name, int nivel, IntPtr buf, int cb, out int necesario, out int devueltos);

    /// <summary>
    /// With a null buffer, tam receives the needed length in characters, and PredeterminadaActual
    /// uses it to size the StringBuilder.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetDefaultPrinter(StringBuilder buf, ref int tam);

    /// <summary>
    /// Same two-call sizing as EnumPrinters: LeerInfo2 reads necesario from a zero-size request,
    /// then repeats the call with a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetPrinter(IntPtr h, int nivel, IntPtr buf, int cb, out int necesario);

    /// <summary>
    /// primero and numero select jobs by queue position; Muestra always asks for positions 0 to
    /// 254.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool EnumJobs(IntPtr h, int primero, int numero, int nivel, IntPtr buf, int cb, out int necesario, out int devueltos);

    /// <summary>
    /// With nivel 0 and a null buffer, only comando is applied to the job; Cancelar passes
    /// JOB_CONTROL_DELETE.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetJob(IntPtr h, uint trabajo, int nivel, IntPtr buf, uint comando);

    /// <summary>
    /// Printer status names indexed by bit position: entry i is reported when bit i of
    /// PRINTER_INFO_2.Status is set, so the order must stay aligned with the bits. For example, a
    /// Status of 0x401 sets bits 0 and 10, and Muestra reports "paused,printing".
    /// </summary>
    static readonly string[] ESTADOS = {"paused", "error", "pendingdeletion", "paperjam", "paperout", "manualfeed",
        "paperproblem", "offline", "ioactive", "busy", "printing", "outputbinfull", "notavailable", "waiting",
        "processing", "initializing", "warmingup", "tonerlow", "notoner", "pagepunt", "userintervention",
        "outofmemory", "dooropen", "serverunknown", "powersave"};

    /// <summary>
    /// Listar combines both flags (value 6), so local printers and printer connections are listed
    /// together.
    /// </summary>
    const uint PRINTER_ENUM_LOCAL = 2, PRINTER_ENUM_CONNECTIONS = 4;
    /// <summary>
    /// Attribute bit that Muestra tests to fill SinConexion.
    /// </summary>
    const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x400;

    /// <summary>
    /// Managed mirror of the level-2 printer record; field order and types must match the native
    /// layout for PtrToStructure to read it correctly. Its pointers refer into the buffer LeerInfo2
    /// allocates, which is freed before the struct is returned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_INFO_2 {
        public IntPtr pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation,
                      pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    /// <summary>
    /// Level-4 record used by Listar, which needs only the name; its marshalled size is the stride
    /// between records in the enumeration buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_INFO_4 {
        public IntPtr pPrinterName, pServerName;
        public uint Attributes;
    }

    /// <summary>
    /// Level-1 job record read by Muestra. Its string pointers are valid only while the EnumJobs
    /// buffer is allocated, so pDocument is read inside the loop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct JOB_INFO_1 {
        public uint JobId;
        public IntPtr pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    /// <summary>
    /// Eight 16-bit fields embedded in JOB_INFO_1. They give the job struct its full size, and with
    /// it the stride, even though Submitted is never read.
    /// </summary>
    struct SYSTEMTIME {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Millisecond;
    }

    /// <summary>
    /// Raw sets pDatatype to RAW so the spooler passes the file bytes through unprocessed;
    /// pOutputFile is left null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
    }

    /// <summary>
    /// COM view of the shell link object. The methods are declared in vtable order, so none may be
    /// reordered, removed or inserted, even though AccesoDirecto calls only a few of them.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile,
            int cchMaxPath, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName,
            int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir,
            int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs,
            int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath,
            int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    // Objeto de acceso directo del shell (coclass ShellLink), creado con CoCreateInstance.
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink
    {
    }

    /// <summary>
    /// Runs the main thread in a single-threaded apartment, the model expected by the shell COM
    /// object that AccesoDirecto creates.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Wraps the raw standard output stream instead of using Console.Out, so the encoding is
        // always UTF-8 without a byte-order mark, whatever the console code page is.
        salida = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        ((StreamWriter)salida).AutoFlush = true;

        // With no arguments, the usage text is printed and exit code 2 is returned.
        if (args.Length == 0) return Uso();

        // Any exception thrown by a command, such as File.ReadAllBytes on a missing file in Raw,
        // becomes an ERROR= line and exit code 1.
        try
        {
            // The command name is matched case-insensitively. Each case checks its own minimum
            // argument count and falls back to the usage text when too few are given. Extra
            // arguments are ignored, except in cancelar, which treats every argument from index 2
            // on as a job id.
            switch (args[0].ToLowerInvariant())
            {
                // Prints the executing assembly's version and succeeds without touching the
                // spooler.
                case "version":
                    salida.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    return 0;
                case "listar":
                    return Listar();
                case "info":
                    return args.Length >= 2 ? Info(args[1]) : Uso();
                case "raw":
                    return args.Length >= 4 ? Raw(args[1], args[2], args[3]) : Uso();
                // A non-numeric interval also falls back to 500 ms, and Monitor then raises
                // anything below 100 to 100.
                case "monitor":
                    // Estado de la cola a intervalos; por defecto cada 500 ms.
                    return args.Length >= 2 ? Monitor(args[1], args.Length >= 3 ? ParseInt(args[2], 500) : 500) : Uso();
                case "cancelar":
                    // Borrado de los trabajos de la cola que se indiquen por id.
                    return args.Length >= 3 ? Cancelar(args[1], args, 2) : Uso();
                // A copy count that does not parse becomes 1; PrintTo then clamps it to the range
                // 1 to 5.
                case "printto":
                    // Envia un documento a imprimir con el programa que Windows tenga
                    // asociado a su extension (verbo `printto`).
                    return args.Length >= 4 ? PrintTo(args[1], args[2], ParseInt(args[3], 1)) : Uso();
                case "acceso-directo":
                    return args.Length >= 5 ? AccesoDirecto(args[1], args[2], args[3], args[4]) : Uso();
                default:
                    return Uso();
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is written, with no type name or stack trace.
            Console.Error.WriteLine("ERROR=" + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Usage goes to standard error so standard output carries only results; exit code 2 separates
    /// a bad invocation from a failed one (1).
    /// </summary>
    static int Uso()
    {
        Console.Error.WriteLine("Uso: listar | info <impresora> | raw <impresora> <archivo> <trabajo> | monitor <impresora> [ms] | cancelar <impresora> <id>... | printto <archivo> <impresora> <copias> | acceso-directo <lnk> <exe> <carpeta> <descripcion> | version");
        return 2;
    }

    /// <summary>
    /// Returns def when s does not parse, including when s is null. Zero and negative values pass
    /// through, so callers clamp them.
    /// </summary>
    static int ParseInt(string s, int def)
    {
        int v;
        return int.TryParse(s, out v) ? v : def;
    }

    /// <summary>
    /// Reads a null-terminated UTF-16 string from native memory; a zero pointer becomes null, which
    /// Json writes as the literal null.
    /// </summary>
    static string Str(IntPtr p)
    {
        return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);
    }

    /// <summary>
    /// The first call passes no buffer and only asks for the length. If no positive length comes
    /// back, null is returned, and Listar then marks no printer as default.
    /// </summary>
    static string PredeterminadaActual()
    {
        int tam = 0;
        GetDefaultPrinter(null, ref tam);
        if (tam <= 0) return null;
        var buf = new StringBuilder(tam);
        return GetDefaultPrinter(buf, ref tam) ? buf.ToString() : null;
    }

    // Impresoras locales y conectadas, con la marca de la predeterminada.
    static int Listar()
    {
        // Read once before enumeration, so every entry is compared against the same name.
        string predeterminada = PredeterminadaActual();
        uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
        int nec, dev;
        // Sizing call: its return value is ignored and only nec matters. If nec stays 0, an empty
        // array is printed.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out nec, out dev);
        var nombres = new List<string>();
        if (nec > 0)
        {
            var buf = Marshal.AllocHGlobal(nec);
            try
            {
                // A failure on this second call throws, and Main reports it as ERROR= with exit
                // code 1.
                if (!EnumPrinters(flags, null, 4, buf, nec, out nec, out dev))
                    throw new Exception("EnumPrinters fallo (" + Marshal.GetLastWin32Error() + ")");
                int tam = Marshal.SizeOf(typeof(PRINTER_INFO_4));
                // Records sit back to back, so record i starts at buf + i * tam. For example, with
                // a 24-byte record in a 64-bit process, the third record starts at offset 48.
                for (int i = 0; i < dev; i++)
                {
                    var p = (PRINTER_INFO_4)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + i * tam), typeof(PRINTER_INFO_4));
                    string nombre = Str(p.pPrinterName);
                    // Null or empty names are skipped, so the JSON array can be shorter than dev.
                    if (!string.IsNullOrEmpty(nombre)) nombres.Add(nombre);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // Produces an array such as [{"Name":"A","Default":true}]. The default flag compares names
        // ignoring case and is false for every entry when no default printer is known.
        var b = new StringBuilder("[");
        for (int i = 0; i < nombres.Count; i++)
        {
            if (i > 0) b.Append(',');
            b.Append("{\"Name\":").Append(Json(nombres[i]))
             .Append(",\"Default\":").Append(predeterminada != null && string.Equals(predeterminada, nombres[i], StringComparison.OrdinalIgnoreCase) ? "true" : "false")
             .Append('}');
        }
        salida.WriteLine(b.Append(']').ToString());
        return 0;
    }

    // Resolucion, papel, area imprimible, calidad, controlador y puerto de una impresora.
    static int Info(string nombre)
    {
        // Valida is always written; every other field appears only when its source succeeds, so
        // callers must treat each one as optional.
        var b = new StringBuilder("{");
        var ajustes = new PrinterSettings();
        ajustes.PrinterName = nombre;
        // When the name is unknown to PrinterSettings, the Dpi and paper blocks are skipped, and
        // only the spooler level-2 read below is tried.
        bool valida = ajustes.IsValid;
        b.Append("\"Valida\":").Append(valida ? "true" : "false");

        if (valida)
        {
            // Any exception here is swallowed and drops only DpiX and DpiY.
            try
            {
                using (Graphics g = ajustes.CreateMeasurementGraphics())
                {
                    b.Append(",\"DpiX\":").Append(Num(g.DpiX)).Append(",\"DpiY\":").Append(Num(g.DpiY));
                }
            }
            catch { }

            try
            {
                PageSettings pagina = ajustes.DefaultPageSettings;
                // Paper width and height are integers in hundredths of an inch, written as they
                // are; the printable area goes through Num to get invariant decimals.
                b.Append(",\"Papel\":").Append(Json(pagina.PaperSize.PaperName));
                b.Append(",\"PapelAncho\":").Append(pagina.PaperSize.Width).Append(",\"PapelAlto\":").Append(pagina.PaperSize.Height);
                RectangleF area = pagina.PrintableArea;
                b.Append(",\"ImprimibleX\":").Append(Num(area.X)).Append(",\"ImprimibleY\":").Append(Num(area.Y));
                b.Append(",\"ImprimibleAncho\":").Append(Num(area.Width)).Append(",\"ImprimibleAlto\":").Append(Num(area.Height));
                b.Append(",\"Calidad\":").Append(Json(pagina.PrinterResolution.Kind.ToString()));
            }
            catch { }
        }

        PRINTER_INFO_2 info;
        // Opens its own handle by name, and Driver and Puerto are added only when that read
        // succeeds.
        if (LeerInfo2(nombre, out info))
        {
            b.Append(",\"Driver\":").Append(Json(Str(info.pDriverName)));
            b.Append(",\"Puerto\":").Append(Json(Str(info.pPortName)));
        }
        salida.WriteLine(b.Append('}').ToString());
        return 0;
    }

    /// <summary>
    /// Name-based overload: it opens and closes its own handle and asks for the driver and port
    /// strings to be copied, so they stay readable after the spooler buffer is freed.
    /// </summary>
    static bool LeerInfo2(string nombre, out PRINTER_INFO_2 info)
    {
        info = default(PRINTER_INFO_2);
        IntPtr h;
        if (!OpenPrinter(nombre, out h, IntPtr.Zero)) return false;
        try { return LeerInfo2(h, out info, true); }
        finally { ClosePrinter(h); }
    }

    // Lee `PRINTER_INFO_2`. Los punteros apuntan al buffer que se libera aqui, asi que
    // se anulan todos; el controlador y el puerto se copian aparte si se piden.
    static bool LeerInfo2(IntPtr h, out PRINTER_INFO_2 info, bool copiarTextos)
    {
        info = default(PRINTER_INFO_2);
        int nec;
        GetPrinter(h, 2, IntPtr.Zero, 0, out nec);
        if (nec <= 0) return false;
        var buf = Marshal.AllocHGlobal(nec);
        try
        {
            if (!GetPrinter(h, 2, buf, nec, out nec)) return false;
            // At this point every pointer in info refers into buf, which the finally block frees,
            // so each one is either replaced by a separate copy or set to zero.
            info = (PRINTER_INFO_2)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_2));
            info.pDriverName = copiarTextos ? Copia(info.pDriverName) : IntPtr.Zero;
            info.pPortName = copiarTextos ? Copia(info.pPortName) : IntPtr.Zero;
            info.pPrinterName = IntPtr.Zero;
            info.pServerName = IntPtr.Zero;
            info.pShareName = IntPtr.Zero;
            info.pComment = IntPtr.Zero;
            info.pLocation = IntPtr.Zero;
            info.pDevMode = IntPtr.Zero;
            info.pSepFile = IntPtr.Zero;
            info.pPrintProcessor = IntPtr.Zero;
            info.pDatatype = IntPtr.Zero;
            info.pParameters = IntPtr.Zero;
            info.pSecurityDescriptor = IntPtr.Zero;
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// Duplicates a native UTF-16 string into a new HGlobal block; a zero pointer stays zero.
    /// </summary>
    static IntPtr Copia(IntPtr p)
    {
        return p == IntPtr.Zero ? IntPtr.Zero : Marshal.StringToHGlobalUni(Marshal.PtrToStringUni(p));
    }

    // Envia el contenido de un archivo tal cual a la cola, como un trabajo RAW de una pagina.
    static int Raw(string impresora, string archivo, string trabajo)
    {
        // The whole file is read into memory before the printer is opened.
        byte[] datos = File.ReadAllBytes(archivo);
        IntPtr h;
        if (!OpenPrinter(impresora, out h, IntPtr.Zero))
            return Falla("No se pudo abrir la impresora (" + Marshal.GetLastWin32Error() + ")");
        try
        {
            var doc = new DOC_INFO_1();
            // An empty job name becomes a fixed default, so the queue always shows a document
            // name.
            doc.pDocName = string.IsNullOrEmpty(trabajo) ? "Documento" : trabajo;
            doc.pDatatype = "RAW";
            // The calls must nest in order: start document, start page, write, end page, end
            // document. The finally blocks end the document and close the handle on every path
            // once each was opened.
            if (StartDocPrinter(h, 1, ref doc) == 0)
                return Falla("StartDocPrinter fallo (" + Marshal.GetLastWin32Error() + ")");
            try
            {
                if (!StartPagePrinter(h))
                    return Falla("StartPagePrinter fallo (" + Marshal.GetLastWin32Error() + ")");
                int escritos;
                bool ok = WritePrinter(h, datos, datos.Length, out escritos);
                // The error code is captured right after WritePrinter, before EndPagePrinter can
                // overwrite the last error.
                int error = Marshal.GetLastWin32Error();
                EndPagePrinter(h);
                // A short write counts as failure even when WritePrinter returned true; for
                // example, 4000 of 4096 bytes gives "WritePrinter escribio 4000 de 4096 bytes" and
                // exit 1.
                if (!ok || escritos != datos.Length)
                    return Falla("WritePrinter escribio " + escritos + " de " + datos.Length + " bytes (" + error + ")");
                return 0;
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Uses the same ERROR= format and exit code 1 as the catch in Main, so callers see a single
    /// failure shape.
    /// </summary>
    static int Falla(string mensaje)
    {
        Console.Error.WriteLine("ERROR=" + mensaje);
        return 1;
    }

    // Escribe una muestra del estado de la cola en cada intervalo.
    static int Monitor(string impresora, int intervaloMs)
    {
        // Minimo de 100 ms por si se pide una frecuencia invalida.
        if (intervaloMs < 100) intervaloMs = 100;

        // El programa termina en cuanto se cierra la entrada estandar.
        var hiloEntrada = new Thread(delegate()
        {
            // Reading one byte blocks until input arrives or the stream ends. Either outcome, or
            // an exception, ends the whole process with exit code 0.
            try { Console.OpenStandardInput().Read(new byte[1], 0, 1); }
            catch { }
            Environment.Exit(0);
        });
        // A background thread, so it does not keep the process alive once the sampling loop
        // returns.
        hiloEntrada.IsBackground = true;
        hiloEntrada.Start();

        // Tope de seguridad: a los 10 min termina solo.
        DateTime fin = DateTime.UtcNow.AddMinutes(10);
        // Each cycle takes the interval plus the time Muestra needs, so at 500 ms the loop writes
        // at most about 1200 lines before the ten-minute limit.
        while (DateTime.UtcNow < fin)
        {
            // One JSON line per sample; a printer that cannot be opened still yields a line with
            // Existe false, and the loop keeps running.
            salida.WriteLine(Muestra(impresora));
            Thread.Sleep(intervaloMs);
        }
        return 0;
    }

    // Estado y trabajos de una cola leidos con `PRINTER_INFO_2` y `EnumJobs`.
    // `Trabajos[].Estado` es el bitmask crudo de `JOB_INFO_1.Status`.
    static string Muestra(string impresora)
    {
        // For an idle queue, the result looks like
        // {"Existe":true,"EstadoImpresora":"","SinConexion":false,"Trabajos":[]}.
        IntPtr h;
        if (!OpenPrinter(impresora, out h, IntPtr.Zero))
            return "{\"Existe\":false,\"Trabajos\":[]}";
        try
        {
            var b = new StringBuilder("{\"Existe\":true");

            PRINTER_INFO_2 info;
            int nec, dev;
            // Strings are not copied, since only Status and Attributes are used. If this read
            // fails, the status fields are left out but jobs are still listed.
            if (LeerInfo2(h, out info, false))
            {
                var nombres = new List<string>();
                for (int i = 0; i < ESTADOS.Length; i++)
                    if (((int)info.Status & (1 << i)) != 0) nombres.Add(ESTADOS[i]);
                // Names are joined with commas into one string, which is empty when no listed bit
                // is set.
                b.Append(",\"EstadoImpresora\":").Append(Json(string.Join(",", nombres.ToArray())));
                // Modo sin conexion de la cola: si esta activo el spooler guarda los trabajos.
                b.Append(",\"SinConexion\":").Append((info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 ? "true" : "false");
            }

            b.Append(",\"Trabajos\":[");
            // `EnumJobs` con `cb = 0` devuelve `ERROR_INSUFFICIENT_BUFFER` y la talla
            // necesaria; hay que pedir el buffer y llamar otra vez.
            EnumJobs(h, 0, 255, 1, IntPtr.Zero, 0, out nec, out dev);
            if (nec > 0)
            {
                var buf = Marshal.AllocHGlobal(nec);
                try
                {
                    // If this second call fails, the Trabajos array is left empty instead of
                    // raising an error.
                    if (EnumJobs(h, 0, 255, 1, buf, nec, out nec, out dev))
                    {
                        int tam = Marshal.SizeOf(typeof(JOB_INFO_1));
                        for (int i = 0; i < dev; i++)
                        {
                            // Same stride rule as in Listar, using the size of JOB_INFO_1.
                            var j = (JOB_INFO_1)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + i * tam), typeof(JOB_INFO_1));
                            if (i > 0) b.Append(',');
                            // Documento falls back to an empty string instead of null; Estado is
                            // the raw job status number, not decoded the way the printer status
                            // is.
                            b.Append("{\"Id\":").Append(j.JobId)
                             .Append(",\"Documento\":").Append(Json(Str(j.pDocument) ?? ""))
                             .Append(",\"Estado\":").Append(j.Status)
                             .Append(",\"Paginas\":").Append(j.TotalPages)
                             .Append(",\"Impresas\":").Append(j.PagesPrinted).Append('}');
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return b.Append("]}").ToString();
        }
        finally { ClosePrinter(h); }
    }

    // Borrado de trabajos de la cola por id (`SetJob` con `JOB_CONTROL_DELETE`).
    const uint JOB_CONTROL_DELETE = 5;

    /// <summary>
    /// Job ids start at args[desde]. Tokens that are not unsigned integers are skipped without
    /// counting as failures, so exit 0 means every parsed id was deleted. For example, "12 x 15"
    /// with the deletion of 15 failing gives fallos = 1 and exit 1.
    /// </summary>
    static int Cancelar(string impresora, string[] args, int desde)
    {
        IntPtr h;
        if (!OpenPrinter(impresora, out h, IntPtr.Zero)) return Falla("No se pudo abrir la impresora");
        try
        {
            int fallos = 0;
            for (int i = desde; i < args.Length; i++)
            {
                uint id;
                if (uint.TryParse(args[i], out id) && !SetJob(h, id, 0, IntPtr.Zero, JOB_CONTROL_DELETE))
                    fallos++;
            }
            return fallos == 0 ? 0 : 1;
        }
        finally { ClosePrinter(h); }
    }

    // Envia un documento a imprimir con el programa asociado via el verbo `printto`,
    // una vez por copia, entre 1 y 5 copias.
    static int PrintTo(string archivo, string impresora, int copias)
    {
        // Copy counts are clamped: 0 or a negative number becomes 1, and 9 becomes 5.
        if (copias < 1) copias = 1;
        if (copias > 5) copias = 5;

        for (int i = 0; i < copias; i++)
        {
            // Each copy is a separate shell launch of the file's printto verb. An exception from
            // Process.Start ends the loop, and Main reports it after any earlier copies have
            // already been launched.
            var psi = new System.Diagnostics.ProcessStartInfo(archivo);
            psi.Verb = "printto";
            // The printer name is the only argument, wrapped in quotes with any embedded quotes
            // removed so it stays a single argument; a null name becomes empty quotes.
            psi.Arguments = "\"" + (impresora ?? "").Replace("\"", "") + "\"";
            psi.UseShellExecute = true;
            // El lector se abre minimizado para que no robe el foco.
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
            // The Process object is disposed at once without waiting, so copies start back to back
            // and exit 0 does not mean printing has finished.
            using (System.Diagnostics.Process.Start(psi)) { }
        }
        return 0;
    }

    // Crea o sobrescribe un acceso directo al ejecutable indicado.
    static int AccesoDirecto(string lnk, string exe, string carpeta, string descripcion)
    {
        // Creating the coclass and casting it to the interface gives a shell link object to fill
        // in and then save through IPersistFile.
        var enlace = (IShellLinkW)new ShellLink();
        enlace.SetPath(exe);
        enlace.SetWorkingDirectory(carpeta);
        enlace.SetDescription(descripcion);
        enlace.SetShowCmd(7);
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)enlace).Save(lnk, true);
        return 0;
    }

    // --------------------- utilidades ---------------------------------------

    // Escapa en JSON todo lo que no sea ASCII imprimible.
    static string Json(string s)
    {
        if (s == null) return "null";
        var b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"') b.Append("\\\"");
            else if (c == '\\') b.Append("\\\\");
            else if (c < 0x20 || c > 0x7e) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    // Numeros en cultura invariante.
    static string Num(float v) { return ((double)v).ToString("0.###", CultureInfo.InvariantCulture); }
}
