/*
 * Wraps Type.InvokeMember so callers can read properties, write properties and call methods on
 * late-bound COM objects by name. The static methods do the work, and the explicit interface
 * members forward to them for code that takes an IComReflect. Every member treats a null target as
 * a no-op: reads return null, empty text or zero, and writes and releases do nothing. Text and Int
 * are conversions layered on the plain property getter. ReleaseCom frees a runtime-callable
 * wrapper once the caller is done with it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NorveDex.HostAbstraction.Com
{
    /// <summary>
    /// Shared late-bound COM reflection helpers (Excel / WPS).
    /// </summary>
    public sealed class ComReflect : IComReflect
    {
        /// <summary>Shared default instance for static-style call sites.</summary>
        public static readonly IComReflect Default = new ComReflect();

        private const BindingFlags FlagGet = BindingFlags.GetProperty;
        private const BindingFlags FlagSet = BindingFlags.SetProperty;
        private const BindingFlags FlagCall = BindingFlags.InvokeMethod;

        public static object GetProp(object com, string name)
        {
            if (com == null) return null;
            // On a COM object, InvokeMember dispatches the name through IDispatch at run time. An
            // unknown member or a failing call throws, and that exception reaches the caller.
            return com.GetType().InvokeMember(name, FlagGet, null, com, null);
        }

        public static object GetProp(object com, string name, object[] index)
        {
            if (com == null) return null;
            // The index array supplies the arguments of a parameterized property.
            return com.GetType().InvokeMember(name, FlagGet, null, com, index);
        }

        public static void SetProp(object com, string name, object value)
        {
            if (com == null) return;
            // The value is passed as the single argument of the property setter.
            com.GetType().InvokeMember(name, FlagSet, null, com, new object[] { value });
        }

        public static object CallMethod(object com, string name, params object[] args)
        {
            if (com == null) return null;
            return com.GetType().InvokeMember(name, FlagCall, null, com, args);
        }

        public static string Text(object com, string name)
        {
            var v = GetProp(com, name);
            // A null property value and a null conversion result both come back as an empty
            // string, so callers never get null here.
            return v == null ? string.Empty : (Convert.ToString(v) ?? string.Empty);
        }

        public static int Int(object com, string name)
        {
            var v = GetProp(com, name);
            if (v == null) return 0;
            // Only the conversion is guarded. A value that cannot become an int gives 0, but an
            // exception from the property read itself still propagates.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }

        public static void ReleaseCom(object com)
        {
            if (com == null) return;
            try
            {
                // Objects that are not COM wrappers are left alone, and any error from the release
                // is swallowed, so this call does not throw.
                if (Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
            }
            catch { }
        }

        // Instance implementation for IComReflect DI.
        object IComReflect.GetProp(object com, string name) => GetProp(com, name);
        object IComReflect.GetProp(object com, string name, object[] index) => GetProp(com, name, index);
        void IComReflect.SetProp(object com, string name, object value) => SetProp(com, name, value);
        object IComReflect.CallMethod(object com, string name, object[] args) => CallMethod(com, name, args);
        string IComReflect.Text(object com, string name) => Text(com, name);
        int IComReflect.Int(object com, string name) => Int(com, name);
        void IComReflect.ReleaseCom(object com) => ReleaseCom(com);
    }
}
