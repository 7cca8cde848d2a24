// The rules the jobs rest on, related cases grouped; private members are reached only where no job
// shows the rule.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FM.UI;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static ManagerPicture.Tests.Jogo;

namespace ManagerPicture.Tests;

public class RegrasTests
{
    /// <summary>
    /// Both a culture code and a display name select Portuguese; an unknown language and the empty
    /// string fall back to English.
    /// </summary>
    [Theory]
    [InlineData("pt-BR", "Trocar Foto")]
    [InlineData("Português (Brasil)", "Trocar Foto")]
    [InlineData("es-VE", "Cambiar Foto")]
    [InlineData("Klingon", "Change Photo")]
    [InlineData("", "Change Photo")]
    public void Idioma_do_jogo_escolhe_os_textos(string idioma, string trocar)
    {
        var textos = Chamar("Textos", "Escolher", idioma);
        Assert.Equal(trocar, Ler(Tipo("Textos"), "TrocarFoto", textos));
    }

    /// <summary>
    /// A full-width colon is accepted too; a number too large for int and an ID inside a long
    /// sentence both give null.
    /// </summary>
    [Theory]
    [InlineData("ID: 123", 123)]
    [InlineData("ID：77", 77)]
    [InlineData("ID 99999999999", null)]
    [InlineData("Um texto longo demais que menciona o ID 5", null)]
    public void Texto_ID_do_tecnico(string texto, int? id)
    {
        Assert.Equal(id, (int?)Chamar("BotaoEditar", "IdDoTexto", new Label(texto)));
    }

    /// <summary>
    /// 1000x600 at 0.8 keeps the height and 600*0.8 = 480 columns; 600x1000 keeps the width and
    /// 600/0.8 = 750 rows; at 0 nothing is cut, and 3000x2000 scales to a 1024 long side,
    /// 2000*1024/3000 = 682.7, giving 683.
    /// </summary>
    [Theory]
    [InlineData(1000, 600, 0.8f, 480, 600)]
    [InlineData(600, 1000, 0.8f, 600, 750)]
    [InlineData(800, 500, 0f, 800, 500)]
    [InlineData(3000, 2000, 0f, 1024, 683)]
    public void Recorte_no_centro_e_lado_maximo(int largura, int altura, float proporcao, int esperadaL, int esperadaA)
    {
        var origem = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
        var pixels = (byte[])Ler(typeof(Texture), "Pixels", origem);
        // The red byte of each pixel is its column divided by 4, so the result's first pixel tells
        // where the crop began; 260 gives 65.
        for (int i = 0; i < pixels.Length; i += 4) pixels[i] = (byte)(i / 4 % largura / 4);
        var foto = (Texture2D)Chamar("Fotos", "Recortar", origem, proporcao);
        Assert.Equal((esperadaL, esperadaA), (foto.width, foto.height));
        // The first column comes from the centred crop: 1000 wide at 0.8 starts at x 260.
        int x = (largura - (int)(altura * proporcao)) / 2;
        // Checked only when the crop cuts columns; for 600x1000, x is (600-800)/2 = -100 and the
        // check is skipped.
        if (proporcao > 0 && x > 0) Assert.Equal(x / 4, ((byte[])Ler(typeof(Texture), "Pixels", foto))[0]);
    }

    [Fact]
    public void Tamanho_do_render_fica_em_closeup_size_para_o_proximo_inicio()
    {
        var fotos = Tipo("Fotos");
        Chamar("Fotos", "DefinirTamanhoRender", 300, 400);
        Assert.Equal("300x400", File.ReadAllText(AoLado("closeup-size.txt")));
        Definir(fotos, "_tamanhoRender", default(Vector2Int));
        Chamar("Fotos", "Iniciar");
        Assert.Equal(0.75f, (float)Chamar("Fotos", "Proporcao"));
        Chamar("Fotos", "DefinirTamanhoRender", 256, 320);
    }

    [Fact]
    public void Bytes_que_nao_decodificam_deixam_a_foto_como_estava()
    {
        var png = Png(64, 80);
        File.WriteAllBytes(Foto(2), png);
        // The error comes back as text, and the file on disk keeps its earlier bytes.
        Assert.Equal("formato de imagem nao suportado", Chamar("Fotos", "Salvar", 2, new byte[] { 1, 2, 3 }));
        Assert.Equal(png, File.ReadAllBytes(Foto(2)));
        File.Delete(Foto(2));
    }

    [Fact]
    public void Gancho_sem_metodo_no_jogo_e_um_aviso()
    {
        int marca = Marca();
        // The nulls passed leave no game method to patch; the whole log output must be that one
        // warning.
        Chamar("Patches", "Patch", new HarmonyLib.Harmony("teste"), null, "GetCloseupTexturePrefix", null);
        Assert.Equal(new[] { "[Warning:FM Manager Photo] metodo do jogo nao encontrado para GetCloseupTexturePrefix" }, Desde(marca));
    }

