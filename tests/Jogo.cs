// What the tests share: the example's host, loaded once per process, a release feed on 127.0.0.1
// whose answer a test sets, images made in code, and reflection into the plug-in's internals.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ManagerPicture;
using ManagerPicture.Exemplo;
using StbImageWriteSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagerPicture.Tests;

internal static class Jogo
{
    /// <summary>
    /// The host, started once by the static constructor and shared by every test; the assembly
    /// attribute runs tests one at a time, so they take turns with it and with the feed fields
    /// below.
    /// </summary>
    public static readonly Anfitriao A;
    /// <summary>The feed's answer: status and body; Segurar holds it back until set.</summary>
    public static volatile int Status = 200;
    public static volatile string Corpo = "{\"tag_name\":\"v1.0.3\",\"html_url\":\"http://127.0.0.1/r\"}";
    /// <summary>
    /// Starts set, so replies go out at once; a test that resets it keeps the feed thread waiting
    /// before it answers, until it is set again.
    /// </summary>
    public static readonly ManualResetEventSlim Segurar = new(true);
    public static readonly string Pasta = Path.Combine(AppContext.BaseDirectory, "managers");

    /// <summary>
    /// Runs once per process before Jogo is first used; the feed, the environment variable pointing
    /// at it and the language are all in place before Anfitriao.Iniciar starts the host.
    /// </summary>
    static Jogo()
    {
        // What an interrupted run left behind.
        foreach (var velho in new[] { "button-positions.txt", "diagnostics.txt", "ui-dump.txt", "ui-dump-tela.txt" })
            File.Delete(AoLado(velho));
        if (Directory.Exists(Pasta)) Directory.Delete(Pasta, true);
        // Binding port 0 lets the system pick a free port; this listener only serves to learn the
        // number, which the HttpListener then takes.
        var porta = new TcpListener(IPAddress.Loopback, 0);
        porta.Start();
        int numero = ((IPEndPoint)porta.LocalEndpoint).Port;
        porta.Stop();
        var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{numero}/");
        feed.Start();
        // A background thread, so it doesn't keep the process alive; it answers one request at a
        // time with whatever Status and Corpo hold when the reply is written.
        new Thread(() =>
        {
            while (true)
            {
                var contexto = feed.GetContext();
                Segurar.Wait();
                contexto.Response.StatusCode = Status;
                var bytes = Encoding.UTF8.GetBytes(Corpo);
                contexto.Response.OutputStream.Write(bytes);
                contexto.Response.Close();
            }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("FMMANAGERPHOTO_ATUALIZACAO", $"http://127.0.0.1:{numero}/latest.json");
        SI.Translation.TranslationManager.CurrentLanguage = "English";
        A = Anfitriao.Iniciar();
    }

    /// <summary>
    /// The count of log lines so far; pass it to Desde or Esperar so that only lines logged
    /// afterwards are looked at.
    /// </summary>
    public static int Marca() => A.Linhas().Length;

    public static string[] Desde(int marca) => A.Linhas().Skip(marca).ToArray();

    /// <summary>Waits up to 10 s for a log line after the mark that contains the text.</summary>
    public static string Esperar(int marca, string texto)
    {
        // 200 tries 50 ms apart make the 10 s; null when no line turns up.
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
            if (Desde(marca).FirstOrDefault(l => l.Contains(texto)) is { } linha) return linha;
        return null;
    }

    public static byte[] Png(int largura, int altura)
    {
        var pixels = new byte[largura * altura * 4];
        // Each byte is i*7 cut to a byte, e.g. byte 37 gives 259, stored as 3, so neighbouring
        // pixels differ.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 7);
        using var saida = new MemoryStream();
        new ImageWriter().WritePng(pixels, largura, altura, ColorComponents.RedGreenBlueAlpha, saida);
        return saida.ToArray();
    }

    public static string Foto(int id) => Path.Combine(Pasta, id + ".png");

    public static string AoLado(string nome) => Path.Combine(AppContext.BaseDirectory, nome);

    public static UnityEngine.UIElements.VisualElement Elemento(string nome) => A.Elementos(true).FirstOrDefault(e => e.name == nome);

    public static string Texto(string nome) => (Elemento(nome) as UnityEngine.UIElements.TextElement)?.text;

    public static Type Tipo(string nome) => typeof(BotaoEditar).Assembly.GetType("ManagerPicture." + nome);

    private const BindingFlags Todos = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Static methods only, as the target is null; the name is looked up among public and
    /// non-public members.
    /// </summary>
    public static object Chamar(string tipo, string metodo, params object[] args) => Tipo(tipo).GetMethod(metodo, Todos).Invoke(null, args);

    /// <summary>
    /// A field of that name is tried first, then a property; dono stays null for static members.
    /// </summary>
    public static object Ler(Type tipo, string campo, object dono = null) =>
        tipo.GetField(campo, Todos)?.GetValue(dono) ?? tipo.GetProperty(campo, Todos).GetValue(dono);

    public static void Definir(Type tipo, string campo, object valor, object dono = null) => tipo.GetField(campo, Todos).SetValue(dono, valor);

    public static BotaoEditar Componente => UnityEngine.Object.FindObjectOfType<BotaoEditar>();
}
