using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace grdlic {

// Defines a P/Invoke method for one native entry point at run time, 
// so that the native library's name can be chosen before the first call.
internal sealed class PlatformInvoker
{
    private MethodInfo m_method;

    public PlatformInvoker(string entryPoint, string dllName, Type returnType,
                           Type[] parameterTypes, CallingConvention callingConvention,
                           CharSet charSet)
    {
        // One dynamic assembly each, so that invokers made at once never share a type name.
        TypeBuilder type = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName(entryPoint), AssemblyBuilderAccess.Run)
            .DefineDynamicModule(entryPoint)
            .DefineType(entryPoint, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        MethodBuilder method = type.DefinePInvokeMethod(entryPoint, dllName,
            MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.PinvokeImpl,
            CallingConventions.Standard, returnType, parameterTypes, callingConvention, charSet);
        method.SetImplementationFlags(MethodImplAttributes.PreserveSig);
        m_method = type.CreateType().GetMethod(entryPoint);
    }

    public object Invoke(object[] args)
    {
        return m_method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
    }
}

}
