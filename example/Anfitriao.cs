/*
 * Plays the host's part on the stand-ins in stubs/: loads the plug-in through the loader stand-in,
 * sets up the game's side (a 1920x1080 screen, a UIDocument, the closeup generator, the language),
 * opens a manager's profile as the game does, turns the player's actions into the Input System's
 * state, answers the file dialog, runs frames and describes what the screen shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using FM.UI;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace ManagerPicture.Exemplo;

/// <summary>O papel do jogo, da Unity e do BepInEx, um por processo.</summary>
public sealed class Anfitriao
{
    private const float Quadro = 1f / 60;
    private static Anfitriao _unico;

    /// <summary>Every log line, in order.</summary>
    public readonly List<string> Log = new();
    public readonly UIDocument Documento;
    public readonly ManagerCloseupShotGenerator Gerador;
    public VisualElement Pagina;
    public SIImage Retrato;

    /// <summary>The file dialog: its title while open, the answer, and the thread that waits in it.</summary>
    private volatile string _dialogo;
    private string _resposta;
    private Thread _threadDialogo;
    private IntPtr _ultimaResposta;
    private readonly SemaphoreSlim _aberto = new(0), _respondido = new(0);
    private readonly Dialogo _responder;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr Dialogo(IntPtr titulo, IntPtr filtro);

    [DllImport("comdlg32.dll")]
    private static extern void SetDialogHost(Dialogo host);

    /// <summary>The loader loads the plug-in once per process, so every caller shares this host.</summary>
    public static Anfitriao Iniciar() => _unico ??= new Anfitriao();

    private Anfitriao()
    {
        ManualLogSource.LineWritten += linha => { lock (Log) Log.Add(linha); };
        Screen.width = 1920;
        Screen.height = 1080;
        Documento = new UIDocument { name = "jogo" };
        Gerador = new ManagerCloseupShotGenerator();
        _responder = Responder;
        SetDialogHost(_responder);
        Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "ManagerPicture.dll"));
    }

    public string[] Linhas()
    {
        lock (Log) return Log.ToArray();
    }

    /// <summary>Runs one of the player's actions, then frames.</summary>
    public void Executar(string linha)
    {
        var partes = linha.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) return;
        string resto = linha.Trim().Substring(partes[0].Length).Trim();
        switch (partes[0])
        {
            case "perfil": Perfil(int.Parse(partes[1])); break;
            case "clicar": Clicar(Mouse.current.leftButton, partes); break;
            case "direito": Clicar(Mouse.current.rightButton, partes); break;
            case "mover": Apontar(Ponto(partes, 1)); break;
            case "arrastar": Arrastar(Ponto(partes, 1), Ponto(partes, partes.Length - 2)); break;
            case "esc": Keyboard.current.escapeKey.isPressed = true; Quadros(1); Keyboard.current.escapeKey.isPressed = false; break;
            case "menu": CascadingMenu.Choose(resto); break;
            case "arquivo": Responder(resto); break;
            case "cancelar": Responder(null); break;
            case "idioma": SI.Translation.TranslationManager.CurrentLanguage = resto; break;
            case "esperar": Esperar(float.Parse(resto, CultureInfo.InvariantCulture)); break;
            default: throw new ArgumentException($"comando desconhecido: {partes[0]}");
        }
        Quadros(30);
        // The Edit Photo button goes disabled while the dialog opens: wait until it is up.
        if (_dialogo == null && Elementos().Any(e => e.name == "managerphoto-botao" && !e.enabledInHierarchy))
            _aberto.Wait(5000);
    }

    /// <summary>Set by the start: waits pass in real time too, as in the game.</summary>
    public bool TempoReal;

    private void Esperar(float segundos)
    {
        Quadros((int)(segundos * 60));
        if (TempoReal) Thread.Sleep((int)(segundos * 1000));
    }

    public void Quadros(int n)
    {
        for (int i = 0; i < n; i++) FrameLoop.Run(Quadro);
    }

    /// <summary>Opens manager id's profile as the game does, in place of the one open.</summary>
    public void Perfil(int id)
    {
        Pagina?.RemoveFromHierarchy();
        Pagina = new VisualElement { name = "perfil" };
        var cabecalho = Novo<VisualElement>(Pagina, "cabecalho", 160, 80, 1600, 240);
        Retrato = Novo<SIImage>(cabecalho, "retrato", 0, 0, 192, 240);
        Novo<Label>(cabecalho, "nome", 220, 20, 400, 24).text = "Manager " + id;
        var acoes = new PluginContextMenuBindings { name = "PluginContextMenuBindings" };
        acoes.AddToClassList("buttons-button-primary-default");
        acoes.style.position = UnityEngine.UIElements.Position.Absolute;
        acoes.style.right = 24;
        acoes.style.top = 24;
        acoes.style.width = 120;
        acoes.style.height = 40;
        acoes.Add(new Label("Actions") { name = "texto" });
        cabecalho.Add(acoes);
        Documento.rootVisualElement.Add(Pagina);
        Gerador.SetManagerCloseupImage(Retrato, new DynamicReference(), id);
        acoes.BindToData();
    }

    private static T Novo<T>(VisualElement pai, string nome, float x, float y, float w, float h) where T : VisualElement, new()
    {
        var el = new T { name = nome };
        el.style.position = UnityEngine.UIElements.Position.Absolute;
        el.style.left = x;
        el.style.top = y;
        el.style.width = w;
        el.style.height = h;
        pai.Add(el);
        return el;
    }

    /// <summary>A point from the top left: "x y", or an element's name for its centre.</summary>
    private Vector2 Ponto(string[] partes, int i)
    {
        if (float.TryParse(partes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
            return new Vector2(x, float.Parse(partes[i + 1], CultureInfo.InvariantCulture));
        var el = Elementos(true).FirstOrDefault(e => e.name == partes[i]) ?? throw new ArgumentException($"sem elemento '{partes[i]}'");
        return el.worldBound.center;
    }

    private void Apontar(Vector2 tela)
    {
        Mouse.current.position.value = new Vector2(tela.x, Screen.height - tela.y);
        Quadros(10);
    }

    private void Clicar(UnityEngine.InputSystem.Controls.ButtonControl botao, string[] partes)
    {
        Apontar(Ponto(partes, 1));
        botao.isPressed = true;
        Quadros(1);
        botao.isPressed = false;
    }

    private void Arrastar(Vector2 de, Vector2 para)
    {
        Apontar(de);
        Mouse.current.leftButton.isPressed = true;
        Quadros(1);
        for (int i = 1; i <= 10; i++)
        {
            var p = de + (para - de) / (10f / i);
            Mouse.current.position.value = new Vector2(p.x, Screen.height - p.y);
            Quadros(1);
        }
        Mouse.current.leftButton.isPressed = false;
    }

    /// <summary>Called by the dialog stand-in on the picker's thread; waits for the player's answer.</summary>
    private IntPtr Responder(IntPtr titulo, IntPtr filtro)
    {
        _threadDialogo = Thread.CurrentThread;
        _dialogo = Marshal.PtrToStringUni(titulo);
        _aberto.Release();
        _respondido.Wait();
        _dialogo = null;
        if (_ultimaResposta != IntPtr.Zero) Marshal.FreeHGlobal(_ultimaResposta);
        _ultimaResposta = _resposta == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(_resposta);
        return _ultimaResposta;
    }

    /// <summary>Answers the open dialog with a path, or null to cancel, and waits for the picker to finish.</summary>
    private void Responder(string caminho)
    {
        if (_dialogo == null) throw new InvalidOperationException("nenhuma janela de arquivo aberta");
        _resposta = caminho == null ? null : Path.GetFullPath(caminho);
        _aberto.Wait(0);
        _respondido.Release();
        _threadDialogo.Join(5000);
    }

    /// <summary>The plug-in's elements on screen (names starting with managerphoto), or all of them.</summary>
    public List<VisualElement> Elementos(bool todos = false)
    {
        var lista = new List<VisualElement>();
        void Juntar(VisualElement el)
        {
            if (todos || (el.name ?? "").StartsWith("managerphoto")) lista.Add(el);
            for (int i = 0; i < el.hierarchy.childCount; i++) Juntar(el.hierarchy[i]);
        }
        Juntar(Documento.rootVisualElement);
        return lista;
    }

    /// <summary>What the screen shows of the plug-in, the portrait, the open menu and the open dialog.</summary>
    public string Tela()
    {
        var sb = new StringBuilder();
        foreach (var el in Elementos())
        {
            sb.Append($"  {el.name}");
            if (el is TextElement te && te.text.Length > 0) sb.Append($" \"{te.text}\"");
            sb.Append($" {el.worldBound}");
            if (!el.enabledInHierarchy) sb.Append(" desativado");
            if (el.resolvedStyle.display == DisplayStyle.None) sb.Append(" oculto");
            if (el.name == "managerphoto-cadeado") sb.Append($" opacidade {el.resolvedStyle.opacity:0.00}");
            sb.AppendLine();
        }
        if (Retrato?.image is { } rosto) sb.AppendLine($"  retrato: {rosto.name} {rosto.width}x{rosto.height}");
        if (CascadingMenu.Open is { } menu) sb.AppendLine("  menu: " + string.Join(" | ", menu.Items.Select(i => i.Label)));
        if (_dialogo != null) sb.AppendLine($"  janela de arquivo: {_dialogo}");
        return sb.ToString();
    }
}
