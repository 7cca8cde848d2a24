/*
 * Lets a PNG photo on disk stand in for the game's 3D closeup portrait of a manager, keyed by the
 * manager's numeric id. Photos are decoded once, cropped to the width/height ratio the game
 * reports for its closeups, capped at 1024 on the longest side, and cached in memory. Saving
 * writes the file, reloads the texture, puts it in the generator's m_closeupCache and replaces the
 * old texture in every UI Toolkit element already on screen. Removing deletes the file and cached
 * entries, then asks the generator to render the face again and swaps it in when it arrives.
 * Iniciar must run first, because Pasta is unset until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;
using Object = UnityEngine.Object;

namespace ManagerPicture;

/// <summary>Guarda, troca e apaga as fotos que substituem o rosto 3D (o "closeup") dos tecnicos.</summary>
internal static class Fotos
{
    /// <summary>Pasta das fotos: "managers", dentro da pasta do plugin.</summary>
    public static string Pasta { get; private set; }

    /// <summary>Fotos ja carregadas, por id do tecnico.</summary>
    private static readonly Dictionary<int, Texture2D> Texturas = new();

    /// <summary>
    /// The 3D settings the game last used to request each manager's face, kept so Remover can
    /// request the same face again.
    /// </summary>
    private static readonly Dictionary<int, DynamicReference> Configuracoes = new();

    /// <summary>
    /// Ids whose face the game has requested at least once.
    /// </summary>
    private static readonly HashSet<int> Tecnicos = new();

    /// <summary>
    /// Ids whose photo load has already been logged, so each one is logged only once.
    /// </summary>
    private static readonly HashSet<int> Logados = new();

    /// <summary>
    /// Ids that have a numeric PNG in Pasta, rebuilt by RelerComFoto.
    /// </summary>
    private static readonly HashSet<int> ComFoto = new();

    /// <summary>
    /// Both timestamps start at negative infinity so the first reread and the first scene search
    /// run immediately.
    /// </summary>
    private static float _releituraEm = float.NegativeInfinity;
    private static float _procurarGeradorEm = float.NegativeInfinity;
    private const int LadoMaximo = 1024;
    /// <summary>
    /// Stays (0,0) until a size is known, and Proporcao then returns 0, which turns off cropping.
    /// </summary>
    private static Vector2Int _tamanhoRender;
    private static ManagerCloseupShotGenerator? _gerador;

    /// <summary>
    /// The size file sits in the plugin folder, one level above Pasta.
    /// </summary>
    private static string ArquivoTamanho => Path.Combine(Path.GetDirectoryName(Pasta)!, "closeup-size.txt");

    public static void Iniciar()
    {
        // Falls back to the BepInEx plugin path when the assembly location has no directory.
        Pasta = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? BepInEx.Paths.PluginPath, "managers");
        Directory.CreateDirectory(Pasta);
        try
        {
            // Expects text like "512x640", which gives (512, 640). Malformed text leaves the size
            // at zero, and read errors are ignored.
            var partes = File.Exists(ArquivoTamanho) ? File.ReadAllText(ArquivoTamanho).Split('x') : null;
            if (partes is { Length: 2 } && int.TryParse(partes[0], out var w) && int.TryParse(partes[1], out var h))
                _tamanhoRender = new Vector2Int(w, h);
        }
        catch { }
    }

    /// <summary>Guarda o tamanho que o jogo usa para renderizar o rosto 3D (vindo do proprio jogo,
    /// quando ele monta a textura nova), para a foto no mesmo enquadramento.</summary>
    public static void DefinirTamanhoRender(int w, int h)
    {
        // Non-positive or unchanged sizes return early, so the log line and the file write happen
        // only on a real change.
        if (w <= 0 || h <= 0 || (_tamanhoRender.x == w && _tamanhoRender.y == h)) return;
        _tamanhoRender = new Vector2Int(w, h);
        Plugin.Registro.LogInfo($"rosto 3D do jogo: {w}x{h}");
        try { File.WriteAllText(ArquivoTamanho, $"{w}x{h}"); } catch { }
    }

    public static string Arquivo(int id) => Path.Combine(Pasta, id + ".png");

    /// <summary>
    /// Because the rescan is throttled, a file added by other means may take up to 3 seconds to be
    /// reported.
    /// </summary>
    public static bool TemFoto(int id) { RelerComFoto(); return ComFoto.Contains(id); }

    /// <summary>Junta os ids dos tecnicos que tem foto no disco; relida no maximo a cada 3 segundos.</summary>
    private static void RelerComFoto()
    {
        if (Time.unscaledTime < _releituraEm) return;
        _releituraEm = Time.unscaledTime + 3f;
        // The set is cleared before the scan, so if the directory read fails it stays empty until
        // the next reread.
        ComFoto.Clear();
        try
        {
            foreach (var arquivo in Directory.GetFiles(Pasta, "*.png"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(arquivo), out var id))
                    ComFoto.Add(id);
        }
        catch { }
    }

    /// <summary>Se o jogo ja pediu o rosto deste tecnico.</summary>
    public static bool EhTecnico(int id) => Tecnicos.Contains(id);

    /// <summary>Se o jogo ja pediu o rosto de algum tecnico ou se ha alguma foto no disco.</summary>
    public static bool HaTecnicos()
    {
        if (Tecnicos.Count > 0) return true;
        RelerComFoto();
        return ComFoto.Count > 0;
    }

    /// <summary>Registra que o jogo pediu o rosto do tecnico e guarda as configuracoes 3D com que o pediu.</summary>
    public static void Registrar(int id, DynamicReference configuracao)
    {
        // HashSet.Add returns true only for a new id, so the request is logged once per manager.
        if (Tecnicos.Add(id)) Plugin.Registro.LogInfo($"rosto do tecnico {id} pedido pelo jogo");
        // A null configuration keeps whatever settings were stored earlier.
        if (configuracao != null) Configuracoes[id] = configuracao;
    }

    /// <summary>Textura com a foto do tecnico (null se ela nao existe), carregada uma unica vez e recortada
    /// na mesma proporcao do rosto 3D do jogo.</summary>
    public static Texture2D? Textura(int id)
    {
        if (Texturas.TryGetValue(id, out var atual))
        {
            // A destroyed Unity texture compares equal to null, so a stale entry is dropped and
            // the file is read again.
            if (atual != null) return atual;
            Texturas.Remove(id);
        }
        var arquivo = Arquivo(id);
        if (!File.Exists(arquivo)) return null;

        var bruta = Carregar(File.ReadAllBytes(arquivo));
        if (bruta == null) { Plugin.Registro.LogWarning($"nao foi possivel ler {arquivo}"); return null; }

        // With a ratio of 0 the image is only downscaled, not cropped.
        var foto = Recortar(bruta, Proporcao());
        // Recortar may return its input unchanged, so the raw texture is destroyed only when a new
        // one was made.
        if (foto != bruta) Object.Destroy(bruta);
        foto.name = "FMManagerPhoto_" + id;
        foto.wrapMode = TextureWrapMode.Clamp;
        // Keeps the photo out of the scene hierarchy and out of scene unloads.
        foto.hideFlags = HideFlags.HideAndDontSave;
        Texturas[id] = foto;
        if (Logados.Add(id)) Plugin.Registro.LogInfo($"foto do tecnico {id}: {arquivo}");
        return foto;
    }

    private static Texture2D? Carregar(byte[] bytes)
    {
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
        // image. On failure the texture is destroyed and null is returned.
        var foto = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (ImageConversion.LoadImage(foto, new Il2CppStructArray<byte>(bytes), false)) return foto;
        Object.Destroy(foto);
        return null;
    }

    /// <summary>Lembra o gerador de rosto 3D entregue pelo jogo.</summary>
    public static void LembrarGerador(ManagerCloseupShotGenerator g)
    {
        if (g != null) _gerador = g;
    }

    /// <summary>O gerador de rosto 3D: a instancia do jogo, o ultimo lembrado ou, no maximo a cada 5 segundos,
    /// o primeiro encontrado na cena.</summary>
    private static ManagerCloseupShotGenerator? Gerador()
    {
        var entregue = ManagerCloseupShotGenerator.Instance;
        // The game's own instance wins and overwrites any remembered one.
        if (entregue != null) return _gerador = entregue;
        if (_gerador != null) return _gerador;
        // The scene search runs at most every 5 seconds. A failed search stores null, so the next
        // attempt waits for the window again.
        if (Time.unscaledTime < _procurarGeradorEm) return null;
        _procurarGeradorEm = Time.unscaledTime + 5f;
        return _gerador = Object.FindObjectOfType<ManagerCloseupShotGenerator>();
    }

    /// <summary>Poe a foto no cache de rostos do gerador do jogo.</summary>
    public static void GuardarNoCacheDoJogo(ManagerCloseupShotGenerator gerador, int id, Texture2D foto)
    {
        try { gerador.m_closeupCache[id] = foto; }
        catch (Exception ex) { Plugin.Registro.LogWarning($"m_closeupCache[{id}]: {ex.Message}"); }
    }

    /// <summary>Textura que o cache do jogo guarda para este tecnico, ou null.</summary>
    private static Texture2D? NoCacheDoJogo(int id)
    {
        try
        {
            var cache = Gerador()?.m_closeupCache;
            if (cache != null && cache.ContainsKey(id)) return cache[id];
        }
        catch { }
        return null;
    }

    /// <summary>Liga o ponteiro de cada textura conhecida (cache do jogo e fotos carregadas) ao id do tecnico.</summary>
    public static Dictionary<IntPtr, int> MapaDeTexturas()
    {
        var mapa = new Dictionary<IntPtr, int>();
        try
        {
            var cache = Gerador()?.m_closeupCache;
            if (cache != null)
                foreach (var par in cache)
                    if (par.Value != null) mapa[par.Value.Pointer] = par.Key;
        }
        catch { }
        // Loaded photos are added last, so they override a cache entry with the same pointer.
        foreach (var (id, foto) in Texturas)
            if (foto != null) mapa[foto.Pointer] = id;
        return mapa;
    }

    /// <summary>Textura em uso para o tecnico: a do cache do jogo ou a foto carregada; null se nenhuma.</summary>
    public static Texture2D? Atual(int id)
    {
        // The game's cache takes precedence over the locally loaded photo.
        if (NoCacheDoJogo(id) is { } noJogo) return noJogo;
        return Texturas.TryGetValue(id, out var atual) && atual != null ? atual : null;
    }

    /// <summary>Guarda a foto e atualiza a textura e os rostos 3D que ja estavam na tela.</summary>
    public static string? Salvar(int id, byte[] bytes)
    {
        // The bytes are decoded before writing, so unreadable data never overwrites an existing
        // photo.
        if (Carregar(bytes) is not { } teste) return "formato de imagem nao suportado";
        Object.Destroy(teste);
        File.WriteAllBytes(Arquivo(id), bytes);
        // The id is added directly, so TemFoto reports the photo at once instead of after the next
        // 3-second rescan.
        ComFoto.Add(id);
        Plugin.Registro.LogInfo($"foto nova do tecnico {id}: {Arquivo(id)}");

        // The texture currently shown is captured before the cache is touched, so Trocar can still
        // find the elements displaying it.
        var antiga = Atual(id);
        // Dropping the entry forces Textura to reread, crop and cache the new file; the old photo
        // is destroyed once it is swapped out.
        Texturas.TryGetValue(id, out var velha);
        Texturas.Remove(id);
        var nova = Textura(id);
        if (nova == null) return "falha ao reler a foto gravada";

        var gerador = Gerador();
        // Without a generator only the on-screen images are updated.
        if (gerador != null) GuardarNoCacheDoJogo(gerador, id, nova);
        Trocar(antiga, nova);
        if (velha != null) Object.Destroy(velha);
        return null;
    }

    /// <summary>Apaga a foto e pede de novo ao jogo o rosto 3D do tecnico, trocando-o na tela quando chegar.</summary>
    public static void Remover(int id)
    {
        var arquivo = Arquivo(id);
        if (File.Exists(arquivo)) File.Delete(arquivo);
        ComFoto.Remove(id);
        Plugin.Registro.LogInfo($"foto do tecnico {id} removida");
        // The old photo is remembered so the re-rendered face can replace it on screen.
        Texturas.TryGetValue(id, out var antiga);
        Texturas.Remove(id);

        var gerador = Gerador();
        if (gerador == null) return;
        try
        {
            gerador.m_closeupCache.Remove(id);
            // Clearing the entry and invalidating the generator's cached texture makes
            // GetCloseupTexture render the face again instead of returning the photo.
            gerador.InvalidateCachedTexture(id);
            if (!Configuracoes.TryGetValue(id, out var configuracao))
            {
                Plugin.Registro.LogWarning($"sem os dados do rosto 3D do tecnico {id}: aparece ao reabrir a tela");
                return;
            }
            // The callback swaps, then destroys, the photo only when one had been loaded.
            // Exceptions are caught inside it because it runs later, outside this try.
            gerador.GetCloseupTexture(configuracao, id,
                (Action<Texture2D>)(render => { try { if (antiga != null) { Trocar(antiga, render); Object.Destroy(antiga); } } catch (Exception ex) { Plugin.Registro.LogWarning($"troca do rosto 3D: {ex.Message}"); } }));
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning($"pedir o rosto 3D de novo: {ex.Message}");
        }
    }

    /// <summary>
    /// For example, a 512x640 render gives 0.8, and an unknown size gives 0.
    /// </summary>
    private static float Proporcao() =>
        _tamanhoRender.x > 0 && _tamanhoRender.y > 0 ? (float)_tamanhoRender.x / _tamanhoRender.y : 0f;

    /// <summary>Corta o centro da imagem na proporcao dada e a reduz, se preciso, ao lado maximo.</summary>
    private static Texture2D Recortar(Texture2D origem, float proporcao)
    {
        origem.wrapMode = TextureWrapMode.Clamp;
        var largura = origem.width;
        var altura = origem.height;
        var x = 0;
        var y = 0;

        if (proporcao > 0)
        {
            // Wider than the target, so the sides are trimmed: 1000x600 at 0.8 gives width 480
            // with x = 260. Otherwise the top and bottom are trimmed: 600x1000 gives height 750
            // with y = 125.
            if ((float)largura / altura > proporcao)
            {
                var novaLargura = Mathf.RoundToInt(altura * proporcao);
                x = (largura - novaLargura) / 2;
                largura = novaLargura;
            }
            else
            {
                var novaAltura = Mathf.RoundToInt(largura / proporcao);
                y = (altura - novaAltura) / 2;
                altura = novaAltura;
            }
        }

        // The scale never exceeds 1, so small images are not enlarged. For example, 2000x2500
        // scales by 0.4096 to 819x1024.
        var escala = Mathf.Min(1f, LadoMaximo / (float)Mathf.Max(largura, altura));
        var larguraFinal = Mathf.Max(1, Mathf.RoundToInt(largura * escala));
        var alturaFinal = Mathf.Max(1, Mathf.RoundToInt(altura * escala));
        // Nothing to crop or shrink, so the original is returned and the caller keeps it.
        if (x == 0 && y == 0 && larguraFinal == origem.width && alturaFinal == origem.height) return origem;

        var temporaria = RenderTexture.GetTemporary(larguraFinal, alturaFinal, 0, RenderTextureFormat.ARGB32);
        var anterior = RenderTexture.active;
        try
        {
            // Tiling and offset are fractions of the source size: a 480-wide crop at x 260 of a
            // 1000x600 image gives tiling (0.48, 1) and offset (0.26, 0).
            var tiling = new Vector2((float)largura / origem.width, (float)altura / origem.height);
            var offset = new Vector2((float)x / origem.width, (float)y / origem.height);
            Graphics.Blit(origem, temporaria, tiling, offset);
            // ReadPixels copies from the active RenderTexture, so the blit target has to be made
            // active first.
            RenderTexture.active = temporaria;
            var recortada = new Texture2D(larguraFinal, alturaFinal, TextureFormat.RGBA32, false);
            recortada.wrapMode = TextureWrapMode.Clamp;
            recortada.ReadPixels(new Rect(0, 0, larguraFinal, alturaFinal), 0, 0);
            recortada.Apply(false, false);
            return recortada;
        }
        finally
        {
            // Restores the previous active target and returns the temporary texture to Unity's
            // pool, even if the copy throws.
            RenderTexture.active = anterior;
            RenderTexture.ReleaseTemporary(temporaria);
        }
    }

    /// <summary>Troca a textura em todo elemento das telas que a estiver usando, como imagem ou como fundo.</summary>
    public static void Trocar(Texture? antiga, Texture2D? nova)
    {
        // Both textures are required: there is nothing to match without the old one and nothing to
        // assign without the new one.
        if (antiga == null || nova == null) return;
        // Matching uses the native pointer, so any wrapper around the same texture counts as a
        // match.
        var alvo = antiga.Pointer;
        var trocados = 0;
        foreach (var documento in Object.FindObjectsOfType<UIDocument>())
            Arvore.Percorrer(documento.rootVisualElement, el =>
            {
                var img = el.TryCast<Image>();
                var imagemSI = el.TryCast<SI.UI.Image>();
                // An element matches by its image or by the SI.UI.Image retained texture, but the
                // swap always writes Image.image.
                if (img != null && ((img.image != null && img.image.Pointer == alvo)
                    || (imagemSI?.m_retainedTexture != null && imagemSI.m_retainedTexture.Pointer == alvo)))
                {
                    img.image = nova;
                    trocados++;
                }

                // The background is read from the resolved style but replaced through the inline
                // style, which overrides stylesheet values.
                var tex = el.resolvedStyle.backgroundImage.texture;
                if (tex != null && tex.Pointer == alvo)
                {
                    el.style.backgroundImage = new StyleBackground(nova);
                    trocados++;
                }
            }, 0);

        Plugin.Registro.LogInfo($"{trocados} imagem(ns) atualizada(s) na tela");
    }
}
