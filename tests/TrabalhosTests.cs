// One short test a job of ../shared/JOBS.md, each through the example's host as a player runs it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ManagerPicture.Exemplo;
using SI.UI;
using UnityEngine.UIElements;
using Xunit;
using static ManagerPicture.Tests.Jogo;

namespace ManagerPicture.Tests;

public class TrabalhosTests
{
    [Fact]
    public void Carregar_instala_os_ganchos_e_o_botao_roda_a_cada_quadro()
    {
        var linhas = Desde(0);
        Assert.True(Directory.Exists(Pasta));
        // Reading the log from its start, each of the four method names must end exactly one
        // "patch em" line, so a hook installed twice or not at all fails this test.
        foreach (var metodo in new[] { "GetCloseupTexture", "OnCloseupReady", "SetManagerCloseupImage", "BindToData" })
            Assert.Single(linhas, l => l.Contains("patch em ") && l.EndsWith("." + metodo));
        Assert.Contains(linhas, l => l.Contains($"carregado; fotos em {Pasta}"));

        // With the game's language set to German, one frame must be enough for the current text
        // table to give the German label for EditarFoto.
        SI.Translation.TranslationManager.CurrentLanguage = "Deutsch";
        A.Quadros(1);
        // The Atual value read from Textos is passed on when reading EditarFoto, so the label
        // comes from the table chosen for the current language.
        var atual = Ler(Tipo("Textos"), "Atual");
        Assert.Equal("Foto Bearbeiten", Ler(Tipo("Textos"), "EditarFoto", atual));
        // The language goes back to English so the labels checked by the other tests read in
        // English.
        SI.Translation.TranslationManager.CurrentLanguage = "English";
        A.Quadros(1);
    }

    [Fact]
    public void Foto_no_lugar_do_rosto_3D()
    {
        A.Executar("perfil 11");
        // With no photo written for profile 11 here, the portrait keeps the game's own closeup at
        // 256x320, and 256/320 gives the 0.8 ratio used below.
        Assert.Equal("closeup_11 256x320", $"{A.Retrato.image.name} {A.Retrato.image.width}x{A.Retrato.image.height}");

        // A 1000x600 photo is wider than 0.8. With its height of 600 kept, the width becomes 600 ×
        // 0.8 = 480, which is the 480x600 checked next.
        File.WriteAllBytes(Foto(12), Png(1000, 600));
        A.Executar("perfil 12");
        // Cut to the render's 0.8 and no render: the game's cache and the portrait hold the photo.
        Assert.Equal("FMManagerPhoto_12 480x600", $"{A.Retrato.image.name} {A.Retrato.image.width}x{A.Retrato.image.height}");
        // The same texture object must sit in the game's closeup cache under id 12, so a later
        // lookup for that manager finds the photo.
        Assert.Same(A.Retrato.image, A.Gerador.m_closeupCache[12]);
        // The pending request still names profile 11, which shows that opening profile 12 started
        // no new render.
        Assert.Equal(11, A.Gerador.m_currentRequest.ManagerUniqueId);
        File.Delete(Foto(12));
    }

    [Fact]
    public void Botao_Edit_Photo_aparece_ao_lado_de_Acoes_e_some_com_a_pagina()
    {
        A.Executar("perfil 21");
        var acoes = Elemento("PluginContextMenuBindings").worldBound;
        var barra = Elemento("managerphoto-barra").worldBound;
        Assert.Equal("Edit Photo", Texto("managerphoto-texto"));
        // The bar must end 8 units left of the Actions element and share its top and its height.
        Assert.Equal(acoes.xMin - 8, barra.xMax);
        Assert.Equal((acoes.yMin, acoes.height), (barra.yMin, barra.height));

        // Once the page is out of the hierarchy, one frame must be enough for the bar to be gone
        // as well.
        A.Pagina.RemoveFromHierarchy();
        A.Quadros(1);
        Assert.Null(Elemento("managerphoto-barra"));
    }

