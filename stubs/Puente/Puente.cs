// Stand-in for the print bridge engine (AnfitrionPrograma-bridge-win.exe) that the tray program
// starts and supervises. It listens on http://127.0.0.1:9110/ until it is killed; /ping and /
// answer the printers that the helper's `Programa.exe listar`, beside it, reports; each request
// is logged to puente.log in the working folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal static class Puente
{
    static int Main()
    {
        var oyente = new HttpListener();
        oyente.Prefixes.Add("http://127.0.0.1:9110/");
        oyente.Start();
        while (true)
        {
            HttpListenerContext contexto = oyente.GetContext();
            try { Atender(contexto); }
            catch (Exception e) { Registrar("ERROR " + e.Message); }
            finally { contexto.Response.Close(); }
        }
    }

    static void Registrar(string linea)
    {
        File.AppendAllText("puente.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linea + Environment.NewLine);
    }

    static void Atender(HttpListenerContext contexto)
    {
        string ruta = contexto.Request.Url.AbsolutePath;
        Registrar(contexto.Request.HttpMethod + " " + ruta);
        List<Match> impresoras = ruta == "/ping" || ruta == "/" ? Impresoras() : null;
        var b = new StringBuilder();
        string tipo = "application/json";
        if (ruta == "/ping" && impresoras == null)
            b.Append("{\"ok\":false}");
        else if (ruta == "/ping")
        {
            b.Append("{\"ok\":true,\"printers\":[");
            for (int i = 0; i < impresoras.Count; i++)
                b.Append(i > 0 ? "," : "").Append("{\"name\":").Append(impresoras[i].Groups[1].Value)
                 .Append(",\"isDefault\":").Append(impresoras[i].Groups[2].Value).Append('}');
            b.Append("]}");
        }
        else if (ruta == "/")
        {
            tipo = "text/html; charset=utf-8";
            b.Append("<!DOCTYPE html><html><head><title>Puente de impresión</title></head><body><h1>Impresoras</h1><ul>");
            foreach (Match m in impresoras ?? new List<Match>())
            {
                string nombre = Regex.Unescape(m.Groups[1].Value.Trim('"'));
                b.Append("<li>").Append(WebUtility.HtmlEncode(nombre)).Append(m.Groups[2].Value == "true" ? " (predeterminada)" : "").Append("</li>");
            }
            b.Append(impresoras == null ? "</ul><p>El auxiliar no responde.</p>" : "</ul>").Append("</body></html>");
        }
        else
        {
            contexto.Response.StatusCode = 404;
            b.Append("{\"ok\":false}");
        }
        byte[] datos = new UTF8Encoding(false).GetBytes(b.ToString());
        contexto.Response.ContentType = tipo;
        contexto.Response.ContentLength64 = datos.Length;
        contexto.Response.OutputStream.Write(datos, 0, datos.Length);
    }

    // Each printer's JSON name and its Default flag from `Programa.exe listar`; null when it fails.
    static List<Match> Impresoras()
    {
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Programa.exe"), "listar");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) return null;
            var lista = new List<Match>();
            foreach (Match m in Regex.Matches(salida, "\\{\"Name\":(\"(?:[^\"\\\\]|\\\\.)*\"),\"Default\":(true|false)\\}"))
                lista.Add(m);
            return lista;
        }
    }
}
