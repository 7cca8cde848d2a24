// Stand-in for Il2CppInterop and Il2CppSystem: managed objects with a stable fake native pointer,
// casts, struct arrays and the game's delegate types. No native runtime is involved.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _proximo = 0x10000;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Add(ref _proximo, 16));
        }

        /// <summary>One unique pointer per object, stable for its life.</summary>
        public IntPtr Pointer { get; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        public Il2CppStructArray(T[] itens) { Itens = itens; }
        public T[] Itens { get; }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Action : Object
    {
        private readonly System.Action _acao;
        public Action(System.Action acao) { _acao = acao; }
        public void Invoke() => _acao();
        public static implicit operator Action(System.Action acao) => acao == null ? null : new Action(acao);
    }

    public class Action<T> : Object
    {
        private readonly System.Action<T> _acao;
        public Action(System.Action<T> acao) { _acao = acao; }
        public void Invoke(T valor) => _acao(valor);
        public static implicit operator Action<T>(System.Action<T> acao) => acao == null ? null : new Action<T>(acao);
    }
}
