/*
 * Adds a photo-editing button to a staff profile page by cloning the game's "Actions" button into
 * an absolutely positioned bar placed in a wider ancestor container. Actions buttons reported
 * through Enfileirar are queued in Novos and retried in Update with growing waits until a
 * technician ID is found nearby, either from a known face texture or from an "ID 123" text; Armar
 * instead opens a short window in which Update scans every UIDocument twice a second. Each built
 * bar is kept as a Montagem and refreshed every frame until its bar or its Actions button leaves
 * the panel. Clicking opens a file picker whose result is imported in a later Update, and a
 * right-click menu offers replace and remove once a photo exists. With diagnostics on, unresolved
 * cases write the visual tree to text files, once each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerPicture;

/// <summary>
/// Liga a foto do gestor ao botão “Acções” da página dele: um clone desse botão,
/// posto no mesmo contêiner, abre a escolha da foto.
/// </summary>
public partial class BotaoEditar : MonoBehaviour
{
    /// <summary>
    /// IdDaImagem and EhAcoes skip any element whose name starts with "managerphoto", which covers
    /// this bar and every clone inside it, so the mod never mistakes its own copies for the game's
    /// elements.
    /// </summary>
    private const string NomeBarra = "managerphoto-barra";

    /// <summary>
    /// Native-pointer constructor required for a MonoBehaviour subclass under Il2CppInterop.
    /// </summary>
    public BotaoEditar(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Queues an Actions button for Update to examine; nothing is built here.
    /// </summary>
    public static void Enfileirar(VisualElement acoes)
    {
        if (acoes == null) return;
        // Accepts the element if it carries the game's primary button class or otherwise looks
        // like Actions (a "primary" class or a localized Actions label); anything else is only
        // logged.
        if (!acoes.ClassListContains("buttons-button-primary-default") && !PareceAcoes(acoes))
        {
            Diagnostico.Linha("acoes-" + string.Join(" ", Arvore.Classes(acoes)),
                "Acções ignorado: " + Arvore.Descrever(acoes));
            return;
        }

        float agora = Time.unscaledTime;
        // Duplicates are matched by native Pointer, so a button already waiting is not queued
        // twice.
        foreach (Novo n in Novos)
            if (n.Acoes.Pointer == acoes.Pointer) return;
        // A button that ran out of attempts is ignored for 5 seconds after it expired, so repeated
        // arrivals of the same element do not restart the retries at once.
        if (Esgotados.TryGetValue(acoes.Pointer, out float ha) && agora - ha < 5) return;

        // Each entry gets 2 seconds from now before VerNovos drops it.
        Novos.Add(new Novo { Acoes = acoes, Ate = agora + 2f });
    }

    public static void Armar()
    {
        // Opens a 3-second window in which Update calls BuscarNaTela at most every 0.5 s;
        // BuscarNaTela closes it early once a bar is built.
        _reservaAte = Time.unscaledTime + 3;
    }

    private static float _reservaAte;
    private readonly List<Montagem> _montagens = new();
    private float _proximaBusca;
    private bool _estruturaLogada;
    private static readonly Regex RegexId = new(@"\bID\s*[:：]?\s*(-?\d+)");

    /// <summary>
    /// Order matters here: pending picker results and queued buttons are handled before the
    /// periodic scan, and existing bars are refreshed last so they reflect this frame's changes.
    /// </summary>
    private void Update()
    {
        try
        {
            Textos.Atualizar();
            ReceberEscolha();
            VerNovos();
            // The scan runs only inside the window set by Armar, throttled by _proximaBusca.
            if (Time.unscaledTime < _reservaAte && Time.unscaledTime >= _proximaBusca)
            {
                _proximaBusca = Time.unscaledTime + 0.5f;
                BuscarNaTela();
            }

            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = _montagens.Count - 1; i >= 0; i--)
            {
                Montagem m = _montagens[i];
                // A null panel means the element has left the live tree; either side gone makes
                // the bar useless, so it is torn down.
                if (m.Barra.panel == null || m.Acoes.panel == null)
                {
                    Descartar(m);
                    _montagens.RemoveAt(i);
                    continue;
                }

                Posicionar(m);
                m.Movel.Atualizar();
                AtualizarRotulos(m);
            }
        }
        catch (Exception e)
        {
            Plugin.Registro.LogError($"erro no botao de foto: {e}");
            // After any failure the scan is held off for 5 seconds and the queue emptied, so one
            // faulty page does not throw every frame.
            _proximaBusca = Time.unscaledTime + 5f;
            Novos.Clear();
        }
    }

    /// <summary>
    /// Cada chegada dos Acções é tentada algumas vezes, com esperas crescentes,
    /// até achar o técnico por perto.
    /// </summary>
    private void VerNovos()
    {
        if (Novos.Count == 0) return;

        float agora = Time.unscaledTime;
        Dictionary<nint, int> texturas = null;
        for (int i = Novos.Count - 1; i >= 0; i--)
        {
            Novo n = Novos[i];
            // An entry is dropped when its 2-second deadline passes, its button leaves the panel,
            // or all attempts are spent; with Esperas holding 3 waits, attempts 0 to 3 run and the
            // entry goes once Tentativas reaches 4. The time of expiry is recorded in Esgotados
            // for the 5-second block in Enfileirar.
            if (agora > n.Ate || n.Acoes.panel == null || n.Tentativas > Esperas.Length)
            {
                Novos.RemoveAt(i);
                // The expiry table is simply emptied when it grows beyond 200 entries, which
                // bounds its size.
                if (Esgotados.Count > 200) Esgotados.Clear();
                Esgotados[n.Acoes.Pointer] = agora;
                continue;
            }
            // Hidden buttons are not dropped; they stay queued and are checked again on a later
            // frame.
            if (agora < n.Proxima || !Arvore.Visivel(n.Acoes)) continue;
            // With no known technicians there is nothing to match, so the entry is dropped without
            // being marked as spent.
            if (!Fotos.HaTecnicos())
            {
                Novos.RemoveAt(i);
                continue;
            }

            // The texture map is built lazily, at most once per call, and only if some entry is
            // actually ready to be checked.
            texturas ??= Fotos.MapaDeTexturas();
            int? id = TecnicoPerto(n.Acoes, texturas);
            if (id == null)
            {
                Diagnostico.Linha("perto-" + n.Acoes.Pointer + "-" + n.Tentativas,
                    $"Acções sem tecnico por perto (tentativa {n.Tentativas + 1}, {texturas.Count} rosto(s) no cache): {Arvore.Descrever(n.Acoes)}");
                // On the last attempt the whole screen is dumped, once, to help diagnose the page.
                if (n.Tentativas >= Esperas.Length)
                    DespejarTela(n.Acoes, "Acções sem foto/ID de tecnico por perto");
                // Waits grow with each miss: after the 1st miss the next try is 0.25 s later, then
                // 0.5 s, then 1 s, then 0 s. Together that is 1.75 s, which fits inside the
                // 2-second deadline.
                n.Proxima = agora + (n.Tentativas < Esperas.Length ? Esperas[n.Tentativas] : 0f);
                n.Tentativas++;
                continue;
            }

            Novos.RemoveAt(i);
            Diagnostico.Linha("achado-" + n.Acoes.Pointer,
                $"Acções com tecnico {id.Value} por perto");
            Garantir(id.Value, n.Acoes);
        }
    }

    /// <summary>
    /// De tempos em tempos varre a tela procurando um técnico visível sem a
    /// nossa barra; depois de montar, pára de procurar.
    /// </summary>
    private void BuscarNaTela()
    {
        (int Id, VisualElement Acoes, VisualElement Raiz)? achado = Procurar();
        if (achado == null)
        {
            // Dumps only on the last scan tick of the window, when the next tick 0.5 s away would
            // already be past _reservaAte.
            if (Diagnostico.Ligado && Time.unscaledTime + 0.5f >= _reservaAte)
                DespejarTela(null, "busca na tela: nenhuma foto/ID de tecnico achado");
            return;
        }

        // Garantir's true result ends the reservation window, so scanning stops after a successful
        // build.
        if (Garantir(achado.Value.Id, achado.Value.Acoes)) _reservaAte = 0;
    }

    /// <summary>
    /// O técnico que o botão de acções representa: a foto mais próxima (Image,
    /// SI.UI.Image retida ou imagem de fundo) ou o texto ID na mesma faixa.
    /// </summary>
    private static int? TecnicoPerto(VisualElement acoes, Dictionary<nint, int> texturas)
    {
        // Looks through up to 15 ancestor levels around the Actions button. An element counts if
        // it shows a known face texture at least 6400 px² in area (for example 80×80), or a text
        // whose ID is a known technician or has a photo. It must also be visible and have the
        // Actions button to its right in the same band.
        VisualElement achado = MaisPerto(acoes, 15, e =>
        {
            int? id = IdDaImagem(e, texturas);
            bool fiador = id != null
                ? Area(e) >= 6400 // cartao ou retrato, nao um icone
                : IdDoTexto(e) is { } i && (Fotos.EhTecnico(i) || Fotos.TemFoto(i));
            return fiador && Arvore.Visivel(e) && NaMesmaFaixa(acoes, e);
        });
        // The image ID wins over a text ID when an element has both.
        return achado == null ? null : IdDaImagem(achado, texturas) ?? IdDoTexto(achado);
    }

    /// <summary>
    /// Sobe pelos ancestrais e, a cada degrau visível, procura também nos irmãos
    /// do caminho, menos no ramo de onde veio.
    /// </summary>
    private static VisualElement MaisPerto(VisualElement inicio, int niveis, Func<VisualElement, bool> criterio)
    {
        // vindo remembers the child the climb came from, so that branch, already covered, is not
        // searched again among the siblings.
        VisualElement vindo = null;
        VisualElement el = inicio.hierarchy.parent;
        for (int n = 0; n < niveis && el != null; vindo = el, el = el.hierarchy.parent, n++)
        {
            IResolvedStyle st = el.resolvedStyle;
            // Hidden ancestors are not tested and their children are not searched, but the climb
            // still continues above them.
            if (st.display == DisplayStyle.None || st.visibility == Visibility.Hidden) continue;
            // The ancestor itself is tested before its other children, so a matching container is
            // returned ahead of anything nested in a sibling.
            if (criterio(el)) return el;

            VisualElement.Hierarchy hi = el.hierarchy;
            for (int i = 0, c = hi.childCount; i < c; i++)
            {
                VisualElement irmao = hi[i];
                if (vindo != null && irmao.Pointer == vindo.Pointer) continue;
                VisualElement noIrmao = Arvore.PrimeiroVisivel(irmao, criterio, 1);
                if (noIrmao != null) return noIrmao;
            }
        }
        return null;
    }

    /// <summary>
    /// Procura um <see cref="VisualElement"/> visível com uma das texturas
    /// conhecidas das fotos ou com o texto ID de um técnico, varrendo a árvore
    /// de todo <see cref="UIDocument"/> da cena.
    /// </summary>
    private (int Id, VisualElement Acoes, VisualElement Raiz)? Procurar()
    {
        // Scans every UIDocument root. Large face images are tried first, largest first, then ID
        // texts, and the first match whose Actions button is not already mounted is returned.
        Dictionary<nint, int> texturas = Fotos.MapaDeTexturas();
        foreach (UIDocument doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            VisualElement raiz = doc.rootVisualElement;
            if (raiz == null) continue;

            List<VisualElement> candidatos = Arvore.Visiveis(raiz,
                e => IdDaImagem(e, texturas) != null
                    || IdDoTexto(e) is { } i && (Fotos.EhTecnico(i) || Fotos.TemFoto(i)));

            // Image candidates are only possible when some face texture is known.
            if (texturas.Count > 0)
            {
                // Das imagens grandes, a maior primeiro.
                List<VisualElement> retratos = candidatos.FindAll(e =>
                    IdDaImagem(e, texturas) != null && Arvore.Visivel(e) && Area(e) >= 6400);
                retratos.Sort((a, b) => Area(b).CompareTo(Area(a)));
                foreach (VisualElement el in retratos)
                {
                    VisualElement acoes = ProcurarAcoes(el);
                    // A pair that already has a bar is skipped so the scan can go on to another
                    // technician on the same screen.
                    if (acoes != null && JaMontado(IdDaImagem(el, texturas)!.Value, acoes)) continue;
                    if (acoes != null) return (IdDaImagem(el, texturas)!.Value, acoes, raiz);
                    // Only images larger than 10000 px² (for example 100×100) trigger the one-time
                    // dump when no Actions button is found.
                    if (Area(el) > 10000)
                        Despejar(el, raiz, $"foto do tecnico {IdDaImagem(el, texturas)} na tela sem o botao Acções por perto");
                }
            }

            // Depois, os textos com ID.
            foreach (VisualElement el in candidatos)
            {
                // Elements already handled as images are skipped here, so each candidate is tried
                // once.
                if (IdDaImagem(el, texturas) != null || !Arvore.Visivel(el)) continue;
                VisualElement acoes = ProcurarAcoes(el);
                if (acoes != null && JaMontado(IdDoTexto(el)!.Value, acoes)) continue;
                if (acoes != null) return (IdDoTexto(el)!.Value, acoes, raiz);
                Despejar(el, raiz, $"texto do tecnico {IdDoTexto(el)} na tela sem o botao Acções por perto");
            }
        }
        return null;
    }

    private bool JaMontado(int id, VisualElement acoes)
    {
        // A bar is identified by the pair of technician ID and native pointer of the Actions
        // button.
        return _montagens.Exists(m => m.Id == id && m.Acoes.Pointer == acoes.Pointer);
    }

    private static int? IdDaImagem(VisualElement el, Dictionary<nint, int> texturas)
    {
        // Three sources are tried in order: a UI Toolkit Image, a retained SI.UI.Image texture,
        // then the resolved background image; each is matched by native texture pointer.
        if (texturas.Count == 0) return null;
        if (el.name != null && el.name.StartsWith("managerphoto")) return null;

        Texture img = el.TryCast<UnityEngine.UIElements.Image>()?.image;
        if (img != null && texturas.TryGetValue(img.Pointer, out int id))
            return id;

        Texture2D retida = el.TryCast<SI.UI.Image>()?.m_retainedTexture;
        if (retida != null && texturas.TryGetValue(retida.Pointer, out int idRetida))
            return idRetida;

        var bg = el.resolvedStyle.backgroundImage;
        return bg.texture != null && texturas.TryGetValue(bg.texture.Pointer, out int id2) ? id2 : null;
    }

    /// <summary>
    /// Lê o número de um texto curto no formato "ID 123".
    /// </summary>
    private static int? IdDoTexto(VisualElement el)
    {
        // Texts over 40 characters are refused, so long paragraphs that mention an ID are not read
        // as a label.
        if (el.TryCast<TextElement>() is not { } te || string.IsNullOrEmpty(te.text) || te.text.Length > 40)
            return null;
        // The pattern needs a word-boundary "ID", then an optional ASCII or full-width colon and
        // an optional minus sign; "ID: 123" gives 123, and a number too large for int fails
        // TryParse and gives null.
        Match match = RegexId.Match(te.text);
        return match.Success && int.TryParse(match.Groups[1].Value, out int id) ? id : null;
    }

    private static float Area(VisualElement e)
    {
        // Area in world pixels, used as a size threshold and as the sort key for images.
        return e.worldBound.width * e.worldBound.height;
    }

    /// <summary>
    /// Sobe pelos ancestrais até achar o botão "Acções" visível na mesma faixa.
    /// </summary>
    private static VisualElement ProcurarAcoes(VisualElement inicio)
    {
        // Searches 25 ancestor levels around the start, further than TecnicoPerto does, and
        // requires the button to sit to the right of the start element in the same band.
        return MaisPerto(inicio, 25, e =>
            EhAcoes(e) && Arvore.Visivel(e) && NaMesmaFaixa(e, inicio));
    }

    /// <summary>
    /// Confere se os Acções estão à direita da referência e na mesma faixa vertical.
    /// </summary>
    private static bool NaMesmaFaixa(VisualElement acoes, VisualElement referencia)
    {
        Rect b = acoes.worldBound;
        Rect r = referencia.worldBound;
        // The vertical tolerance is at least 60 px or the reference height. For a reference
        // spanning y 100 to 140, the Actions center must lie strictly between 40 and 200, and the
        // left edge of the button must be strictly right of the reference's left edge.
        float tolerancia = Mathf.Max(60f, r.height);
        return b.x > r.x && b.center.y > r.yMin - tolerancia && b.center.y < r.yMax + tolerancia;
    }

    /// <summary>
    /// Case-insensitive localized labels of the Actions button, matched against the trimmed text.
    /// </summary>
    private static readonly HashSet<string> TextosAcoes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Acções", "Ações", "Actions", "Acciones", "Aktionen", "Azioni", "Actes"
    };

    private static bool PareceAcoes(VisualElement e)
    {
        // Any class containing "primary" is enough; otherwise the first visible non-blank text
        // must be one of the Actions labels.
        if (Arvore.Classes(e).Exists(c => c.Contains("primary"))) return true;
        TextElement te = Arvore.PrimeiroVisivel(e, f =>
            f.TryCast<TextElement>() != null && !string.IsNullOrWhiteSpace(f.TryCast<TextElement>().text), 0)
            is { } f2 ? f2.TryCast<TextElement>() : null;
        return te != null && TextosAcoes.Contains(te.text.Trim());
    }

    private static bool EhAcoes(VisualElement e)
    {
        // Own clones are rejected first, so they can never be taken for the game's button.
        if (e.name != null && e.name.StartsWith("managerphoto")) return false;
        // By operator precedence the check reads as: named PluginContextMenuBindings, or a primary
        // default button whose parent is named "Actions".
        if (e.name == "PluginContextMenuBindings"
            || e.hierarchy.parent?.name == "Actions" && e.ClassListContains("buttons-button-primary-default")) return true;
        var classes = Arvore.Classes(e);
        // Elements without a button-like class are rejected before any text is read.
        if (!classes.Exists(c => c.Contains("button") || c == "sibutton" || c == "HasSIClickable")) return false;
        if (classes.Exists(c => c.Contains("primary"))) return true;

        TextElement texto = Arvore.PrimeiroVisivel(e, f =>
            f.TryCast<TextElement>() != null && !string.IsNullOrWhiteSpace(f.TryCast<TextElement>().text), 0)
            is { } f2 ? f2.TryCast<TextElement>() : null;
        return texto != null && TextosAcoes.Contains(texto.text.Trim());
    }

    /// <summary>
    /// Grava uma vez os ancestrais e o bloco em volta da referência em
    /// <c>ui-dump.txt</c>; sem o diagnóstico ligado, só registra o motivo.
    /// </summary>
    private bool _despejado;
    private bool _telaDespejada;

    private void Despejar(VisualElement referencia, VisualElement raiz, string motivo)
    {
        // The flag is set before the diagnostics check, so even with diagnostics off the reason is
        // logged only once per component.
        if (_despejado) return;
        _despejado = true;
        if (!Diagnostico.Ligado)
        {
            Plugin.Registro.LogInfo(motivo);
            return;
        }

        try
        {
            // Sobe até um contêiner com ao menos 70% da largura da raiz.
            VisualElement el = referencia;
            // Climbs until an ancestor spans at least 70% of the root width; on a 1920 px root it
            // stops at the first one 1344 px or wider, or at the top.
            while (el.hierarchy.parent != null && el.worldBound.width < raiz.worldBound.width * 0.7f)
                el = el.hierarchy.parent;

            var linhas = new List<string> { motivo, "ancestrais:" };
            // The ancestor list stops at 45 lines in total, counting the two header lines.
            for (VisualElement a = referencia; a != null && linhas.Count < 45; a = a.hierarchy.parent)
                linhas.Add("  " + Arvore.Descrever(a) + "  " + a.worldBound);

            linhas.Add("bloco do cabecalho:");
            Despejar(el, "  ", linhas, 0);

            // Written into the parent directory of Fotos.Pasta, not inside it.
            string caminho = Path.Combine(Path.GetDirectoryName(Fotos.Pasta), "ui-dump.txt");
            File.WriteAllLines(caminho, linhas);
            Plugin.Registro.LogWarning($"{motivo}; estrutura gravada em {caminho}");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"diagnostico: {e.Message}");
        }
    }

    /// <summary>
    /// Despejo completo de todos os documentos da tela em <c>ui-dump-tela.txt</c>,
    /// uma vez.
    /// </summary>
    private void DespejarTela(VisualElement acoes, string motivo)
    {
        // Does nothing when diagnostics are off, and otherwise runs only once per component.
        if (_telaDespejada || !Diagnostico.Ligado) return;
        _telaDespejada = true;
        try
        {
            Dictionary<nint, int> texturas = Fotos.MapaDeTexturas();
            var linhas = new List<string>
            {
                motivo,
                $"rostos no cache do jogo: {texturas.Count} ({string.Join(", ", texturas.Values)})"
            };
            foreach (UIDocument doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            {
                VisualElement raiz = doc.rootVisualElement;
                // Documents with an empty root are left out of the dump.
                if (raiz == null || raiz.childCount == 0) continue;
                linhas.Add("UIDocument '" + doc.name + "':");
                DespejarTudo(raiz, "  ", linhas, 0, acoes, texturas);
            }

            string caminho = Path.Combine(Path.GetDirectoryName(Fotos.Pasta), "ui-dump-tela.txt");
            File.WriteAllLines(caminho, linhas);
            Plugin.Registro.LogWarning($"{motivo}; tela gravada em {caminho}");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"diagnostico: {e.Message}");
        }
    }

    private static void DespejarTudo(VisualElement el, string recuo, List<string> linhas, int nivel,
        VisualElement acoes, Dictionary<nint, int> texturas)
    {
        // Depth is capped at 40 and output at about 20000 lines; subtrees with display None are
        // skipped entirely.
        if (nivel > 40 || linhas.Count > 20000) return;
        if (el.resolvedStyle.display == DisplayStyle.None) return;

        // The Actions button under study is prefixed with ">> ACOES" so it can be found in the
        // dump.
        string marca = acoes != null && el.Pointer == acoes.Pointer ? ">> ACOES " : "";
        // Uses the same texture sources as IdDaImagem; known faces show their ID and other
        // textures show name and size.
        Texture img = el.TryCast<UnityEngine.UIElements.Image>()?.image
                      ?? el.TryCast<SI.UI.Image>()?.m_retainedTexture
                      ?? el.resolvedStyle.backgroundImage.texture;
        string rosto = "";
        if (img != null)
            rosto = texturas.TryGetValue(img.Pointer, out int id)
                ? $"  [ROSTO {id}]"
                : $"  [textura {img.name} {img.width}x{img.height}]";

        linhas.Add(recuo + marca + Arvore.Descrever(el) + "  " + el.worldBound + rosto);
        for (int i = 0; i < el.hierarchy.childCount; i++)
            DespejarTudo(el.hierarchy[i], recuo + "  ", linhas, nivel + 1, acoes, texturas);
    }

    private static void Despejar(VisualElement el, string recuo, List<string> linhas, int nivel)
    {
        // Smaller caps than the full-screen dump: 30 levels and about 4000 lines.
        if (nivel > 30 || linhas.Count > 4000) return;
        if (el.resolvedStyle.display == DisplayStyle.None) return;

        linhas.Add(recuo + Arvore.Descrever(el) + "  " + el.worldBound);

        for (int i = 0; i < el.hierarchy.childCount; i++)
            Despejar(el.hierarchy[i], recuo + "  ", linhas, nivel + 1);
    }

    /// <summary>
    /// Builds the bar with one cloned button and a context-menu manipulator. It returns null when
    /// no container is found, and nothing is added to the tree in that case.
    /// </summary>
    private Montagem Montar(int id, VisualElement acoes)
    {
        VisualElement recipiente = Recipiente(acoes);
        if (recipiente == null) return null;

        var m = new Montagem { Id = id, Acoes = acoes, Recipiente = recipiente };

        m.Barra = new VisualElement { name = NomeBarra };
        m.Barra.style.position = Position.Absolute;
        m.Barra.style.flexDirection = FlexDirection.Row;
        m.Barra.style.alignItems = Align.Stretch;
        // The bar itself ignores picking so its empty area does not catch the clicks meant for
        // what lies under it.
        m.Barra.pickingMode = PickingMode.Ignore;

        Clone principal = CriarBotao(acoes, Textos.Atual.EditarFoto, Textos.Atual.DicaEditar, () => ClicarEditar(m), true);
        m.Editar = principal.Botao;
        m.Rotulo = principal.Rotulo;
        // Elements cloned after the text are shown only while the technician has a photo (see
        // AtualizarRotulos).
        m.Seta = principal.DepoisDoTexto;
        m.Barra.Add(m.Editar);

        // O menu do clique direito segue o ancoramento do botão do jogo, quando há.
        global::FM.UI.PluginContextMenuBindings modelo = acoes.TryCast<global::FM.UI.PluginContextMenuBindings>();
        // Defaults are used when the Actions button is not a PluginContextMenuBindings; otherwise
        // the menu copies its anchor, cascade direction and mouse button.
        var ancora = SI.UI.FloatingElement.Anchor.BottomRight;
        var cascata = SI.UI.CascadingMenu.CascadeDirection.Right;
        MouseButton botao = MouseButton.LeftMouse;
        if (modelo != null)
        {
            SI.UI.ContextMenuDescriptionManipulator original = modelo.m_manipulator;
            // The original manipulator's folder anchor takes precedence over the binding's own
            // anchor when both exist.
            ancora = original != null ? original.PreferredFolderAnchor : modelo.PreferredAnchor;
            cascata = original != null ? original.CascadeDirection : modelo.CascadeDirection;
            botao = modelo.MouseButton;
        }
        // The manipulator is created here but not attached; AtualizarRotulos attaches it to the
        // button only while a photo exists and the bar is held in place.
        m.Manipulador = new SI.UI.ContextMenuDescriptionManipulator(
            (Il2CppSystem.Action<SI.UI.MenuDescriptionPopulateEvent>)new Action<SI.UI.MenuDescriptionPopulateEvent>(e => Popular(m, e)),
            botao, ancora, cascata);

        // Added to the container before Posicionar and Movel.Prender run, so both act on an
        // element that is already in the tree.
        recipiente.hierarchy.Add(m.Barra);

        Posicionar(m);
        m.Movel.Prender(m.Barra, BotaoMovel.ChavePerfil);
        AtualizarRotulos(m);
        return m;
    }

    /// <summary>
    /// Sobe até o primeiro ancestral que alcança bem à esquerda dos Acções
    /// (ou até o último antes da raiz).
    /// </summary>
    private static VisualElement Recipiente(VisualElement acoes)
    {
        Rect botao = acoes.worldBound;
        // The target column lies two and a half button widths left of the button's left edge: a
        // button at x 1000 that is 100 wide gives 750. The first ancestor reaching 750 or further
        // left is chosen.
        float coluna = botao.xMin - botao.width * 2.5f;
        VisualElement el = acoes.hierarchy.parent;
        // Stops at an element that has no parent, so the topmost ancestor can come back; the
        // result is null only when the button itself has no parent.
        for (; el != null && el.hierarchy.parent != null && el.worldBound.xMin > coluna; el = el.hierarchy.parent) { }
        return el;
    }

    /// <summary>
    /// Itens do clique direito na barra de perfil, montados a cada abertura.
    /// </summary>
    private void Popular(Montagem m, SI.UI.MenuDescriptionPopulateEvent evento)
    {
        try
        {
            var desc = evento?.Context?.Description;
            // No items are added when the technician has no photo, so the menu is built empty.
            if (desc == null || !Fotos.TemFoto(m.Id)) return;
            var raiz = SI.UI.MenuDescription.RootID;
            desc.AddItem(raiz, Textos.Atual.TrocarFoto, (Il2CppSystem.Action)new Action(() => Escolher(m)));
            desc.AddItem(raiz, Textos.Atual.RemoverFoto, (Il2CppSystem.Action)new Action(() => ClicarRemover(m)));
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"menu da foto: {e.Message}");
        }
    }

    private sealed class Clone
    {
        public Button Botao;
        public Label Rotulo;

        /// <summary>
        /// Os elementos clonados depois do texto, na ordem em que estavam.
        /// </summary>
        public readonly List<VisualElement> DepoisDoTexto = new();
        public string Texto;
        public bool Principal;
    }

    /// <summary>
    /// The clone takes the Actions classes, except those starting with "plugin-context-menu", plus
    /// its background, and then deep copies of its children.
    /// </summary>
    private static Clone CriarBotao(VisualElement acoes, string texto, string dica, Action clique, bool botaoPrincipal)
    {
        var c = new Clone { Texto = texto, Principal = botaoPrincipal };

        var botao = new Button { name = "managerphoto-botao" };
        botao.ClearClassList();
        foreach (string classe in Arvore.Classes(acoes))
            if (!classe.StartsWith("plugin-context-menu")) botao.AddToClassList(classe);
        CopiarFundo(acoes, botao);
        c.Botao = botao;

        for (int i = 0; i < acoes.hierarchy.childCount; i++)
        {
            VisualElement filho = Clonar(acoes.hierarchy[i], c);
            if (filho != null) botao.Add(filho);
        }

        // Sem texto no original, o rotulo e criado e vai depois do resto.
        if (c.Rotulo == null)
        {
            c.Rotulo = new Label(texto);
            botao.Add(c.Rotulo);
        }
        botao.tooltip = dica;
        botao.clicked += clique;
        return c;
    }

    /// <summary>
    /// Clona um filho do botão dos Acções: o primeiro texto vira o nosso rótulo,
    /// gradientes e imagens são copiados e os vazios dos botões secundários saem.
    /// </summary>
    private static VisualElement Clonar(VisualElement origem, Clone c)
    {
        // Hidden children are left out of the clone.
        if (origem.resolvedStyle.display == DisplayStyle.None) return null;

        // Captured at entry, so this element is listed as "after the text" only if the label
        // already existed before this subtree was visited.
        bool jaTinhaRotulo = c.Rotulo != null;

        var te = origem.TryCast<TextElement>();
        if (te != null && !string.IsNullOrEmpty(te.text) && c.Rotulo == null)
        {
            var rotulo = new Label(c.Texto) { name = "managerphoto-texto" };
            rotulo.ClearClassList();
            foreach (string classe in Arvore.Classes(origem))
                if (c.Principal || !classe.StartsWith("margin-right")) rotulo.AddToClassList(classe);
            rotulo.pickingMode = PickingMode.Ignore;
            c.Rotulo = rotulo;
            return rotulo;
        }

        var gradiente = origem.TryCast<SI.Bindable.SIGradient>();
        // For secondary clones, empty leaves that are not gradients or texts are omitted.
        bool semConteudo = !c.Principal && gradiente == null && te == null && origem.hierarchy.childCount == 0;

        if (semConteudo) return null;

        var imagem = origem.TryCast<UnityEngine.UIElements.Image>();
        VisualElement el;
        if (gradiente != null)
        {
            // Gradients are rebuilt with the same direction and colours instead of being copied as
            // plain elements.
            var g = new SI.Bindable.SIGradient { GradientDirection = gradiente.GradientDirection };
            g.ApplyColours(gradiente.m_startColour, gradiente.m_endColour);
            el = g;
        }
        else if (imagem != null)
            el = new UnityEngine.UIElements.Image
            {
                image = imagem.image, sprite = imagem.sprite, vectorImage = imagem.vectorImage,
                scaleMode = imagem.scaleMode, tintColor = imagem.tintColor
            };
        else el = new VisualElement();
        el.name = "managerphoto-" + origem.name;
        el.ClearClassList();
        foreach (string classe in Arvore.Classes(origem)) el.AddToClassList(classe);

        CopiarFundo(origem, el);
        // Cloned parts ignore picking, so clicks land on the Button that contains them.
        el.pickingMode = PickingMode.Ignore;

        for (int i = 0; i < origem.hierarchy.childCount; i++)
        {
            VisualElement filho = Clonar(origem.hierarchy[i], c);
            if (filho != null) el.Add(filho);
        }
        // Children add themselves during the recursion above, so nested elements appear in
        // DepoisDoTexto before their parent.
        if (jaTinhaRotulo)
            c.DepoisDoTexto.Add(el);
        return el;
    }

    private static void CopiarFundo(VisualElement origem, VisualElement destino)
    {
        // Só imagem de fundo passa, com a mesma tintagem.
        var fundo = origem.resolvedStyle.backgroundImage;
        // The style is written only when some background source exists, leaving the destination's
        // own background untouched otherwise.
        if (fundo.texture != null || fundo.sprite != null || fundo.vectorImage != null || fundo.renderTexture != null)
        {
            destino.style.backgroundImage = new StyleBackground(fundo);
            destino.style.unityBackgroundImageTintColor = origem.resolvedStyle.unityBackgroundImageTintColor;
        }
    }

    private static float Margem(VisualElement acoes)
    {
        float m = acoes.resolvedStyle.marginLeft;
        // Falls back to 8 when the resolved left margin is NaN, zero or negative.
        return float.IsNaN(m) || m <= 0 ? 8 : m;
    }

    private static void Descartar(Montagem m)
    {
        // Each teardown step has its own try, so a failure in detaching the menu does not stop the
        // bar from being removed.
        try { if (m.Manipulador != null) m.Manipulador.target = null; } catch { }
        try { m.Barra.RemoveFromHierarchy(); } catch { }
    }

    private void AtualizarRotulos(Montagem m)
    {
        // Status messages last 3 seconds, then the label goes back to the edit text.
        if (m.Mensagem != null && Time.unscaledTime > m.MensagemAte) m.Mensagem = null;
        string texto = m.Mensagem ?? Textos.Atual.EditarFoto;
        // The label is written only when its text differs from the current one.
        if (m.Rotulo.text != texto) m.Rotulo.text = texto;
        // Every bar is disabled while a file picker is open.
        m.Editar.SetEnabled(!_escolhendo);

        bool comFoto = Fotos.TemFoto(m.Id);
        // ComFoto starts as null, so the first call always sets the visibility of the elements
        // after the text.
        if (comFoto != m.ComFoto)
        {
            m.ComFoto = comFoto;
            foreach (VisualElement seta in m.Seta)
                seta.style.display = comFoto ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Trocar foto / Remover foto só existem para um técnico que tenha foto, e
        // só enquanto o botão está preso.
        bool menu = comFoto && !m.Movel.Solto;
        // The manipulator's target is changed only when the wanted state flips; MenuLigado starts
        // false, matching a detached manipulator.
        if (menu == m.MenuLigado) return;
        m.MenuLigado = menu;
        try { m.Manipulador.target = menu ? m.Editar : null; }
        catch (Exception e) { Plugin.Registro.LogWarning($"menu da foto: {e.Message}"); }
    }

    private void Mostrar(int id, string mensagem)
    {
        // Every bar of that technician shows the message, not only the one that was clicked.
        foreach (Montagem m in _montagens)
            if (m.Id == id)
            {
                m.Mensagem = mensagem;
                m.MensagemAte = Time.unscaledTime + 3f;
            }
    }

    private void ClicarEditar(Montagem m)
    {
        // With a photo present the left click does nothing; changing it goes through the context
        // menu instead.
        if (_escolhendo || m.Movel.Solto || Fotos.TemFoto(m.Id)) return;
        Escolher(m);
    }

    private void Escolher(Montagem m)
    {
        if (_escolhendo) return;
        _escolhendo = true;
        _idEscolha = m.Id;
        _escolhido = null;
        // The callback only stores the path. The path is written before the flag is cleared, so
        // ReceberEscolha never sees the flag cleared while the path is still unset.
        Seletor.Escolher(Textos.Atual.TituloSeletor, Textos.Atual.FiltroImagens, caminho =>
        {
            // O cancelamento volta nulo; o resto do código sempre viu "" como isso.
            _escolhido = caminho ?? "";
            _escolhendo = false;
        });
    }

    /// <summary>
    /// A escolha do arquivo só devolve o caminho; a importação acontece aqui, no
    /// mesmo <see cref="Update"/> que movimenta os botões.
    /// </summary>
    private volatile bool _escolhendo;
    private volatile string _escolhido;
    private int _idEscolha;

    private void ReceberEscolha()
    {
        // Waits until the picker has closed and a result is stored, then consumes it so it is
        // handled only once.
        if (_escolhendo || _escolhido == null) return;
        string caminho = _escolhido;
        _escolhido = null;
        // An empty path is a cancelled pick and is dropped silently.
        if (caminho.Length == 0) return;

        string erro;
        // Errors from reading the file and errors reported by Fotos.Salvar both end up as the
        // invalid-image message.
        try { erro = Fotos.Salvar(_idEscolha, File.ReadAllBytes(caminho)); }
        catch (Exception e) { erro = e.Message; }

        if (erro != null) Plugin.Registro.LogWarning($"foto '{caminho}': {erro}");
        Mostrar(_idEscolha, erro == null ? Textos.Atual.FotoAtualizada : Textos.Atual.ImagemInvalida);
    }

    private void ClicarRemover(Montagem m)
    {
        // Ignored while the picker is open or when there is no photo to remove.
        if (_escolhendo || !Fotos.TemFoto(m.Id)) return;
        Fotos.Remover(m.Id);
        Mostrar(m.Id, Textos.Atual.FotoRemovida);
    }

    /// <summary>
    /// Estrutura completa de um contêiner, já com a indentação.
    /// </summary>
    private static string Estrutura(VisualElement el, string recuo)
    {
        // Recursive, with no depth limit; each level adds two spaces of indentation.
        string texto = recuo + Arvore.Descrever(el);
        for (int i = 0; i < el.hierarchy.childCount; i++)
            texto += "\n" + Estrutura(el.hierarchy[i], recuo + "  ");
        return texto;
    }

    /// <summary>
    /// Uma chegada de «Acções» na árvore, à espera de ver se traz consigo o
    /// técnico: guardada por Enfileirar e lida no Update.
    /// </summary>
    private sealed class Novo
    {
        public VisualElement Acoes;
        /// <summary>
        /// Deadline for the entry, set to 2 seconds after it was queued.
        /// </summary>
        public float Ate;
        /// <summary>
        /// Earliest time of the next attempt; it starts at 0, so the first check can happen on the
        /// very next frame.
        /// </summary>
        public float Proxima;
        public int Tentativas;
    }

    private static readonly List<Novo> Novos = new();
    /// <summary>
    /// Waits after the 1st, 2nd and 3rd misses; their count also limits how many attempts an entry
    /// gets.
    /// </summary>
    private static readonly float[] Esperas = { 0.25f, 0.5f, 1f };
    /// <summary>
    /// Time at which each Actions button, keyed by native pointer, ran out of attempts.
    /// </summary>
    private static readonly Dictionary<nint, float> Esgotados = new();

    private sealed class Montagem
    {
        public int Id;
        public VisualElement Acoes;
        /// <summary>O contêiner que recebeu a barra (ver <see cref="Recipiente"/>).</summary>
        public VisualElement Recipiente;
        public VisualElement Barra;
        public Button Editar;
        public Label Rotulo;
        public List<VisualElement> Seta;
        public SI.UI.ContextMenuDescriptionManipulator Manipulador;
        /// <summary>
        /// Nullable so the first refresh always counts as a change.
        /// </summary>
        public bool? ComFoto;
        public bool MenuLigado;
        public string Mensagem;
        public float MensagemAte;
        public readonly BotaoMovel Movel = new();
        /// <summary>
        /// These start as NaN, which compares unequal to any float, including itself.
        /// </summary>
        public float UltimoRight = float.NaN;
        public float UltimoTop = float.NaN;
        public float UltimaAltura = float.NaN;
    }
}
