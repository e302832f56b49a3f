/*
 * Exposes the late-bound COM helpers as injectable instance members: property reads with or
 * without index arguments, property writes, method calls, text and integer reads, and wrapper
 * release.
 */
namespace NorveDex.HostAbstraction
{
    /// <summary>
    /// Interface facade for late-bound COM reflection.
    /// </summary>
    public interface IComReflect
    {
        object GetProp(object com, string name);
        object GetProp(object com, string name, object[] index);
        void SetProp(object com, string name, object value);
        object CallMethod(object com, string name, params object[] args);
        string Text(object com, string name);
        int Int(object com, string name);
        void ReleaseCom(object com);
    }
}
