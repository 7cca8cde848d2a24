/*
 * Lets the player move a UI Toolkit button by adding a small padlock that appears near it, and
 * remembers where each profile put it. Prender builds the padlock and a highlight frame inside the
 * button and reapplies any saved offset. Atualizar must then be called once per game frame: it
 * fades the padlock in and out, handles clicks on it, and drives the drag. The offset is applied
 * with style.translate, so the button's layout position never changes. Offsets for all keys are
 * kept in one static dictionary, read from a text file on first use and rewritten whole on each
 * save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace ManagerPicture;

/// <summary>
/// Botão da foto que o jogador pode arrastar. Um cadeado no canto do botão
/// solta ou trava o arrasto; travado, o botão fica no lugar. O deslocamento de
/// cada perfil é guardado num arquivo ao lado da pasta de fotos.
/// </summary>
internal sealed class BotaoMovel
{
    public const string ChavePerfil = "manager-profile";

    private static readonly Color Fundo = new(0.18039216f, 0.19215687f, 0.21960784f, 1f);
    private static readonly Color Borda = new(1f, 1f, 1f, 0.35f);
    private static readonly Color Texto = new(0.92156863f, 0.92156863f, 0.92156863f, 1f);

    private const float Perto = 14f;  // tolerância em volta do botão
    private const float Lado = 18f;
    private const float Fade = 6f;    // fração de opacidade por segundo
    private const float Raio = 4f;

    /// <summary>
    /// Shared by every instance and loaded only once, so a save by one button keeps the entries of
    /// the others.
    /// </summary>
    private static Dictionary<string, Vector2>? _posicoes;
    private static bool _semMover;    // style.translate indisponível: não tenta de novo

    /// <summary>
    /// The file sits in the parent directory of Fotos.Pasta.
    /// </summary>
    private static string Arquivo =>
        Path.Combine(Path.GetDirectoryName(Fotos.Pasta)!, "button-positions.txt");

    private VisualElement? _quadro;
    private VisualElement? _cadeado;
    private VisualElement? _arco;
    private VisualElement? _contorno;
    /// <summary>
    /// Key under which this button's offset is stored; it is set by Prender before Atualizar or
    /// Salvar can use it.
    /// </summary>
    private string _chave = null!;
    private bool _arrastando;
    /// <summary>
    /// Current translate offset from the button's layout position; zero means the button is in its
    /// original place.
    /// </summary>
    private Vector2 _desloc;
    /// <summary>
    /// Mouse point and offset captured when a drag starts; each frame the new offset is computed
    /// from these, not by adding frame deltas.
    /// </summary>
    private Vector2 _inicioMouse;
    private Vector2 _inicioDesloc;
    private float _opacidade;

    /// <summary>true: o cadeado está aberto e o botão pode ser arrastado.</summary>
    public bool Solto { get; private set; }

    /// <summary>
    /// The padlock only reacts once it is more than half faded in, so a click on a barely visible
    /// padlock does nothing.
    /// </summary>
    private bool Visivel => _cadeado != null && _opacidade > 0.5f;

    /// <summary>
    /// Must run before Atualizar, which does nothing while _quadro is null; it resets the state, so
    /// it can be called again when the game rebuilds the button.
    /// </summary>
    public void Prender(VisualElement quadro, string chave)
    {
        _quadro = quadro;
        _chave = chave;
        Solto = _arrastando = false;
        _opacidade = 0f;
        _contorno = new VisualElement { name = "managerphoto-contorno" };
        _contorno.style.position = Position.Absolute;
        _contorno.style.left = _contorno.style.top = _contorno.style.right =
            _contorno.style.bottom = -4f;
        _contorno.style.borderTopWidth = _contorno.style.borderRightWidth =
            _contorno.style.borderBottomWidth = _contorno.style.borderLeftWidth = 1f;
        _contorno.style.borderTopColor = _contorno.style.borderRightColor =
            _contorno.style.borderBottomColor = _contorno.style.borderLeftColor = Borda;
        _contorno.style.borderTopLeftRadius = _contorno.style.borderTopRightRadius =
            _contorno.style.borderBottomLeftRadius = _contorno.style.borderBottomRightRadius = Raio;
        _contorno.style.backgroundColor = new Color(1f, 1f, 1f, 0.06f);
        _contorno.style.display = DisplayStyle.None;
        _contorno.pickingMode = PickingMode.Ignore;
        // Inserted at index 0 so it draws behind the button's own children, and it ignores picking
        // so it never takes the clicks meant for the button.
        quadro.Insert(0, _contorno);

        _cadeado = new VisualElement { name = "managerphoto-cadeado" };
        _cadeado.style.position = Position.Absolute;
        _cadeado.style.left = -6f;      // sobre o canto superior esquerdo
        _cadeado.style.top = -4f;
        _cadeado.style.width = _cadeado.style.height = Lado;
        _cadeado.style.borderTopLeftRadius = _cadeado.style.borderTopRightRadius =
            _cadeado.style.borderBottomLeftRadius = _cadeado.style.borderBottomRightRadius = Lado / 2f;
        _cadeado.style.borderTopWidth = _cadeado.style.borderRightWidth =
            _cadeado.style.borderBottomWidth = _cadeado.style.borderLeftWidth = 1f;
        _cadeado.style.borderTopColor = _cadeado.style.borderRightColor =
            _cadeado.style.borderBottomColor = _cadeado.style.borderLeftColor = Borda;
        _cadeado.style.backgroundColor = Fundo;
        _cadeado.style.flexDirection = FlexDirection.Column;
        _cadeado.style.alignItems = Align.Center;
        _cadeado.style.justifyContent = Justify.Center;
        _cadeado.style.opacity = 0f;

        _arco = new VisualElement { name = "managerphoto-cadeado-arco" };
        _arco.style.width = 7f;
        _arco.style.height = 5f;
        _arco.style.marginBottom = -1f;
        _arco.style.borderTopWidth = _arco.style.borderLeftWidth =
            _arco.style.borderRightWidth = 1.5f;
        _arco.style.borderTopColor = _arco.style.borderLeftColor = _arco.style.borderRightColor = Texto;
        _arco.style.borderTopLeftRadius = _arco.style.borderTopRightRadius = 3.5f;
        _arco.pickingMode = PickingMode.Ignore;
        _cadeado.Add(_arco);

        var corpo = new VisualElement { name = "managerphoto-cadeado-corpo" };
        corpo.style.width = 10f;
        corpo.style.height = 7f;
        corpo.style.backgroundColor = Texto;
        corpo.style.borderTopLeftRadius = corpo.style.borderTopRightRadius =
            corpo.style.borderBottomLeftRadius = corpo.style.borderBottomRightRadius = 1.5f;
        corpo.pickingMode = PickingMode.Ignore;
        _cadeado.Add(corpo);

        // Added last, so it draws above everything else in the button.
        quadro.Add(_cadeado);

        // A saved offset is applied as stored; it is clamped to the panel only when a drag moves
        // it.
        _desloc = Posicoes().TryGetValue(chave, out var guardado) ? guardado : Vector2.zero;
        if (_desloc != Vector2.zero)
            Mover(quadro, _desloc.x, _desloc.y);
        Desenhar();
    }

    /// <summary>Chamado a cada quadro do jogo: visual descartado, cadeado,
    /// clique no cadeado e arraste.</summary>
    public void Atualizar()
    {
        if (_quadro == null)
            return;
        // Once the button is detached, all references are dropped, and later calls return early at
        // the null check until Prender runs again.
        if (_quadro.panel == null) // o visual saiu do painel: esquece os elementos
        {
            _quadro = _cadeado = _arco = _contorno = null;
            Solto = _arrastando = false;
            return;
        }

        var teclado = Keyboard.current;
        var mouse = Mouse.current;
        if (mouse == null)
            return;

        var ponto = DaTela(mouse.position.ReadValue());
        var caixa = _quadro.worldBound;

        // O cadeado aparece quando o mouse chega perto do botão ou enquanto está
        // solto; a opacidade anda pelo quadro (6/s no unscaledDeltaTime).
        var perto = new Rect(caixa.x - Perto, caixa.y - Perto, caixa.width + 2f * Perto, caixa.height + 2f * Perto)
                        .Contains(ponto) || _cadeado!.worldBound.Contains(ponto);
        var alvo = (Solto || perto) ? 1f : 0f;
        if (_opacidade != alvo)
        {
            _opacidade = Mathf.MoveTowards(_opacidade, alvo, Time.unscaledDeltaTime * Fade);
            _cadeado!.style.opacity = _opacidade;
        }

        // clique esquerdo no cadeado solta ou trava; clique direito nele zera o
        // deslocamento, grava e trava.
        var cliqueEsq = mouse.leftButton.wasPressedThisFrame;
        var cliqueDir = mouse.rightButton.wasPressedThisFrame;
        // Padlock clicks are handled first and then return, so a click on the padlock never also
        // starts a drag of the button under it.
        if ((cliqueEsq || cliqueDir) && !_arrastando && Visivel &&
            _cadeado!.worldBound.Contains(ponto) && NaFrente(ponto, _cadeado))
        {
            if (cliqueDir)
            {
                _desloc = Vector2.zero;
                Mover(_quadro, 0f, 0f);
                Salvar();
                Solto = false;
            }
            else
            {
                Solto = !Solto;
            }
            Desenhar();
            return;
        }

        if (!Solto)
            return;
        // Escape locks again only between drags; during a drag it is ignored until the button is
        // released.
        if (!_arrastando && (teclado?.escapeKey.wasPressedThisFrame ?? false))
        {
            Solto = false;
            Desenhar();
            return;
        }

        // arrasta pelo próprio botão
        if (cliqueEsq && caixa.Contains(ponto) && NaFrente(ponto, _quadro))
        {
            _arrastando = true;
            _inicioMouse = ponto;
            _inicioDesloc = _desloc;
        }

        if (!_arrastando)
            return;
        // Example: a drag starting at mouse (500,300) with offset (20,0) and now at (530,310)
        // gives (50,10) before clamping.
        var novo = Limitar(_inicioDesloc + (ponto - _inicioMouse));
        if (novo != _desloc)
        {
            _desloc = novo;
            Mover(_quadro, _desloc.x, _desloc.y);
        }
        // The drag ends on the first frame the left button is up, and the file is written only if
        // the offset actually changed.
        if (mouse.leftButton.isPressed)
            return;
        _arrastando = false;
        if (_desloc != _inicioDesloc)
            Salvar();
    }

    private void Desenhar()
    {
        if (_cadeado == null)
            return;
        _contorno!.style.display = Solto ? DisplayStyle.Flex : DisplayStyle.None;
        // When unlocked, the shackle is shifted right and up so the padlock looks open.
        Mover(_arco, Solto ? 2.5f : 0f, Solto ? -1.5f : 0f);
        _cadeado.tooltip = Solto ? Textos.Atual.CadeadoSolto : Textos.Atual.CadeadoTravado;
    }

    /// <summary>Coordenada do mouse no sistema do painel (Y para baixo, como a
    /// caixa do botão), corrigida para uma escala da tela que não seja 1:1.</summary>
    private Vector2 DaTela(Vector2 tela)
    {
        // Input System positions have Y up, so Y is flipped against the screen height.
        var invertido = new Vector2(tela.x, Screen.height - tela.y);
        var arvore = _quadro!.panel?.visualTree;
        if (arvore == null || arvore.layout.width <= 1f)
            return invertido;
        // Example: with a 2560-pixel-wide screen and a 1920-wide panel, the ratio is about 1.333,
        // so mouse (1280, 400) on a 1440-tall screen becomes (1280, 1040) and then (960, 780).
        var razao = Screen.width / arvore.layout.width;
        return invertido / razao;
    }

    /// <summary>true só quando <paramref name="alvo"/> é o elemento que recebe o
    /// toque no ponto (ele ou um filho dele). Se outro elemento estiver por cima,
    /// não arrasta e não trava à toa.</summary>
    private bool NaFrente(Vector2 p, VisualElement alvo)
    {
        try
        {
            // Walks up from the topmost element at the point. It compares the Il2CppInterop native
            // pointers, so two different managed wrappers around the same element still match.
            for (var e = _quadro!.panel.Pick(p); e != null; e = e.hierarchy.parent)
                if (e.Pointer == alvo.Pointer)
                    return true;
        }
        catch (Exception ex)
        {
            // If picking throws, the answer is false, so the click is ignored instead of acting
            // through another element.
            Plugin.Registro.LogWarning($"botao movel: {ex.Message}");
        }
        return false;
    }

    /// <summary>Mantém o botão dentro do painel, em pixels inteiros.</summary>
    private Vector2 Limitar(Vector2 d)
    {
        // When min is greater than max (the button is larger than the panel on that axis), the
        // value is left unclamped instead of clamped to an empty range.
        float Entre(float v, float min, float max) => !(min > max) ? Math.Clamp(v, min, max) : v;

        var pai = _quadro!.hierarchy.parent;
        var arvore = _quadro.panel?.visualTree;
        if (pai == null || arvore == null)
            return d;
        var limite = arvore.worldBound;
        var atual = _quadro.layout;
        // The untranslated rectangle of the button in panel space. The allowed offset range is
        // measured from it: for a button at x=100 with width 200 in a 0–1920 panel, dx can go from
        // -100 to 1620.
        var semDesloc = new Rect(
            pai.worldBound.x + atual.x, pai.worldBound.y + atual.y, atual.width, atual.height);
        // Until layout has run, the positions are NaN or the panel is not sized, and the offset
        // passes through unchanged.
        if (float.IsNaN(semDesloc.x) || float.IsNaN(semDesloc.y) || limite.width <= 1f)
            return d;
        return new Vector2(
            MathF.Round(Entre(d.x, limite.xMin - semDesloc.xMin, limite.xMax - semDesloc.xMax)),
            MathF.Round(Entre(d.y, limite.yMin - semDesloc.yMin, limite.yMax - semDesloc.yMax)));
    }

    private static void Mover(VisualElement? e, float dx, float dy)
    {
        if (_semMover || e == null)
            return;
        try
        {
            // Both the button and the shackle go through here, so one failure turns off all moving
            // for every instance for the rest of the session.
            e.style.translate = new StyleTranslate(new Translate(new Length(dx), new Length(dy)));
        }
        catch (Exception ex)
        {
            _semMover = true;
            Plugin.Registro.LogWarning($"mover o botao indisponivel: {ex.Message}");
        }
    }

    private static Dictionary<string, Vector2> Posicoes()
    {
        if (_posicoes != null)
            return _posicoes;
        _posicoes = new();
        try
        {
            if (!File.Exists(Arquivo))
                return _posicoes;
            foreach (var linha in File.ReadAllLines(Arquivo))
            {
                // Lines look like key=x;y. Lines with no '=' or an empty key are skipped, and if a
                // key appears more than once the last line wins.
                var igual = linha.IndexOf('=');
                if (igual <= 0)
                    continue;
                var partes = linha[(igual + 1)..].Split(';');
                if (partes.Length == 2
                    && float.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    _posicoes[linha[..igual].Trim()] = new Vector2(x, y);
            }
        }
        catch (Exception ex)
        {
            // If reading fails partway, the entries already parsed stay in the cache and the file
            // is not read again.
            Plugin.Registro.LogWarning($"posicao do botao nao lida: {ex.Message}");
        }
        return _posicoes;
    }

    private void Salvar()
    {
        var posicoes = Posicoes();
        if (_desloc == Vector2.zero)
            posicoes.Remove(_chave); // volta ao lugar original: não grava a linha
        else
            posicoes[_chave] = _desloc;
        try
        {
            var sb = new StringBuilder();
            // Rewrites every known key, not just this one. Offsets leave Limitar rounded to whole
            // pixels, so "0.#" loses nothing there.
            foreach (var (chave, d) in posicoes)
                sb.Append(chave).Append('=')
                  .Append(d.x.ToString("0.#", CultureInfo.InvariantCulture)).Append(';')
                  .Append(d.y.ToString("0.#", CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(Arquivo, sb.ToString());
        }
        catch (Exception ex)
        {
            // If writing fails, the new offset stays in the cache and in the current session, so
            // it is only lost after a restart.
            Plugin.Registro.LogWarning($"posicao do botao nao salva: {ex.Message}");
        }
    }
}
