// Stand-in for Unity's UI Toolkit: the VisualElement tree, inline styles and the resolved style read
// back from them with Unity's defaults, text, buttons, images, UIDocument and its panel with Pick.
// Layout is plain: inline width/height, else left+right or top+bottom against the parent, else the
// content (in-flow children in a row or a column; a text about 7 px a character by 16 px); the
// place from left/top, else right/bottom, else after the in-flow siblings. No stylesheet, no renderer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum PickingMode { Position, Ignore }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    public struct Length
    {
        public float value;
        public Length(float value) { this.value = value; }
    }

    public struct StyleLength
    {
        internal bool definido;
        public Length value;
        public static implicit operator StyleLength(float v) => new() { definido = true, value = new Length(v) };
    }

    public struct StyleFloat
    {
        internal bool definido;
        public float value;
        public static implicit operator StyleFloat(float v) => new() { definido = true, value = v };
    }

    public struct StyleColor
    {
        internal bool definido;
        public Color value;
        public static implicit operator StyleColor(Color v) => new() { definido = true, value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        internal bool definido;
        public T value;
        public static implicit operator StyleEnum<T>(T v) => new() { definido = true, value = v };
    }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
        public VectorImage vectorImage;
        public RenderTexture renderTexture;
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleBackground(Texture2D texture) { value = new Background { texture = texture }; }
        public StyleBackground(Background background) { value = background; }
    }

    public struct Translate
    {
        public Length x, y;
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct StyleTranslate
    {
        public Translate value;
        public StyleTranslate(Translate translate) { value = translate; }
    }

    /// <summary>Inline style values; an unset one reads back as Unity's default.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<Position> position;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Visibility> visibility;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Align> alignItems;
        public StyleEnum<Justify> justifyContent;
        public StyleLength left, top, right, bottom, width, height, marginLeft, marginBottom;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleFloat borderTopWidth, borderRightWidth, borderBottomWidth, borderLeftWidth, opacity;
        public StyleColor borderTopColor, borderRightColor, borderBottomColor, borderLeftColor, backgroundColor;
        public StyleColor unityBackgroundImageTintColor;
        public StyleBackground backgroundImage;
        public StyleTranslate translate;
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Background backgroundImage { get; }
        Color unityBackgroundImageTintColor { get; }
        float marginLeft { get; }
        float opacity { get; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    public class VectorImage : Object { }

    public class VisualElement : Il2CppSystem.Object
    {
        private readonly List<VisualElement> _filhos = new();
        private readonly List<string> _classes = new();
        private VisualElement _pai;
        internal Panel Painel;
        /// <summary>Handlers of a pointer press on this element; true when one took it.</summary>
        internal readonly List<Func<MouseButton, bool>> AoPressionar = new();

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_pai?.enabledInHierarchy ?? true);
        public InlineStyle style { get; } = new();
        /// <summary>
        /// Reads only the inline style and falls back to Unity's defaults for unset values. In
        /// Unity, the resolved style also takes values from stylesheets and only changes after the
        /// layout pass.
        /// </summary>
        public IResolvedStyle resolvedStyle => new Resolvido(this);
        public Hierarchy hierarchy => new(this);
        public int childCount => _filhos.Count;

        public IPanel panel
        {
            get
            {
                var raiz = this;
                while (raiz._pai != null) raiz = raiz._pai;
                return raiz.Painel;
            }
        }

        public void SetEnabled(bool value) => enabledSelf = value;
        public void Add(VisualElement filho) => Insert(_filhos.Count, filho);

        public void Insert(int index, VisualElement filho)
        {
            filho.RemoveFromHierarchy();
            filho._pai = this;
            _filhos.Insert(index, filho);
        }

        public void RemoveFromHierarchy()
        {
            _pai?._filhos.Remove(this);
            _pai = null;
        }

        public bool ClassListContains(string classe) => _classes.Contains(classe);
        public void ClearClassList() => _classes.Clear();
        public IEnumerable<string> GetClasses() => _classes;

        public void AddToClassList(string classe)
        {
            if (!_classes.Contains(classe)) _classes.Add(classe);
        }

        public virtual string Texto => null;
        private bool Oculto => style.display.definido && style.display.value == DisplayStyle.None;
        private bool Absoluto => style.position.definido && style.position.value == Position.Absolute;
        private bool EmLinha => style.flexDirection.definido && style.flexDirection.value is FlexDirection.Row or FlexDirection.RowReverse;

        /// <summary>The rect against the parent, without translate.</summary>
        public Rect layout
        {
            // This is computed again on every read, so a style change shows at once. In Unity,
            // layout only changes after the panel's next layout pass.
            get
            {
                Vector2 tamanho = Tamanho();
                float x = Lugar(style.left, style.right, tamanho.x, true);
                float y = Lugar(style.top, style.bottom, tamanho.y, false);
                return new Rect(x, y, tamanho.x, tamanho.y);
            }
        }

        public Rect worldBound
        {
            get
            {
                Rect r = layout;
                Rect pai = _pai?.worldBound ?? new Rect(0, 0, 0, 0);
                return new Rect(pai.x + r.x + style.translate.value.x.value, pai.y + r.y + style.translate.value.y.value, r.width, r.height);
            }
        }

        private Vector2 Tamanho() => new(Lado(true), Lado(false));

        /// <summary>The size along one axis.</summary>
        private float Lado(bool horizontal)
        {
            if (Oculto) return 0;
            StyleLength tamanho = horizontal ? style.width : style.height;
            StyleLength inicio = horizontal ? style.left : style.top, fim = horizontal ? style.right : style.bottom;
            if (tamanho.definido) return tamanho.value.value;
            if (Absoluto && inicio.definido && fim.definido && _pai != null)
                return _pai.Lado(horizontal) - inicio.value.value - fim.value.value;
            if (!string.IsNullOrEmpty(Texto)) return horizontal ? 7 * Texto.Length : 16;
            // Without a set size, the element wraps its in-flow children on both axes. alignItems
            // and justifyContent are never read, and margins and borders take no space. In Unity,
            // the default stretch alignment makes a child without a width fill its column parent.
            float total = 0;
            foreach (var f in _filhos)
            {
                if (f.Oculto || f.Absoluto) continue;
                float v = f.Lado(horizontal);
                total = EmLinha == horizontal ? total + v : Math.Max(total, v);
            }
            return total;
        }

        private float Lugar(StyleLength inicio, StyleLength fim, float tamanho, bool horizontal)
        {
            // A set left or top is the offset from the parent's edge, even for a relative element.
            // Unity offsets a relative element from its place in the flow.
            if (inicio.definido) return inicio.value.value;
            if (fim.definido && _pai != null) return _pai.Lado(horizontal) - fim.value.value - tamanho;
            if (Absoluto || _pai == null || _pai.EmLinha != horizontal) return 0;
            // Reversed rows and columns are still laid out from the start edge here, unlike Unity,
            // which lays them out from the end.
            float antes = 0;
            foreach (var irmao in _pai._filhos)
            {
                if (irmao == this) break;
                if (irmao.Oculto || irmao.Absoluto) continue;
                antes += irmao.Lado(horizontal);
            }
            return antes;
        }

        public struct Hierarchy
        {
            private readonly VisualElement _dono;
            internal Hierarchy(VisualElement dono) { _dono = dono; }
            public VisualElement parent => _dono._pai;
            public int childCount => _dono._filhos.Count;
            public VisualElement this[int index] => _dono._filhos[index];
            public void Add(VisualElement filho) => _dono.Add(filho);
        }

        private sealed class Resolvido : IResolvedStyle
        {
            private readonly InlineStyle _s;
            public Resolvido(VisualElement e) { _s = e.style; }
            public DisplayStyle display => _s.display.value;
            public Visibility visibility => _s.visibility.value;
            public Background backgroundImage => _s.backgroundImage.value;
            public Color unityBackgroundImageTintColor => _s.unityBackgroundImageTintColor.definido ? _s.unityBackgroundImageTintColor.value : Color.white;
            public float marginLeft => _s.marginLeft.value.value;
            public float opacity => _s.opacity.definido ? _s.opacity.value : 1f;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
        public override string Texto => text;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button()
        {
            // Fires clicked on the press itself. Unity's Button fires it when the pointer is
            // released over the button after a press.
            AoPressionar.Add(botao =>
            {
                if (botao != MouseButton.LeftMouse) return false;
                clicked?.Invoke();
                return true;
            });
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; } = Color.white;
    }

    public sealed class Panel : IPanel
    {
        internal static readonly List<Panel> Todos = new();

        internal Panel()
        {
            visualTree = new VisualElement { name = "visual-tree", Painel = this };
            Todos.Add(this);
        }

        public VisualElement visualTree { get; }

        /// <summary>The topmost pickable element under the point, in panel coordinates.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        private static VisualElement Pick(VisualElement el, Vector2 ponto)
        {
            if (el.resolvedStyle.display == DisplayStyle.None || el.resolvedStyle.visibility == Visibility.Hidden) return null;
            for (int i = el.childCount - 1; i >= 0; i--)
                if (Pick(el.hierarchy[i], ponto) is { } achado) return achado;
            return el.pickingMode == PickingMode.Position && el.worldBound.Contains(ponto) ? el : null;
        }

        /// <summary>Hands this frame's mouse presses to the element under the pointer and its ancestors.</summary>
        internal static void DispatchPresses()
        {
            var mouse = InputSystem.Mouse.current;
            if (mouse == null) return;
            var botoes = new List<MouseButton>();
            if (mouse.leftButton.wasPressedThisFrame) botoes.Add(MouseButton.LeftMouse);
            if (mouse.rightButton.wasPressedThisFrame) botoes.Add(MouseButton.RightMouse);
            if (botoes.Count > 0) SI.UI.CascadingMenu.Close();
            var tela = mouse.position.ReadValue();
            foreach (var painel in Todos.ToArray())
            {
                if (painel.visualTree.layout.width <= 0) continue;
                var ponto = new Vector2(tela.x, Screen.height - tela.y) / (Screen.width / painel.visualTree.layout.width);
                foreach (var botao in botoes)
                    for (var el = painel.Pick(ponto); el != null; el = el.hierarchy.parent)
                    {
                        if (!el.enabledInHierarchy) break;
                        bool tomado = false;
                        foreach (var acao in el.AoPressionar.ToArray()) tomado |= acao(botao);
                        if (tomado) break;
                    }
            }
        }
    }

    public class UIDocument : MonoBehaviour
    {
        private readonly Panel _painel = new();

        public UIDocument()
        {
            // The root's size is read from Screen once, when the document is made. Later changes
            // to Screen do not resize it, as they would in Unity.
            _painel.visualTree.style.width = Screen.width;
            _painel.visualTree.style.height = Screen.height;
        }

        /// <summary>
        /// Here the root is the panel's visual tree itself. In Unity, the document's root is a
        /// child element that it adds under that tree.
        /// </summary>
        public VisualElement rootVisualElement => _painel.visualTree;
    }
}