    [Fact]
    public void Acoes_sem_rosto_por_perto_tenta_com_esperas_crescentes_e_depois_descansa()
    {
        A.Perfil(3);
        // Pushing the portrait down to top 800 leaves no face near the Actions button, so the
        // queued entry keeps failing.
        A.Retrato.style.top = 800;
        var acoes = Elemento("PluginContextMenuBindings");
        var novos = (IList)Ler(typeof(BotaoEditar), "Novos");
        var tentativas = new List<float>();
        // Runs up to 300 frames while the queue has an entry, noting the time whenever its attempt
        // count changes.
        for (int ultima = 0, quadro = 0; novos.Count > 0 && quadro < 300; quadro++, A.Quadros(1))
        {
            int t = (int)Ler(novos[0].GetType(), "Tentativas", novos[0]);
            if (t != ultima) tentativas.Add(Time.unscaledTime);
            ultima = t;
        }
        var esperas = tentativas.Zip(tentativas.Skip(1), (a, b) => b - a).ToArray();
        // Gaps between attempts, rounded to quarter seconds, double: 0.25, 0.5, then 1 s; two
        // frames later the entry is dropped.
        Assert.Equal(new[] { 0.25f, 0.5f, 1f }, esperas.Select(e => Mathf.RoundToInt(e * 4) / 4f));
        A.Quadros(2);
        Assert.Empty(novos);

        // Right after the entry is dropped a new request is ignored; only after the host's
        // "esperar 5" command is one queued again.
        BotaoEditar.Enfileirar(acoes);
        Assert.Empty(novos);
        A.Executar("esperar 5");
        BotaoEditar.Enfileirar(acoes);
        Assert.Single(novos);
        A.Pagina.RemoveFromHierarchy();
        A.Quadros(2);
    }

    [Fact]
    public void Posicoes_do_botao_pulam_linhas_ruins_e_a_ultima_vence()
    {
        var arquivo = AoLado("button-positions.txt");
        // Lines with no '=', an empty key or numbers that don't parse are skipped; of the two good
        // manager-profile lines the later, 30;-40, sets the offset.
        File.WriteAllLines(arquivo, new[] { "lixo", "=5;5", "manager-profile=1;2", "manager-profile=30;-40", "manager-profile=abc;1" });
        Definir(Tipo("BotaoMovel"), "_posicoes", null);
        A.Executar("perfil 4");
        var desloc = Elemento("managerphoto-barra").style.translate.value;
        Assert.Equal((30f, -40f), (desloc.x.value, desloc.y.value));
        File.Delete(arquivo);
        Definir(Tipo("BotaoMovel"), "_posicoes", null);
    }

    [Fact]
    public void Busca_na_tela_acha_o_rosto_ou_o_texto_ID_sem_BindToData()
    {
        // The portrait is found through the closeup call for id 5 without BindToData; after 30
        // frames the button reads Edit Photo.
        var retrato = new SIImage();
        Pagina(retrato);
        A.Gerador.SetManagerCloseupImage(retrato, new DynamicReference(), 5);
        A.Quadros(30);
        Assert.Equal("Edit Photo", Texto("managerphoto-texto"));

        Pagina(new Label("ID 5"));
        A.Quadros(1);
        // After one frame the label alone has brought no button; the closeup call for id 6 does,
        // once frames have run.
        Assert.Null(Elemento("managerphoto-barra"));
        A.Gerador.GetCloseupTexture(new DynamicReference(), 6, null);
        A.Quadros(30);
        Assert.Equal("Edit Photo", Texto("managerphoto-texto"));
        A.Pagina.RemoveFromHierarchy();
        A.Quadros(1);
    }

    /// <summary>A header with the element at the left and an Actions button the game never binds.</summary>
    private static void Pagina(VisualElement esquerda)
    {
        // Any earlier test page is removed first, so the root holds one; Actions sits absolutely
        // 24 from the header's right edge, well beyond the 192-wide element at the left.
        A.Pagina?.RemoveFromHierarchy();
        A.Pagina = new VisualElement();
        var cabecalho = new VisualElement();
        cabecalho.style.width = 1600;
        cabecalho.style.height = 240;
        esquerda.style.width = 192;
        esquerda.style.height = 240;
        var acoes = new VisualElement();
        acoes.AddToClassList("buttons-button-primary-default");
        acoes.style.position = Position.Absolute;
        acoes.style.right = 24;
        acoes.style.width = 120;
        acoes.style.height = 40;
        acoes.Add(new Label("Actions"));
        cabecalho.Add(esquerda);
        cabecalho.Add(acoes);
        A.Pagina.Add(cabecalho);
        A.Documento.rootVisualElement.Add(A.Pagina);
    }
}
