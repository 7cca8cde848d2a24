// Stand-in for the game's own types that the plug-in calls: the language string, a face's 3D
// settings, the closeup generator that renders faces (here a texture of one fixed size whose pixels
// are computed from the id), the images and gradient of its UI, the Actions button and its context
// menu. The host opens and chooses in the menu through CascadingMenu.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Translation
{
    public static class TranslationManager
    {
        public static string CurrentLanguage { get; set; } = "English";
    }
}

namespace SI.Bindable
{
    /// <summary>The settings a 3D face is rendered from.</summary>
    public class DynamicReference : Il2CppSystem.Object { }

    public class SIImage : SI.UI.Image { }

    public class SIGradient : VisualElement
    {
        public enum Direction { Horizontal, Vertical }

        public Direction GradientDirection { get; set; }
        public Color m_startColour, m_endColour;

        public void ApplyColours(Color inicio, Color fim)
        {
            m_startColour = inicio;
            m_endColour = fim;
        }
    }
}

namespace SI.UI
{
    public class Image : UnityEngine.UIElements.Image
    {
        public Texture2D m_retainedTexture;
    }

    public class FloatingElement : VisualElement
    {
        public enum Anchor { BottomLeft, BottomRight, TopLeft, TopRight }
    }

    public class CascadingMenu : VisualElement
    {
        public enum CascadeDirection { Left, Right }

        /// <summary>The menu open on screen, or null.</summary>
        public static MenuDescription Open { get; private set; }

        internal static void Show(MenuDescription menu) => Open = menu.Items.Count > 0 ? menu : null;

        public static void Close() => Open = null;

        /// <summary>Runs the item with this label and closes the menu.</summary>
        public static void Choose(string label)
        {
            var item = Open?.Items.Find(i => i.Label == label) ?? throw new InvalidOperationException($"no item '{label}' in the open menu");
            Close();
            item.Action.Invoke();
        }
    }

    public class MenuDescription : Il2CppSystem.Object
    {
        public const int RootID = 0;

        public List<(string Label, Il2CppSystem.Action Action)> Items { get; } = new();

        public void AddItem(int parentId, string label, Il2CppSystem.Action action) => Items.Add((label, action));
    }

    public class MenuContext : Il2CppSystem.Object
    {
        public MenuDescription Description { get; } = new();
    }

    public class MenuDescriptionPopulateEvent : Il2CppSystem.Object
    {
        public MenuContext Context { get; } = new();
    }

    /// <summary>Opens a context menu when its mouse button is pressed on its target.</summary>
    public class ContextMenuDescriptionManipulator : Il2CppSystem.Object
    {
        private readonly Il2CppSystem.Action<MenuDescriptionPopulateEvent> _popular;
        private readonly MouseButton _botao;
        private VisualElement _target;

        public ContextMenuDescriptionManipulator(Il2CppSystem.Action<MenuDescriptionPopulateEvent> populate, MouseButton button,
            FloatingElement.Anchor anchor, CascadingMenu.CascadeDirection direction)
        {
            _popular = populate;
            _botao = button;
            PreferredFolderAnchor = anchor;
            CascadeDirection = direction;
        }

        public FloatingElement.Anchor PreferredFolderAnchor { get; }
        public CascadingMenu.CascadeDirection CascadeDirection { get; }

        public VisualElement target
        {
            get => _target;
            set
            {
                _target?.AoPressionar.Remove(Pressionado);
                _target = value;
                _target?.AoPressionar.Add(Pressionado);
            }
        }

        private bool Pressionado(MouseButton botao)
        {
            if (botao != _botao) return false;
            var evento = new MenuDescriptionPopulateEvent();
            _popular?.Invoke(evento);
            CascadingMenu.Show(evento.Context.Description);
            return true;
        }
    }
}

namespace FM.UI
{
    /// <summary>The game's Actions button on a profile; the game calls BindToData when it binds the page.</summary>
    public class PluginContextMenuBindings : VisualElement
    {
        public ContextMenuDescriptionManipulator m_manipulator;
        public FloatingElement.Anchor PreferredAnchor { get; set; } = FloatingElement.Anchor.BottomLeft;
        public CascadingMenu.CascadeDirection CascadeDirection { get; set; } = CascadingMenu.CascadeDirection.Left;
        public MouseButton MouseButton { get; set; } = MouseButton.LeftMouse;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindToData()
        {
            m_manipulator ??= new ContextMenuDescriptionManipulator(null, MouseButton, PreferredAnchor, CascadeDirection) { target = this };
        }
    }

    public class ManagerCloseupShotGenerator : MonoBehaviour
    {
        public const int LarguraRender = 256, AlturaRender = 320;

        public sealed class CloseupRequest
        {
            public int ManagerUniqueId;
            public Il2CppSystem.Action<Texture2D> Callback;
        }

        public ManagerCloseupShotGenerator() { Instance = this; }

        public static ManagerCloseupShotGenerator Instance { get; private set; }

        public Dictionary<int, Texture2D> m_closeupCache = new();
        public CloseupRequest m_currentRequest = new();

        /// <summary>Answers from the cache, else renders the face and hands it through OnCloseupReady.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetCloseupTexture(DynamicReference characterSettings, int uniqueId, Il2CppSystem.Action<Texture2D> onTextureAvailable)
        {
            if (m_closeupCache.TryGetValue(uniqueId, out var pronta) && pronta != null)
            {
                onTextureAvailable?.Invoke(pronta);
                return;
            }
            m_currentRequest = new CloseupRequest { ManagerUniqueId = uniqueId, Callback = onTextureAvailable };
            var rosto = new Texture2D(LarguraRender, AlturaRender, TextureFormat.RGBA32, false) { name = "closeup_" + uniqueId };
            for (int i = 0; i < rosto.Pixels.Length; i++)
                rosto.Pixels[i] = i % 4 == 3 ? (byte)255 : (byte)(uniqueId * 37 + i / 4 * (i % 4 + 1));
            OnCloseupReady(rosto);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCloseupReady(Texture2D closeupTexture)
        {
            m_closeupCache[m_currentRequest.ManagerUniqueId] = closeupTexture;
            m_currentRequest.Callback?.Invoke(closeupTexture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetManagerCloseupImage(SIImage image, DynamicReference characterSettings, int uniqueId)
        {
            GetCloseupTexture(characterSettings, uniqueId, (Action<Texture2D>)(rosto =>
            {
                image.image = rosto;
                image.m_retainedTexture = rosto;
            }));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvalidateCachedTexture(int uniqueId) => m_closeupCache.Remove(uniqueId);
    }
}
