using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace TypeBuilderFx.Core {
    /// <summary>
    /// Wraps an ILGenerator with chainable emitting helpers; argument 0 of an instance method is <c>this</c>.
    /// </summary>
    public class ILGeneratorExtender {

        private readonly ILGenerator _ilGenerator;
        private readonly IDictionary<string, FieldBuilder> _fieldDictionary;

        public ILGeneratorExtender(ILGenerator ilGenerator, IDictionary<string, FieldBuilder> fieldDictionary) {
            this._ilGenerator = ilGenerator;
            this._fieldDictionary = fieldDictionary;
        }

        public ILGeneratorExtender StackMethodParameter(int index) {
            this._ilGenerator.Emit(OpCodes.Ldarg, (short)index);
            return this;
        }

        public ILGeneratorExtender StoreStackInMethodParameter(int index) {
            this._ilGenerator.Emit(OpCodes.Starg, (short)index);
            return this;
        }

        public ILGeneratorExtender StackValue(string value) {
            this._ilGenerator.Emit(OpCodes.Ldstr, value);
            return this;
        }

        public ILGeneratorExtender StackValue(int value) {
            this._ilGenerator.Emit(OpCodes.Ldc_I4, value);
            return this;
        }

        public ILGeneratorExtender StackValue(double value) {
            this._ilGenerator.Emit(OpCodes.Ldc_R8, value);
            return this;
        }

        public ILGeneratorExtender StackNull() {
            this._ilGenerator.Emit(OpCodes.Ldnull);
            return this;
        }

        /// <summary>
        /// Stacks the value of the named field of this instance (which this method stacks itself), or of the static field.
        /// </summary>
        public ILGeneratorExtender StackField(string fieldName) {
            var field = this._fieldDictionary[fieldName];
            if (field.IsStatic) {
                this._ilGenerator.Emit(OpCodes.Ldsfld, field);
            } else {
                this._ilGenerator.Emit(OpCodes.Ldarg_0);
                this._ilGenerator.Emit(OpCodes.Ldfld, field);
            }
            return this;
        }

        /// <summary>
        /// Stores the stacked value in the named field; for an instance field, the instance is stacked below the value.
        /// </summary>
        public ILGeneratorExtender StoreStackInField(string fieldName) {
            return this.StoreStackInField(this._fieldDictionary[fieldName]);
        }

        public ILGeneratorExtender StoreStackInField(FieldBuilder field) {
            this._ilGenerator.Emit(field.IsStatic ? OpCodes.Stsfld : OpCodes.Stfld, field);
            return this;
        }

        public LocalBuilder DefineVariable(Type type) {
            return this._ilGenerator.DeclareLocal(type);
        }

        public ILGeneratorExtender StackVariable(LocalBuilder variable) {
            this._ilGenerator.Emit(OpCodes.Ldloc, variable);
            return this;
        }

        public ILGeneratorExtender StackVariableValue(LocalBuilder variable) {
            return this.StackVariable(variable);
        }

        /// <summary>
        /// Stacks the address of a value-type variable, or the reference held by a reference-type variable.
        /// </summary>
        public ILGeneratorExtender StackVariableReference(LocalBuilder variable) {
            this._ilGenerator.Emit(variable.LocalType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, variable);
            return this;
        }

        public ILGeneratorExtender StoreStackInVariable(LocalBuilder variable) {
            this._ilGenerator.Emit(OpCodes.Stloc, variable);
            return this;
        }

        /// <summary>
        /// Stacks the value that the stacked reference (e.g. a by-ref argument) points to.
        /// </summary>
        public ILGeneratorExtender StackReferencedValue(Type type) {
            this._ilGenerator.Emit(OpCodes.Ldobj, type);
            return this;
        }

        /// <summary>
        /// Stores the stacked value where the reference stacked below it points to.
        /// </summary>
        public ILGeneratorExtender StoreStackInReference(Type type) {
            this._ilGenerator.Emit(OpCodes.Stobj, type);
            return this;
        }

        public ILGeneratorExtender StackNew(ConstructorInfo constructor) {
            this._ilGenerator.Emit(OpCodes.Newobj, constructor);
            return this;
        }

        /// <summary>
        /// Calls the constructor on the stacked instance, e.g. a base class constructor.
        /// </summary>
        public ILGeneratorExtender CallConstructor(ConstructorInfo constructor) {
            this._ilGenerator.Emit(OpCodes.Call, constructor);
            return this;
        }

        public ILGeneratorExtender CallMethod(MethodInfo method) {
            var isDirectCall = method.IsStatic || !method.IsVirtual || method.DeclaringType.IsValueType;
            this._ilGenerator.Emit(isDirectCall ? OpCodes.Call : OpCodes.Callvirt, method);
            return this;
        }

        /// <summary>
        /// Casts the stacked object to the type, unboxing a value type (a null becomes an empty Nullable).
        /// </summary>
        public ILGeneratorExtender Cast(Type type) {
            this._ilGenerator.Emit(type.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, type);
            return this;
        }

        public ILGeneratorExtender BoxIfValueType(Type type) {
            if (type.IsValueType) {
                this._ilGenerator.Emit(OpCodes.Box, type);
            }
            return this;
        }

        public ILGeneratorExtender StackIsInstanceOf(Type type) {
            this._ilGenerator.Emit(OpCodes.Isinst, type);
            return this;
        }

        public ILGeneratorExtender InitValueType(Type type) {
            this._ilGenerator.Emit(OpCodes.Initobj, type);
            return this;
        }

        public ILGeneratorExtender Pop() {
            this._ilGenerator.Emit(OpCodes.Pop);
            return this;
        }

        public ILGeneratorExtender Throw() {
            this._ilGenerator.Emit(OpCodes.Throw);
            return this;
        }

        public ILGeneratorExtender ReturnStack() {
            this._ilGenerator.Emit(OpCodes.Ret);
            return this;
        }

        public Label DefineLabel() {
            return this._ilGenerator.DefineLabel();
        }

        public ILGeneratorExtender MarkLabel(Label label) {
            this._ilGenerator.MarkLabel(label);
            return this;
        }

        public ILGeneratorExtender Goto(Label label) {
            return this.Jump(OpCodes.Br, label);
        }

        /// <summary>
        /// The code that follows runs when the stacked value is null; otherwise jumps to the label.
        /// </summary>
        public ILGeneratorExtender IfNull(Label label) {
            return this.Jump(OpCodes.Brtrue, label);
        }

        /// <summary>
        /// The code that follows runs when the stacked value isn't null; otherwise jumps to the label.
        /// </summary>
        public ILGeneratorExtender IfNotNull(Label label) {
            return this.Jump(OpCodes.Brfalse, label);
        }

        /// <summary>
        /// Jumps to the label when the stacked value is false (or null).
        /// </summary>
        public ILGeneratorExtender IfFalse(Label label) {
            return this.Jump(OpCodes.Brfalse, label);
        }

        /// <summary>
        /// Jumps to the label when the stacked value differs from the given one.
        /// </summary>
        public ILGeneratorExtender IfNotEqual(int value, Label label) {
            return this.StackValue(value).Jump(OpCodes.Bne_Un, label);
        }

        public ILGeneratorExtender ValidateNotNullParameter(int index, string name) {
            var validLabel = this.DefineLabel();
            return this
                .StackMethodParameter(index)
                .IfNull(validLabel)
                .StackValue(name)
                .StackNew(typeof(ArgumentNullException).GetConstructor(new[] { typeof(string) }))
                .Throw()
                .MarkLabel(validLabel);
        }

        /// <summary>
        /// As C#'s using: the variable is created before the try block, and disposed in its finally block when not null.
        /// </summary>
        public ILGeneratorExtender UsingBlock(Func<LocalBuilder> create, Action<LocalBuilder> body) {
            return this.UsingBlock(create(), body);
        }

        public ILGeneratorExtender UsingBlock(LocalBuilder variable, Action<LocalBuilder> body) {
            var endLabel = this.DefineLabel();
            this._ilGenerator.BeginExceptionBlock();
            body(variable);
            this._ilGenerator.BeginFinallyBlock();
            this.StackVariable(variable)
                .IfNotNull(endLabel)
                .StackVariable(variable)
                .CallMethod(typeof(IDisposable).GetMethod("Dispose"))
                .MarkLabel(endLabel);
            this._ilGenerator.EndExceptionBlock();
            return this;
        }

        /// <summary>
        /// Loops on the body while the boolean that the condition stacks is true.
        /// </summary>
        public ILGeneratorExtender While(Action condition, Action body) {
            var conditionLabel = this.DefineLabel();
            var endLabel = this.DefineLabel();
            this.MarkLabel(conditionLabel);
            condition();
            this.IfFalse(endLabel);
            body();
            return this.Goto(conditionLabel).MarkLabel(endLabel);
        }

        private ILGeneratorExtender Jump(OpCode opCode, Label label) {
            this._ilGenerator.Emit(opCode, label);
            return this;
        }
    }
}
