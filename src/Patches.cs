/*
 * Installs Harmony hooks on the game's closeup portrait generator and on the plugin context menu
 * bindings, so that a stored photo can take the place of the generated 3D render. Each portrait
 * hook follows the same order. It records the generator and manager id with Fotos, calls
 * BotaoEditar.Armar, then asks Fotos.Textura for a photo for that id and uses it if one exists.
 * Every hook catches its own exceptions, so a failure leaves the game on its normal path.
 */
using System;
using System.Reflection;
using FM.UI;
using HarmonyLib;
using SI.Bindable;
using UnityEngine;

namespace ManagerPicture
{
    /// Ganchos no jogo. O jogo usa uma foto unica por manager, pedida ao gerador de closeup,
    /// e aqui essa foto e trocada quando o jogador escolheu uma propria.
    internal static class Patches
    {
        /// <summary>
        /// Targets are looked up by name through reflection. A method the game lacks is only logged
        /// and skipped, so the other hooks still get installed.
        /// </summary>
        public static void Aplicar(Harmony harmony)
        {
            var gerador = typeof(ManagerCloseupShotGenerator);
            // A prefix that returns false keeps the original from running, which is how the 3D
            // render is skipped for managers with a photo.
            Patch(harmony, AccessTools.Method(gerador, nameof(ManagerCloseupShotGenerator.GetCloseupTexture)), nameof(GetCloseupTexturePrefix));
            Patch(harmony, AccessTools.Method(gerador, nameof(ManagerCloseupShotGenerator.OnCloseupReady)), nameof(OnCloseupReadyPrefix));
            // A null prefix name means this hook and the next run only as postfixes, after the
            // game's own code.
            Patch(harmony, AccessTools.Method(gerador, nameof(ManagerCloseupShotGenerator.SetManagerCloseupImage)), null, nameof(SetManagerCloseupImagePostfix));
            Patch(harmony, AccessTools.Method(typeof(PluginContextMenuBindings), nameof(PluginContextMenuBindings.BindToData)), null, nameof(BindToDataPostfix));
        }

        private static void Patch(Harmony harmony, MethodInfo alvo, string prefixo, string sufixo = null)
        {
            if (alvo == null)
            {
                // The hook name is logged because alvo is null here and cannot identify the
                // target.
                Plugin.Registro.LogWarning($"metodo do jogo nao encontrado para {prefixo ?? sufixo}");
                return;
            }
            try
            {
                // A null name creates no patch of that kind. An exception from Harmony is logged
                // and swallowed, so one failed patch does not stop Load.
                harmony.Patch(alvo,
                    prefix: prefixo == null ? null : new HarmonyMethod(typeof(Patches), prefixo),
                    postfix: sufixo == null ? null : new HarmonyMethod(typeof(Patches), sufixo));
                Plugin.Registro.LogInfo($"patch em {alvo.DeclaringType?.Name}.{alvo.Name}");
            }
            catch (Exception e)
            {
                Plugin.Registro.LogError($"falha no patch de {alvo.Name}: {e}");
            }
        }

        /// O jogo pede o retrato do manager ao gerador. Quando há foto, ela vence o render 3D.
        private static bool GetCloseupTexturePrefix(ManagerCloseupShotGenerator __instance,
            DynamicReference characterSettings, int uniqueId, Il2CppSystem.Action<Texture2D> onTextureAvailable)
        {
            // Harmony binds these parameters by name, so uniqueId, characterSettings and
            // onTextureAvailable must keep the game method's parameter names.
            try
            {
                Fotos.LembrarGerador(__instance);
                Fotos.Registrar(uniqueId, characterSettings);
                BotaoEditar.Armar();
                var textura = Fotos.Textura(uniqueId);
                if (textura == null)
                    return true; // sem foto: o jogo faz o render 3D normal
                // The photo goes into the game's cache for this id before the callback fires.
                Fotos.GuardarNoCacheDoJogo(__instance, uniqueId, textura);
                onTextureAvailable?.Invoke(textura);
                // Returning false skips the original, so only the photo reaches the callback and
                // no render is started.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"GetCloseupTexture({uniqueId}): {e.Message}");
                // On error the original runs and the player gets the normal 3D portrait.
                return true;
            }
        }

        /// Retrato pronto: registra o manager do pedido atual e troca o quadro pela foto, se houver.
        private static void OnCloseupReadyPrefix(ManagerCloseupShotGenerator __instance, ref Texture2D closeupTexture)
        {
            try
            {
                Fotos.LembrarGerador(__instance);
                // This method receives only the texture, so the manager id comes from the
                // generator's current request.
                int uniqueId = __instance.m_currentRequest.ManagerUniqueId;
                Fotos.Registrar(uniqueId, null);
                BotaoEditar.Armar();
                // guarda o tamanho do render do jogo.
                if (closeupTexture != null)
                    Fotos.DefinirTamanhoRender(closeupTexture.width, closeupTexture.height);
                var propria = Fotos.Textura(uniqueId);
                if (propria != null)
                    closeupTexture = propria;
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"OnCloseupReady: {e.Message}");
            }
        }

        /// O menu de contexto do manager foi montado: enfileira o botão de editar a foto.
        private static void BindToDataPostfix(PluginContextMenuBindings __instance)
        {
            // Exceptions are dropped without logging, and the menu simply lacks the button.
            try { BotaoEditar.Enfileirar(__instance); } catch { /* o jogo segue sem o botão */ }
        }

        /// Imagem de closeup atribuida a um manager: registra o vínculo da foto com ele.
        private static void SetManagerCloseupImagePostfix(SIImage image, DynamicReference characterSettings, int uniqueId)
        {
            try
            {
                Fotos.Registrar(uniqueId, characterSettings);
                BotaoEditar.Armar();
            }
            catch { }
        }
    }
}
