/*
 * Keeps emitted factories so that each emitter type and option set is emitted once per cache.
 * GetFactory builds a string key from the emitter's type and its settable options, then works
 * under a lock on the dictionary. It either returns the stored factory or has the emitter emit a
 * new one into the shared module and stores it. The lock also keeps the type counter from handing
 * out one name twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TypeBuilderFx.Core {
    /// <summary>
    /// Emits one factory per distinct options, into one dynamic module, and hands back the same factory afterwards.
    /// </summary>
    public class TypeEmitterCache {

        public static readonly TypeEmitterCache Default = new TypeEmitterCache();

        private readonly ModuleBuilderExtender _moduleBuilder = new ModuleBuilderExtender("TypeBuilderFx.Emitted");
        private readonly IDictionary<string, object> _factoryDictionary = new Dictionary<string, object>();
        private int _typeCount;

        public object GetFactory<OPTIONS>(TypeEmitterBase<OPTIONS> emitter) where OPTIONS : TypeEmitterOptions {
            // The key is built outside the lock; only the lookup and the emitting are serialized.
            var key = TypeEmitterCache.GetKey(emitter);
            lock (this._factoryDictionary) {
                object factory;
                if (!this._factoryDictionary.TryGetValue(key, out factory)) {
                    // The counter keeps names unique in the shared module even when two option
                    // sets expose the same interface. The first IContact gives
                    // "TypeBuilderFx.Emitted.IContact1" and
                    // "TypeBuilderFx.Emitted.IContact1Factory".
                    var componentTypeName = string.Format("TypeBuilderFx.Emitted.{0}{1}", emitter.Options.ExposedInterfaceType.Name, ++this._typeCount);
                    factory = emitter.EmitFactory(componentTypeName, componentTypeName + "Factory", this._moduleBuilder);
                    this._factoryDictionary.Add(key, factory);
                }
                return factory;
            }
        }

        private static string GetKey<OPTIONS>(TypeEmitterBase<OPTIONS> emitter) where OPTIONS : TypeEmitterOptions {
            // Only writable properties count, so the get-only Cache is left out. Each option
            // becomes "Name=value", for example "IsUsingBaseClassInterfaces=True", joined with "|"
            // after the emitter's assembly-qualified type name.
            var optionList = emitter.Options.GetType().GetProperties()
                .Where(property => property.CanWrite)
                .Select(property => property.Name + "=" + TypeEmitterCache.GetKey(property.GetValue(emitter.Options)));
            return emitter.GetType().AssemblyQualifiedName + "|" + string.Join("|", optionList);
        }

        /// <summary>
        /// Types are keyed by their assembly-qualified name, so same-named types from different
        /// assemblies differ. A Type[] becomes those names joined with commas, and any other value
        /// goes through Convert.ToString.
        /// </summary>
        private static string GetKey(object value) {
            var typeList = value as Type[];
            if (typeList != null) {
                return string.Join(",", typeList.Select(TypeEmitterCache.GetKey));
            }
            var type = value as Type;
            return type != null ? type.AssemblyQualifiedName : Convert.ToString(value);
        }
    }
}
