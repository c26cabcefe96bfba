/*
 * Creates one run-only dynamic assembly with a single module of the same name, and defines public
 * classes in it. Each class is handed back wrapped in a TypeBuilderExtender.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace TypeBuilderFx.Core {
    /// <summary>
    /// The dynamic module that emitted types are defined in.
    /// </summary>
    public class ModuleBuilderExtender {

        private readonly ModuleBuilder _moduleBuilder;

        public ModuleBuilderExtender(string name) {
            // With AssemblyBuilderAccess.Run, the emitted types can be executed in this process
            // but the assembly can't be saved.
            var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run);
            this._moduleBuilder = assemblyBuilder.DefineDynamicModule(name);
        }

        public TypeBuilderExtender CreateType(string typeName, Type baseType, Type[] interfaceTypeList) {
            // Type names must differ within the module, which is why TypeEmitterCache numbers
            // every name it passes here.
            var typeBuilder = this._moduleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Class, baseType, interfaceTypeList);
            return new TypeBuilderExtender(typeBuilder);
        }
    }
}
