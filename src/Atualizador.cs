/*
 * The update check that Load starts. Once per start, on a background thread, it asks the plug-in's
 * release feed (the latest-release JSON of the repository that Plugin.Guid names, read as
 * owner/name) for the newest release and compares its version with Plugin.Versao. The environment
 * variable FMMANAGERPHOTO_ATUALIZACAO replaces the feed's address. Any failure is one warning.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace ManagerPicture;

/// <summary>Avisa no log quando ha uma versao nova do plugin.</summary>
internal static class Atualizador
{
    private static string Endereco =>
        Environment.GetEnvironmentVariable("FMMANAGERPHOTO_ATUALIZACAO") is { Length: > 0 } endereco
            ? endereco
            : $"https://api.github.com/repos/{Plugin.Guid.Replace('.', '/')}/releases/latest";

    /// <summary>
    /// Returns at once; the check runs on its own thread, so the game never waits for it.
    /// </summary>
    public static void Iniciar()
    {
        new Thread(Verificar) { IsBackground = true, Name = "FMManagerPhoto.Atualizador" }.Start();
    }

    private static void Verificar()
    {
        try
        {
            using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // The feed refuses requests without a User-Agent.
            cliente.DefaultRequestHeaders.UserAgent.ParseAdd("FMManagerPhoto/" + Plugin.Versao);
            using var json = JsonDocument.Parse(cliente.GetStringAsync(Endereco).GetAwaiter().GetResult());
            string tag = json.RootElement.GetProperty("tag_name").GetString();
            string pagina = json.RootElement.GetProperty("html_url").GetString();
            // "v1.0.4" gives 1.0.4.
            if (Version.Parse(tag.TrimStart('v', 'V')) > Version.Parse(Plugin.Versao))
                Plugin.Registro.LogWarning($"versao nova {tag} disponivel: {pagina}");
            else
                Plugin.Registro.LogInfo($"versao {Plugin.Versao} em dia");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"verificacao de versao falhou: {e.Message}");
        }
    }
}
