/*
 * BotaoEditar's other part: making sure one bar stands for each pair of technician and Actions
 * button, and keeping that bar just left of the Actions button inside its container.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerPicture;

public partial class BotaoEditar
{
    /// <summary>
    /// True when a bar for this pair is already up or is built now; false when Montar finds no
    /// container.
    /// </summary>
    private bool Garantir(int id, VisualElement acoes)
    {
        if (JaMontado(id, acoes)) return true;
        Montagem m = Montar(id, acoes);
        if (m == null) return false;
        _montagens.Add(m);
        Plugin.Registro.LogInfo($"botao da foto do tecnico {id} montado em {Arvore.Descrever(m.Recipiente)}");
        // With diagnostics on, the first container's structure is logged once.
        if (Diagnostico.Ligado && !_estruturaLogada)
        {
            _estruturaLogada = true;
            Plugin.Registro.LogInfo("estrutura do conteiner:\n" + Estrutura(m.Recipiente, "  "));
        }
        return true;
    }

    /// <summary>
    /// Puts the bar's right edge Margem(acoes) before the button's left edge, at the button's top
    /// and height, measured against the container; only changed values are written.
    /// </summary>
    private void Posicionar(Montagem m)
    {
        Rect acoes = m.Acoes.worldBound;
        Rect caixa = m.Recipiente.worldBound;
        float right = caixa.xMax - acoes.xMin + Margem(m.Acoes);
        float top = acoes.yMin - caixa.yMin;
        if (right != m.UltimoRight) m.Barra.style.right = m.UltimoRight = right;
        if (top != m.UltimoTop) m.Barra.style.top = m.UltimoTop = top;
        if (acoes.height != m.UltimaAltura) m.Barra.style.height = m.UltimaAltura = acoes.height;
    }
}
