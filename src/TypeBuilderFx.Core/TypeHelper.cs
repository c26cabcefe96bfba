using System;
using System.Linq;

namespace TypeBuilderFx.Core {
    public static class TypeHelper {

        /// <summary>
        /// Every interface that the type implements or extends, and the type itself when it is an interface and includeSelf is set.
        /// </summary>
        public static Type[] GetAllInterfaces(Type type, bool includeSelf) {
            var interfaceTypeList = type.GetInterfaces();
            return includeSelf && type.IsInterface ? Concat(new[] { type }, interfaceTypeList) : interfaceTypeList;
        }

        public static Type[] Concat(Type[] first, Type[] second) {
            return first.Concat(second).ToArray();
        }

        /// <summary>
        /// T for a Nullable&lt;T&gt;, else null.
        /// </summary>
        public static Type GetNullableUnderlyingType(Type type) {
            return Nullable.GetUnderlyingType(type);
        }
    }
}
