/*
 * Implements IVariable for a local declared through ILGeneratorExtender.DefineVariable. StoreIn
 * emits stloc and StackOut emits ldloc on that generator, so both belong to the method body being
 * emitted.
 */
using System;
using System.Reflection.Emit;

namespace TypeBuilderFx.Core {
    public class LocalVariable : IVariable {

        private readonly ILGeneratorExtender _ilGenerator;
        private readonly LocalBuilder _localBuilder;

        public LocalVariable(ILGeneratorExtender ilGenerator, LocalBuilder localBuilder) {
            this._ilGenerator = ilGenerator;
            this._localBuilder = localBuilder;
        }

        public Type Type { get { return this._localBuilder.LocalType; } }

        public void StoreIn() {
            this._ilGenerator.StoreStackInVariable(this._localBuilder);
        }

        public void StackOut() {
            this._ilGenerator.StackVariable(this._localBuilder);
        }
    }
}
