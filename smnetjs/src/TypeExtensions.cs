/*
 * Reflection helpers that detect static classes and params parameters.
 */
using System;
using System.Reflection;

namespace smnetjs
{
    public static class TypeExtensions
    {
        /// <summary>
        /// A C# static class is emitted as both abstract and sealed, so this test picks it out.
        /// </summary>
        public static bool IsStatic (this Type type)
        {
            return type.IsAbstract && type.IsSealed;
        }

        /// <summary>
        /// A params parameter carries ParamArrayAttribute, so any instance of it means true.
        /// </summary>
        public static bool IsParams (this ParameterInfo info)
        {
            return info.GetCustomAttributes (typeof(ParamArrayAttribute), false).Length > 0;
        }
    }
}
