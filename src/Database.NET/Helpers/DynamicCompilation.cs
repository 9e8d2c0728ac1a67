/*
 * Compiles a property getter into a dynamic method that takes and returns object, avoiding
 * reflection on each call.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace Database.NET.Helpers
{
    /// <summary>
    /// The target is passed by ref so a setter can change a struct target in place.
    /// </summary>
    public delegate void MemberSetter<TTarget, TValue>(ref TTarget target, TValue value);
    public delegate TReturn MemberGetter<TTarget, TReturn>(TTarget target);

    internal static class DynamicCompilation
    {
        public static MemberGetter<object, object> DelegateForGet(this PropertyInfo property)
        {
            var getter = property.GetGetMethod(true);
            // skipVisibility true, with the method owned by this module, lets the emitted code
            // call a non-public getter, which GetGetMethod(true) can return.
            var method = new DynamicMethod("Get" + property.Name, typeof(object), new[] { typeof(object) }, typeof(DynamicCompilation).Module, true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Fails with InvalidCastException when the argument is not of the declaring type.
            il.Emit(OpCodes.Castclass, property.DeclaringType);
            il.Emit(OpCodes.Callvirt, getter);
            // Value-type results are boxed so the method can return object; e.g. an int property
            // yields a boxed int.
            if (property.PropertyType.IsValueType)
            {
                il.Emit(OpCodes.Box, property.PropertyType);
            }
            il.Emit(OpCodes.Ret);
            return (MemberGetter<object, object>)method.CreateDelegate(typeof(MemberGetter<object, object>));
        }
    }

}
