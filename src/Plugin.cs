/*
 * Bootstraps the add-on and holds two helpers: a native file picker and the localized labels. Load
 * sets Registro first, then initialises Fotos, installs the hooks, adds the BotaoEditar component
 * and starts Atualizador. Seletor.Escolher runs the macOS or Windows dialog on a background thread
 * and passes the chosen path, or null, to the callback on that same thread. Textos keeps the
 * current label set in a static that Atualizar swaps only when the game's language string changes.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace ManagerPicture
{
    /// Troca a foto do manager no FM. O jogo gera o retrato 3D por manager; este mod intercepta
    /// esse retrato quando o jogo o gera e, se houver uma foto do jogador, troca o quadro pela foto.
    [BepInPlugin(Guid, "FM Manager Photo", Versao)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Load.
        /// </summary>
        public const string Guid = "fmobretix.managerphoto";
        public const string Versao = "1.0.3";

        /// <summary>
        /// Null until Load runs, so any Plugin.Registro.LogX call made before then throws
        /// NullReferenceException.
        /// </summary>
        internal static ManualLogSource Registro;

        public override void Load()
        {
            // This must come first because Patches, Seletor and Textos all log through Registro.
            Registro = Log;
            Fotos.Iniciar();
            Patches.Aplicar(new Harmony(Guid));
            AddComponent<BotaoEditar>();
            Atualizador.Iniciar();
            Log.LogInfo($"FM Manager Photo {Versao} carregado; fotos em {Fotos.Pasta}");
        }
    }

    /// Abre o seletor de arquivos do sistema de forma não-bloqueante, numa thread de fundo (STA no
    /// Windows). O resultado volta pelo callback já fora da thread do jogo.
    internal static class Seletor
    {
        /// <summary>
        /// Directory of the last file chosen, used as the next dialog's start folder. It is written
        /// on the picker thread and is shared by all calls.
        /// </summary>
        private static string _ultimaPasta;

        /// <summary>
        /// Returns at once. aoEscolher runs on the new background thread rather than Unity's main
        /// thread, so it must not touch Unity objects directly. It receives null on cancel or
        /// error.
        /// </summary>
        public static void Escolher(string titulo, string nomeFiltro, Action<string> aoEscolher)
        {
            var thread = new System.Threading.Thread(() =>
            {
                string caminho = null;
                try
                {
                    // Only macOS uses osascript; every other platform goes to the Windows common
                    // dialog.
                    caminho = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                        System.Runtime.InteropServices.OSPlatform.OSX)
                        ? EscolherMac(titulo)
                        : EscolherWindows(titulo, nomeFiltro);
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogWarning($"janela de arquivo: {e.Message}");
                }
                // Only a real choice moves the start folder, so a cancel keeps the previous one.
                if (caminho != null)
                    _ultimaPasta = System.IO.Path.GetDirectoryName(caminho);
                // This is reached on every path, including cancel and exceptions, so the caller
                // always gets exactly one answer.
                aoEscolher(caminho);
            })
            { IsBackground = true, Name = "FMManagerPhoto.Seletor" };
            // The common file dialog needs a single-threaded COM apartment, and the apartment
            // state can only be set before Start.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows))
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }

        private static string EscolherWindows(string titulo, string nomeFiltro)
        {
            // MAX_PATH * 2 bytes holds MAX_PATH UTF-16 characters, for example 4096 characters in
            // 8192 bytes. nMaxFile is counted in characters, which matches.
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(MAX_PATH * 2);
            try
            {
                // Zeroing makes the buffer start as an empty string, because the dialog treats
                // lpstrFile's initial content as a default file name.
                System.Runtime.InteropServices.Marshal.Copy(new byte[MAX_PATH * 2], 0, buffer, MAX_PATH * 2);
                var ofn = new OpenFileName
                {
                    lStructSize = System.Runtime.InteropServices.Marshal.SizeOf<OpenFileName>(),
                    hwndOwner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle,
                    lpstrFilter = nomeFiltro + " (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0\0",
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = MAX_PATH,
                    lpstrInitialDir = _ultimaPasta ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                    lpstrTitle = titulo,
                    Flags = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR | OFN_EXPLORER
                };
                // False covers both cancel and dialog failure, and both yield null.
                if (!GetOpenFileNameW(ref ofn))
                    return null;
                // Reading stops at the first null character, which gives the single selected path.
                var caminho = System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer);
                return string.IsNullOrWhiteSpace(caminho) ? null : caminho;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }

        /// Diálogo nativo do macOS via osascript, sem dependência de biblioteca; roda na thread de
        /// fundo (é bloqueante). Título com barras invertidas e aspas escapadas.
        private static string EscolherMac(string titulo)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again. For example, My "Pic" becomes My \"Pic\".
            var seguro = titulo.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // "POSIX path of" turns the chosen alias into a slash-separated path, and the type
            // list limits the choice to PNG and JPEG.
            var script = "POSIX path of (choose file of type {\"public.png\", \"public.jpeg\"} " +
                         "with prompt \"" + seguro + "\")";
            using var processo = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                ArgumentList = { "-e", script },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Output is read to the end before WaitForExit, and Trim removes the trailing newline
            // osascript prints.
            var saida = processo.StandardOutput.ReadToEnd().Trim();
            processo.WaitForExit();
            // A nonzero exit, as when the dialog is cancelled, or empty output yields null.
            return processo.ExitCode == 0 && saida.Length > 0 ? saida : null;
        }

        /// <summary>
        /// CharSet.Unicode marshals the string fields as UTF-16, matching the W entry point.
        /// </summary>
        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

        /// <summary>
        /// Named OPENFILENAME flags: the file and path must exist, the working directory is
        /// restored after the dialog, and the Explorer-style dialog is used.
        /// </summary>
        private const int OFN_FILEMUSTEXIST = 0x00001000, OFN_PATHMUSTEXIST = 0x00000800, OFN_NOCHANGEDIR = 0x00000008, OFN_EXPLORER = 0x00080000;
        /// <summary>
        /// Size in characters of the path buffer, used both for the allocation and for nMaxFile.
        /// </summary>
        private const int MAX_PATH = 4096;

        /// <summary>
        /// Field order and types follow the native OPENFILENAMEW layout, including the trailing
        /// reserved fields. lStructSize is taken from Marshal.SizeOf, so the dialog sees the
        /// full-size struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner, hInstance;
            public string lpstrFilter, lpstrCustomFilter;
            public int nMaxCustFilter, nFilterIndex;
            /// <summary>
            /// This is an IntPtr, not a string, because the dialog writes the chosen path into this
            /// buffer, and a string field would only be marshalled in.
            /// </summary>
            public IntPtr lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir, lpstrTitle;
            public int Flags;
            public short nFileOffset, nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData, lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved, FlagsEx;
        }
    }

    /// Textos do painel, um conjunto por idioma do jogo. O idioma e lido do SI.Translation
    /// (TranslationManager) e pode mudar com a janela aberta, por isso o painel chama
    /// Atualizar() a cada exibicao e reaplica o que difere.
    internal sealed class Textos
    {
        /// <summary>
        /// Atualizar replaces the whole object, so a reader sees either the old set or the new one,
        /// never a mix. It stays English until Atualizar first finds a match.
        /// </summary>
        public static volatile Textos Atual = Ingles();

        /// <summary>
        /// The first match wins in list order, so English, listed last, only matches when nothing
        /// earlier did.
        /// </summary>
        private static readonly System.Collections.Generic.List<(string[] Codigos, System.Func<Textos> Fabrica)> Idiomas =
            new System.Collections.Generic.List<(string[], System.Func<Textos>)>
            {
                (new[] { "portug", "pt" }, Portugues),
                (new[] { "espa", "spanish", "latin", "es" }, Espanhol),
                (new[] { "fran", "french", "fr" }, Frances),
                (new[] { "deutsch", "german", "de" }, Alemao),
                (new[] { "ital", "it" }, Italiano),
                (new[] { "english", "en" }, Ingles)
            };

        /// <summary>
        /// The last language string read. An unchanged value returns early, so Escolher and the log
        /// line run once per change.
        /// </summary>
        private static string _idiomaLido;

        public static void Atualizar()
        {
            string idioma;
            // If reading the language throws, Atual and _idiomaLido stay as they are, and the next
            // call tries again.
            try { idioma = SI.Translation.TranslationManager.CurrentLanguage; } catch { return; }
            if (idioma == _idiomaLido)
                return;
            _idiomaLido = idioma;
            Atual = Escolher(idioma);
            Plugin.Registro.LogInfo($"idioma do jogo '{idioma}'");
        }

        private static Textos Escolher(string idioma)
        {
            // codigos curtos (pt, es...) batem por igualdade com o primeiro trecho; codigos longos
            // (portuguese, french...) batem por substring - "es" dentro de "venezuela"
            // nao vale nada e nao e considerado
            var codigo = (idioma ?? "").Trim().ToLowerInvariant();
            // For example, "pt-BR" gives codigo "pt-br" and curto "pt", which matches the short
            // code "pt". A null language becomes "" and matches nothing.
            var curto = codigo.Split('-', '_', ' ')[0];
            foreach (var (codigos, fabrica) in Idiomas)
                foreach (var c in codigos)
                    if (c.Length <= 3 ? curto == c : codigo.Contains(c))
                        return fabrica();
            // An unknown or empty language falls back to English.
            return Ingles();
        }

        /// <summary>
        /// Each factory builds a fresh set and fills all twelve fields, so Atual never holds a
        /// partly filled set.
        /// </summary>
        private static Textos Portugues() => new Textos
        {
            EditarFoto = "Editar Foto",
            TrocarFoto = "Trocar Foto",
            RemoverFoto = "Remover Foto",
            DicaEditar = "Escolher uma imagem (PNG ou JPG) para a foto do treinador",
            DicaRemover = "Apagar a foto e voltar ao rosto 3D do jogo",
            TituloSeletor = "Escolha a foto do treinador",
            FiltroImagens = "Imagens",
            FotoAtualizada = "Foto atualizada",
            FotoRemovida = "Foto removida",
            ImagemInvalida = "Imagem inválida",
            CadeadoTravado = "Clique para destravar e mover o botão. Botão direito: volta ao lugar original",
            CadeadoSolto = "Arraste o botão para onde quiser. Clique aqui (ou Esc) para travar"
        };

        private static Textos Ingles() => new Textos
        {
            EditarFoto = "Edit Photo",
            TrocarFoto = "Change Photo",
            RemoverFoto = "Remove Photo",
            DicaEditar = "Choose an image (PNG or JPG) for the manager's photo",
            DicaRemover = "Delete the photo and go back to the game's 3D face",
            TituloSeletor = "Choose the manager's photo",
            FiltroImagens = "Images",
            FotoAtualizada = "Photo updated",
            FotoRemovida = "Photo removed",
            ImagemInvalida = "Invalid image",
            CadeadoTravado = "Click to unlock and move the button. Right-click: back to its original place",
            CadeadoSolto = "Drag the button wherever you like. Click here (or Esc) to lock"
        };

        private static Textos Espanhol() => new Textos
        {
            EditarFoto = "Editar Foto",
            TrocarFoto = "Cambiar Foto",
            RemoverFoto = "Quitar Foto",
            DicaEditar = "Elegir una imagen (PNG o JPG) para la foto del entrenador",
            DicaRemover = "Borrar la foto y volver a la cara 3D del juego",
            TituloSeletor = "Elige la foto del entrenador",
            FiltroImagens = "Imágenes",
            FotoAtualizada = "Foto actualizada",
            FotoRemovida = "Foto quitada",
            ImagemInvalida = "Imagen no válida",
            CadeadoTravado = "Haz clic para desbloquear y mover el botón. Botón derecho: vuelve a su sitio original",
            CadeadoSolto = "Arrastra el botón adonde quieras. Haz clic aquí (o Esc) para bloquear"
        };

        private static Textos Frances() => new Textos
        {
            EditarFoto = "Modifier la Photo",
            TrocarFoto = "Changer la Photo",
            RemoverFoto = "Retirer la Photo",
            DicaEditar = "Choisir une image (PNG ou JPG) pour la photo de l'entraîneur",
            DicaRemover = "Supprimer la photo et revenir au visage 3D du jeu",
            TituloSeletor = "Choisissez la photo de l'entraîneur",
            FiltroImagens = "Images",
            FotoAtualizada = "Photo mise à jour",
            FotoRemovida = "Photo retirée",
            ImagemInvalida = "Image non valide",
            CadeadoTravado = "Cliquez pour déverrouiller et déplacer le bouton. Clic droit : retour à sa place d'origine",
            CadeadoSolto = "Faites glisser le bouton où vous voulez. Cliquez ici (ou Échap) pour verrouiller"
        };

        private static Textos Alemao() => new Textos
        {
            EditarFoto = "Foto Bearbeiten",
            TrocarFoto = "Foto Ändern",
            RemoverFoto = "Foto Entfernen",
            DicaEditar = "Ein Bild (PNG oder JPG) als Foto des Trainers wählen",
            DicaRemover = "Foto löschen und zum 3D-Gesicht des Spiels zurückkehren",
            TituloSeletor = "Foto des Trainers wählen",
            FiltroImagens = "Bilder",
            FotoAtualizada = "Foto aktualisiert",
            FotoRemovida = "Foto entfernt",
            ImagemInvalida = "Ungültiges Bild",
            CadeadoTravado = "Klicken, um die Schaltfläche zu entsperren und zu verschieben. Rechtsklick: zurück an den ursprünglichen Platz",
            CadeadoSolto = "Schaltfläche beliebig verschieben. Hier klicken (oder Esc) zum Sperren"
        };

        private static Textos Italiano() => new Textos
        {
            EditarFoto = "Modifica Foto",
            TrocarFoto = "Cambia Foto",
            RemoverFoto = "Rimuovi Foto",
            DicaEditar = "Scegli un'immagine (PNG o JPG) per la foto dell'allenatore",
            DicaRemover = "Elimina la foto e torna al volto 3D del gioco",
            TituloSeletor = "Scegli la foto dell'allenatore",
            FiltroImagens = "Immagini",
            FotoAtualizada = "Foto aggiornata",
            FotoRemovida = "Foto rimossa",
            ImagemInvalida = "Immagine non valida",
            CadeadoTravado = "Clicca per sbloccare e spostare il pulsante. Tasto destro: torna al posto originale",
            CadeadoSolto = "Trascina il pulsante dove vuoi. Clicca qui (o Esc) per bloccare"
        };

        /// <summary>
        /// These fields are set only by the factory initialisers. A new label needs a value in
        /// every factory, or it stays null for the languages that lack one.
        /// </summary>
        public string EditarFoto, TrocarFoto, RemoverFoto, DicaEditar, DicaRemover,
            TituloSeletor, FiltroImagens, FotoAtualizada, FotoRemovida, ImagemInvalida,
            CadeadoTravado, CadeadoSolto;
    }
}
