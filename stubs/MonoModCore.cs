/*
 * Stand-in for MonoMod.Core, which no registry here serves on its own. Lib.Harmony 2.4.3 carries
 * MonoMod.Core inside 0Harmony, but internally; these types hand every call on to that copy by
 * reflection and hold no detour code of their own.
 */
using System;

namespace MonoMod.Core
{
    public interface IDetourFactory
    {
        bool SupportsNativeDetourOrigEntrypoint { get; }
        ICoreNativeDetour CreateNativeDetour(CreateNativeDetourRequest request);
    }

    public interface ICoreNativeDetour : IDisposable
    {
        bool IsApplied { get; }
        bool HasOrigEntrypoint { get; }
        IntPtr OrigEntrypoint { get; }
        void Apply();
        void Undo();
    }

    public struct CreateNativeDetourRequest
    {
        public CreateNativeDetourRequest(IntPtr source, IntPtr target)
        {
            Source = source;
            Target = target;
            ApplyByDefault = true;
        }

        public IntPtr Source { get; }
        public IntPtr Target { get; }
        public bool ApplyByDefault { get; set; }
    }

    public static class DetourFactory
    {
        private static Type Inner(string name) { return Type.GetType("MonoMod.Core." + name + ", 0Harmony", true); }

        /// <summary>
        /// Each read wraps the inner factory in a new object, so two reads never give the same
        /// reference, unlike MonoMod.Core, whose Current stays one instance.
        /// </summary>
        public static IDetourFactory Current { get { return new Factory(Inner("DetourFactory").GetProperty("Current").GetValue(null)); } }

        private sealed class Factory : IDetourFactory
        {
            private readonly object _inner;

            internal Factory(object inner) { _inner = inner; }

            public bool SupportsNativeDetourOrigEntrypoint { get { return (bool)Inner("IDetourFactory").GetProperty("SupportsNativeDetourOrigEntrypoint").GetValue(_inner); } }

            public ICoreNativeDetour CreateNativeDetour(CreateNativeDetourRequest request)
            {
                Type requestType = Inner("CreateNativeDetourRequest");
                object inner = Activator.CreateInstance(requestType, request.Source, request.Target);
                requestType.GetProperty("ApplyByDefault").SetValue(inner, request.ApplyByDefault);
                return new Detour(Inner("IDetourFactory").GetMethod("CreateNativeDetour").Invoke(_inner, new[] { inner }));
            }
        }

        private sealed class Detour : ICoreNativeDetour
        {
            private readonly object _inner;

            internal Detour(object inner) { _inner = inner; }

            private object Get(string type, string property) { return Inner(type).GetProperty(property).GetValue(_inner); }
            private void Call(string type, string method) { Inner(type).GetMethod(method).Invoke(_inner, null); }

            public bool IsApplied { get { return (bool)Get("ICoreDetourBase", "IsApplied"); } }
            public bool HasOrigEntrypoint { get { return (bool)Get("ICoreNativeDetour", "HasOrigEntrypoint"); } }
            public IntPtr OrigEntrypoint { get { return (IntPtr)Get("ICoreNativeDetour", "OrigEntrypoint"); } }
            public void Apply() { Call("ICoreDetourBase", "Apply"); }
            public void Undo() { Call("ICoreDetourBase", "Undo"); }
            public void Dispose() { ((IDisposable)_inner).Dispose(); }
        }
    }
}
