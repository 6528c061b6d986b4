/*
 * Fills the static fields of a type with delegates, resolving the type and each target method from
 * metadata tokens in this assembly's manifest module.
 */
using System;
using System.Reflection;
using App.Bootstrap;

namespace DelegateBinding
{
    internal class DelegateBinder
    {
        internal static Module module;

        public DelegateBinder()
        {
            Bootstrapper.Initialize();
        }

        static DelegateBinder()
        {
            Bootstrapper.Initialize();
            module = typeof(DelegateBinder).Assembly.ManifestModule;
        }

        internal static void BindDelegates(int typeToken)
        {
            // 0x2000000 is the TypeDef table prefix, so typeToken is a row number.
            Type type = module.ResolveType(0x2000000 + typeToken);
            foreach (FieldInfo info in type.GetFields())
            {
                MethodInfo method =
                    (MethodInfo) module.ResolveMethod(info.MetadataToken + 0x6000000);
                info.SetValue(
                    null,
                    Delegate.CreateDelegate(type, method));
            }
        }

        internal delegate void VoidHandler(object o);
    }
}
