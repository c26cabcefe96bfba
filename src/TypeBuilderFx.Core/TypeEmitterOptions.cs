using System;

namespace TypeBuilderFx.Core {
    /// <summary>
    /// The options that every emitter takes; each settable option tells one emitted factory from another in the cache.
    /// </summary>
    public class TypeEmitterOptions {

        public Type ExposedInterfaceType { get; set; }

        public Type BaseType { get; set; } = typeof(object);

        public Type[] BaseConstructorParameterTypeList { get; set; } = Type.EmptyTypes;

        /// <summary>
        /// When set, the interfaces that the base class implements are left to the base class.
        /// </summary>
        public bool IsUsingBaseClassInterfaces { get; set; }

        public TypeEmitterCache Cache { get { return TypeEmitterCache.Default; } }
    }
}
