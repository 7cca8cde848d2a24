/*
 * Walks UI Toolkit trees through hierarchy: the classes and a one-line description of an element,
 * whether it is shown on screen, and depth-first searches that never enter a hidden subtree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerPicture;

/// <summary>Percorre as árvores de elementos das telas do jogo.</summary>
internal static class Arvore
{
    /// <summary>
    /// Deepest level the walks reach, like the dumps' caps.
    /// </summary>
    private const int NivelMaximo = 40;

    public static List<string> Classes(VisualElement el) => new(el.GetClasses());

    /// <summary>
    /// One line for logs and dumps: type, name, classes and, for a text, the text.
    /// </summary>
    public static string Descrever(VisualElement el)
    {
        string texto = el.TryCast<TextElement>() is { } te ? $" \"{te.text}\"" : "";
        return $"{el.GetType().Name} '{el.name}' [{string.Join(" ", Classes(el))}]{texto}";
    }

    /// <summary>
    /// Shown on screen: neither it nor an ancestor is hidden, and it has a size.
    /// </summary>
    public static bool Visivel(VisualElement el)
    {
        for (VisualElement e = el; e != null; e = e.hierarchy.parent)
            if (Oculto(e)) return false;
        Rect caixa = el.worldBound;
        return caixa.width > 0 && caixa.height > 0;
    }

    private static bool Oculto(VisualElement el) =>
        el.resolvedStyle.display == DisplayStyle.None || el.resolvedStyle.visibility == Visibility.Hidden;

    /// <summary>
    /// The first element, depth first from raiz itself, that meets criterio; hidden subtrees are
    /// not entered. nivel is the depth raiz stands at.
    /// </summary>
    public static VisualElement PrimeiroVisivel(VisualElement raiz, Func<VisualElement, bool> criterio, int nivel)
    {
        if (nivel > NivelMaximo || Oculto(raiz)) return null;
        if (criterio(raiz)) return raiz;
        for (int i = 0; i < raiz.hierarchy.childCount; i++)
            if (PrimeiroVisivel(raiz.hierarchy[i], criterio, nivel + 1) is { } achado) return achado;
        return null;
    }

    /// <summary>
    /// Every element under raiz that meets criterio, in tree order, outside hidden subtrees.
    /// </summary>
    public static List<VisualElement> Visiveis(VisualElement raiz, Func<VisualElement, bool> criterio)
    {
        var lista = new List<VisualElement>();
        PrimeiroVisivel(raiz, e =>
        {
            if (criterio(e)) lista.Add(e);
            return false;
        }, 0);
        return lista;
    }

    public static void Percorrer(VisualElement raiz, Action<VisualElement> acao, int nivel)
    {
        if (nivel > NivelMaximo) return;
        acao(raiz);
        for (int i = 0; i < raiz.hierarchy.childCount; i++)
            Percorrer(raiz.hierarchy[i], acao, nivel + 1);
    }
}
