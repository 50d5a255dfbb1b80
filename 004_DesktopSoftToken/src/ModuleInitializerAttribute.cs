namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler run ModuleInitializer.SetHandler when the module loads (the attribute
    /// is part of .NET 5 and later only).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
