using System.Runtime.CompilerServices;

namespace System;

/// <summary>RuntimeHelpers.RunModuleConstructor, as .NET Core has it; net48 lacks it (and a static
/// class takes no extension members). The module's constructor is the type initializer of its
/// &lt;Module&gt; type (metadata token 0x02000001).</summary>
public static class ModuleConstructor
{
    public static void Run(ModuleHandle module) =>
        RuntimeHelpers.RunClassConstructor(module.GetRuntimeTypeHandleFromMetadataToken(0x02000001));
}

/// <summary>Array.Clear(array), as .NET 6 has it; net48 and Polyfill lack it.</summary>
public static class ArrayClearExtensions
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}
