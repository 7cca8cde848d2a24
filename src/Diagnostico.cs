/*
 * Diagnostics switch: on when the plug-in's folder (the parent of Fotos.Pasta, where ui-dump.txt
 * goes) holds a file named diagnostics.txt, looked for once. While on, each keyed line is logged once.
 */
using System.Collections.Generic;
using System.IO;

namespace ManagerPicture;

/// <summary>Linhas de diagnóstico, ligadas pelo arquivo diagnostics.txt ao lado da pasta de fotos.</summary>
internal static class Diagnostico
{
    private static bool? _ligado;

    /// <summary>
    /// Keys already logged, so each line is written once.
    /// </summary>
    private static readonly HashSet<string> Ditas = new();

    public static bool Ligado =>
        _ligado ??= File.Exists(Path.Combine(Path.GetDirectoryName(Fotos.Pasta)!, "diagnostics.txt"));

    public static void Linha(string chave, string texto)
    {
        if (Ligado && Ditas.Add(chave)) Plugin.Registro.LogInfo(texto);
    }
}