    [Fact]
    public void Escolher_uma_foto()
    {
        // A text file is used to exercise an image that fails to load, and a real PNG is used for
        // a choice that succeeds.
        var texto = AoLado("nao-e-imagem.txt");
        var png = AoLado("escolhida.png");
        File.WriteAllText(texto, "nao sou imagem");
        File.WriteAllBytes(png, Png(300, 400));
        A.Executar("perfil 31");

        A.Executar("clicar managerphoto-botao");
        Assert.Contains("janela de arquivo: Choose the manager's photo", A.Tela());
        // The button stays disabled while the file dialog is open.
        Assert.False(Elemento("managerphoto-botao").enabledInHierarchy);
        A.Executar("arquivo " + texto);
        // After an unreadable file, no photo is saved and the label shows the error instead.
        Assert.Equal("Invalid image", Texto("managerphoto-texto"));
        Assert.False(File.Exists(Foto(31)));

        A.Executar("clicar managerphoto-botao");
        // Cancelling the dialog writes nothing and leaves the game's closeup in place.
        A.Executar("cancelar");
        Assert.False(File.Exists(Foto(31)));
        Assert.Equal("closeup_31", A.Retrato.image.name);

        A.Executar("clicar managerphoto-botao");
        A.Executar("arquivo " + png);
        // The chosen file must be saved byte for byte at the profile's photo path.
        Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Foto(31)));
        Assert.Equal("FMManagerPhoto_31", A.Retrato.image.name);
        Assert.Equal("Photo updated", Texto("managerphoto-texto"));
        // The "Photo updated" label goes back to "Edit Photo" after the wait.
        A.Executar("esperar 3");
        Assert.Equal("Edit Photo", Texto("managerphoto-texto"));
        File.Delete(texto);
        File.Delete(png);
        File.Delete(Foto(31));
    }

    [Fact]
    public void Trocar_ou_remover_pelo_menu()
    {
        File.WriteAllBytes(Foto(41), Png(200, 250));
        A.Executar("perfil 41");
        A.Executar("esperar 3");
        // When a photo already exists, a click opens a two-item menu instead of the file dialog.
        A.Executar("clicar managerphoto-botao");
        Assert.Equal(new[] { "Change Photo", "Remove Photo" }, CascadingMenu.Open.Items.Select(i => i.Label));

        A.Executar("menu Change Photo");
        Assert.Contains("janela de arquivo:", A.Tela());
        A.Executar("cancelar");

        A.Executar("clicar managerphoto-botao");
        // "Remove Photo" deletes the file and brings back the game's closeup.
        A.Executar("menu Remove Photo");
        Assert.False(File.Exists(Foto(41)));
        Assert.Equal("closeup_41", A.Retrato.image.name);
        Assert.Equal("Photo removed", Texto("managerphoto-texto"));
    }

    [Fact]
    public void Mover_o_botao_pelo_cadeado()
    {
        var arquivo = AoLado("button-positions.txt");
        A.Executar("perfil 51");
        var antes = Elemento("managerphoto-barra").worldBound;
        A.Executar("mover managerphoto-botao");
        // After "mover" on the button, the lock's opacity must be above 0.5.
        Assert.True(Elemento("managerphoto-cadeado").resolvedStyle.opacity > 0.5f);

        A.Executar("clicar managerphoto-cadeado");
        Assert.Equal(DisplayStyle.Flex, Elemento("managerphoto-contorno").resolvedStyle.display);
        // A drag of 5000,5000 is clamped, so the bar's right and bottom edges stop at the panel's
        // corner.
        A.Executar("arrastar managerphoto-botao 5000 5000");
        var depois = Elemento("managerphoto-barra").worldBound;
        // Kept inside the 1920x1080 panel.
        Assert.Equal((1920f, 1080f), (depois.xMax, depois.yMax));
        // The saved line holds the offset from the starting bounds as x;y under the
        // manager-profile key.
        Assert.Equal($"manager-profile={depois.x - antes.x};{depois.y - antes.y}\n", File.ReadAllText(arquivo));
        A.Executar("esc");
        Assert.Equal(DisplayStyle.None, Elemento("managerphoto-contorno").resolvedStyle.display);

        // Another profile opens with the saved offset already applied.
        A.Executar("perfil 52");
        Assert.Equal(depois, Elemento("managerphoto-barra").worldBound);
        A.Executar("mover managerphoto-botao");
        // A right click on the lock puts the bar back at its first place and empties the positions
        // file.
        A.Executar("direito managerphoto-cadeado");
        Assert.Equal(antes, Elemento("managerphoto-barra").worldBound);
        Assert.Equal("", File.ReadAllText(arquivo));
        File.Delete(arquivo);
    }

    [Fact]
    public void Rotulos_no_idioma_do_jogo_com_a_pagina_aberta()
    {
        A.Executar("perfil 61");
        // Both a language name (Français) and a culture code (it-IT) must pick the matching label
        // while the page is open.
        A.Executar("idioma Français");
        Assert.Equal("Modifier la Photo", Texto("managerphoto-texto"));
        A.Executar("idioma it-IT");
        Assert.Equal("Modifica Foto", Texto("managerphoto-texto"));
        A.Executar("idioma English");
        Assert.Equal("Edit Photo", Texto("managerphoto-texto"));
    }

    [Fact]
    public void Diagnostico_grava_a_tela_uma_vez_so_quando_ligado()
    {
        var dump = AoLado("ui-dump-tela.txt");
        var chave = AoLado("diagnostics.txt");
        // The first pass runs with diagnostics off and the second with them on. The presence of
        // diagnostics.txt is the switch.
        foreach (bool ligado in new[] { false, true })
        {
            if (ligado) File.WriteAllText(chave, "");
            // Both fields are cleared before each pass, so the switch is read again and the
            // one-time dump can happen again.
            Definir(Tipo("Diagnostico"), "_ligado", null);
            Definir(typeof(BotaoEditar), "_telaDespejada", false, Componente);
            int marca = Marca();
            PerfilSemRostoPorPerto(70 + (ligado ? 1 : 0));
            Assert.Equal(ligado, File.Exists(dump));
            // With diagnostics on, four attempts are logged. With them off, at most one "por
            // perto" line may appear.
            Assert.Equal(ligado ? 4 : 0, Desde(marca).Count(l => l.Contains("sem tecnico por perto (tentativa")));
            if (!ligado) Assert.True(Desde(marca).Count(l => l.Contains("por perto")) <= 1);
        }
        File.Delete(dump);
        // After the dump is deleted, another profile must not write it again, because the screen
        // is dumped only once.
        PerfilSemRostoPorPerto(72);
        Assert.False(File.Exists(dump));
        File.Delete(chave);
        File.Delete(AoLado("ui-dump.txt"));
        // _ligado is cleared again now that diagnostics.txt is gone.
        Definir(Tipo("Diagnostico"), "_ligado", null);
    }

    /// <summary>A profile whose portrait lies far below its Actions button, so nothing matches.</summary>
    internal static void PerfilSemRostoPorPerto(int id)
    {
        A.Perfil(id);
        // Moving the portrait 800 down places it far from the Actions button.
        A.Retrato.style.top = 800;
        A.Executar("esperar 3");
    }

    [Fact]
    public void Verificacao_de_versao_avisa_da_nova_sem_esperar()
    {
        // The reply names a newer tag, and Segurar holds it back, so Iniciar must return in under
        // a second without waiting for it.
        Corpo = "{\"tag_name\":\"v1.0.4\",\"html_url\":\"http://127.0.0.1/release/v1.0.4\"}";
        Segurar.Reset();
        int marca = Marca();
        var relogio = Stopwatch.StartNew();
        Chamar("Atualizador", "Iniciar");
        Assert.True(relogio.ElapsedMilliseconds < 1000);
        Segurar.Set();
        // Once released, the news of the new version must be logged at Warning level.
        Assert.Contains("[Warning", Esperar(marca, "versao nova v1.0.4 disponivel: http://127.0.0.1/release/v1.0.4"));
    }

    [Fact]
    public void Verificacao_de_versao_com_falha_e_um_aviso()
    {
        // A 500 reply must turn into a Warning log line rather than an exception. Status is then
        // set back to 200 for the other tests.
        Status = 500;
        int marca = Marca();
        Chamar("Atualizador", "Iniciar");
        Assert.Contains("[Warning", Esperar(marca, "verificacao de versao falhou"));
        Status = 200;
    }
}
