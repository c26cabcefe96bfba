/*
 * Wraps a TypeBuilder and defines members of a dynamic type, handing back ILGeneratorExtender
 * objects into which callers emit method bodies. Every generator it creates shares one field
 * dictionary, filled by DefinePrivateField, so a field must be defined here before IL that refers
 * to it by name is emitted. Interface members are implemented either publicly under their own
 * names or privately under names prefixed with the interface's full name. In both cases they are
 * bound to the interface slot with DefineMethodOverride. Callers finish the type through the
 * TypeBuilder property.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;

namespace TypeBuilderFx.Core {
    public class TypeBuilderExtender {

        /// <summary>
        /// The Private, Final, Virtual and NewSlot flags give the shape of an explicit interface
        /// implementation, while the public variant gives an implicit one. The accessor sets add
        /// SpecialName, and the hidden get/set and add/remove values are identical.
        /// </summary>
        private const MethodAttributes HIDDEN_METHOD_ATTRIBUTES = MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot;
        private const MethodAttributes PUBLIC_METHOD_ATTRIBUTES = MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot;

        private const MethodAttributes HIDDEN_METHOD_GET_SET_ATTRIBUTES = MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;
        private const MethodAttributes PUBLIC_METHOD_GET_SET_ATTRIBUTES = MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;

        private const MethodAttributes HIDDEN_METHOD_ADD_REMOVE_ATTRIBUTES = MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;
        private const MethodAttributes PUBLIC_METHOD_ADD_REMOVE_ATTRIBUTES = MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;


        private readonly TypeBuilder _typeBuilder;
        /// <summary>
        /// The dictionary is keyed by field name and shared by reference with every
        /// ILGeneratorExtender created here.
        /// </summary>
        private readonly IDictionary<string, FieldBuilder> _fieldDictionary = new Dictionary<string, FieldBuilder>();

        public TypeBuilderExtender(TypeBuilder typeBuilder) {
            this._typeBuilder = typeBuilder;
        }

        public TypeBuilder TypeBuilder { get { return this._typeBuilder; } }

        public ILGeneratorExtender ImplementInterfaceMethod(MethodInfo methodInfo, bool isPrivatelyImplemented) {
            if (methodInfo == null) {
                throw new ArgumentNullException("methodInfo");
            }

            Type interfaceType = methodInfo.DeclaringType;
            if (!interfaceType.IsInterface) {
                throw new ArgumentException("Should belong to an interface, not a concrete type", "methodInfo");
            }

            var parameterTypeList = Array.ConvertAll<ParameterInfo, Type>(methodInfo.GetParameters(),
                parameter => parameter.ParameterType);

            // For example, a private implementation of method Foo on interface N.IBar is named
            // "N.IBar.Foo".
            var methodName = isPrivatelyImplemented ? interfaceType.FullName + "." + methodInfo.Name : methodInfo.Name;
            var methodAttributeList = isPrivatelyImplemented ? HIDDEN_METHOD_ATTRIBUTES : PUBLIC_METHOD_ATTRIBUTES;

            // Because the method is virtual and overrides the interface method through
            // DefineMethodOverride, it fills the interface slot even when its name differs from
            // the interface method's name.
            var methodBuilder = this.TypeBuilder.DefineMethod(methodName, methodAttributeList, methodInfo.ReturnType, parameterTypeList);
            this.TypeBuilder.DefineMethodOverride(methodBuilder, methodInfo);
            return new ILGeneratorExtender(methodBuilder.GetILGenerator(), this._fieldDictionary);
        }

        public void ImplementProperty(PropertyInfo propertyInfo, bool isPrivatelyImplemented, out ILGeneratorExtender ilGeneratorGet, out ILGeneratorExtender ilGeneratorSet) {
            if (propertyInfo == null) {
                throw new ArgumentNullException("propertyInfo");
            }

            Type interfaceType = propertyInfo.DeclaringType;
            if (!interfaceType.IsInterface) {
                throw new ArgumentException("Should belong to an interface, not a concrete type", "propertyInfo");
            }

            // The property keeps the interface's property type, and the prefixed name follows the
            // same rule as the methods.
            var propertyName = isPrivatelyImplemented ? interfaceType.FullName + "." + propertyInfo.Name : propertyInfo.Name;

            var propertyBuilder = this.TypeBuilder.DefineProperty(propertyName, PropertyAttributes.HasDefault,
                propertyInfo.PropertyType, null);
            
            var methodAttributeList = isPrivatelyImplemented ? HIDDEN_METHOD_GET_SET_ATTRIBUTES : PUBLIC_METHOD_GET_SET_ATTRIBUTES;

            // A read-only property yields a null set generator, and a write-only property yields a
            // null get generator, so callers must check for null.
            if (propertyInfo.CanRead) {
                var getMethodInfo = propertyInfo.GetGetMethod();
                var getMethodName = isPrivatelyImplemented ? interfaceType.FullName + "." + getMethodInfo.Name : getMethodInfo.Name;
                // The getter is defined with no parameters and with the interface getter's return
                // type.
                var getMethodBuilder = this.TypeBuilder.DefineMethod(getMethodName, methodAttributeList, getMethodInfo.ReturnType, new Type[0]);
                ilGeneratorGet = new ILGeneratorExtender(getMethodBuilder.GetILGenerator(), this._fieldDictionary);

                propertyBuilder.SetGetMethod(getMethodBuilder);
                this.TypeBuilder.DefineMethodOverride(getMethodBuilder, getMethodInfo);
            } else {
                ilGeneratorGet = null;
            }

            if (propertyInfo.CanWrite) {
                var setMethodInfo = propertyInfo.GetSetMethod();
                var setMethodName = isPrivatelyImplemented ? interfaceType.FullName + "." + setMethodInfo.Name : setMethodInfo.Name;
                // The setter takes the property type as its only parameter and uses the interface
                // setter's return type.
                var setMethodBuilder = this.TypeBuilder.DefineMethod(setMethodName, methodAttributeList, setMethodInfo.ReturnType, new[] { propertyInfo.PropertyType });
                ilGeneratorSet = new ILGeneratorExtender(setMethodBuilder.GetILGenerator(), this._fieldDictionary);

                propertyBuilder.SetSetMethod(setMethodBuilder);
                this.TypeBuilder.DefineMethodOverride(setMethodBuilder, setMethodInfo);
            } else {
                ilGeneratorSet = null;
            }
        }

        public void ImplementEvent(EventInfo eventInfo, bool isPrivatelyImplemented, out ILGeneratorExtender ilGeneratorAdd, out ILGeneratorExtender ilGeneratorRemove) {
            if (eventInfo == null) {
                throw new ArgumentNullException("eventInfo");
            }

            Type interfaceType = eventInfo.DeclaringType;
            if (!interfaceType.IsInterface) {
                throw new ArgumentException("Should belong to an interface, not a concrete type", "eventInfo");
            }

            var methodAttributeList = isPrivatelyImplemented ? HIDDEN_METHOD_ADD_REMOVE_ATTRIBUTES : PUBLIC_METHOD_ADD_REMOVE_ATTRIBUTES; 

            var eventName = isPrivatelyImplemented ? interfaceType.FullName + "." + eventInfo.Name : eventInfo.Name;
            // The event copies the interface event's attributes and handler type.
            var eventBuilder = this.TypeBuilder.DefineEvent(eventName, eventInfo.Attributes, eventInfo.EventHandlerType);

            var addMethodInfo = eventInfo.GetAddMethod();
            var addMethodName = isPrivatelyImplemented ? interfaceType.FullName + "." + addMethodInfo.Name : addMethodInfo.Name;
            var removeMethodInfo = eventInfo.GetRemoveMethod();
            var removeMethodName = isPrivatelyImplemented ? interfaceType.FullName + "." + removeMethodInfo.Name : removeMethodInfo.Name;

            // A null return type makes both accessors void, and each takes the handler as its only
            // parameter.
            var addMethodBuilder = this.TypeBuilder.DefineMethod(addMethodName, methodAttributeList, null, new [] { eventInfo.EventHandlerType });
            var removeMethodBuilder = this.TypeBuilder.DefineMethod(removeMethodName, methodAttributeList, null, new [] { eventInfo.EventHandlerType });

            ilGeneratorAdd = new ILGeneratorExtender(addMethodBuilder.GetILGenerator(), this._fieldDictionary);
            ilGeneratorRemove = new ILGeneratorExtender(removeMethodBuilder.GetILGenerator(), this._fieldDictionary);
            
            eventBuilder.SetAddOnMethod(addMethodBuilder);
            eventBuilder.SetRemoveOnMethod(removeMethodBuilder);
            
            this.TypeBuilder.DefineMethodOverride(addMethodBuilder, addMethodInfo);
            this.TypeBuilder.DefineMethodOverride(removeMethodBuilder, removeMethodInfo);
        }

        public ILGeneratorExtender DefineStaticConstructor() {
            // Static together with RTSpecialName defines the type initializer. The caller emits
            // its body, including the final return.
            var methodAttributeList = MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

            var constructorTypeList = new Type[0];
            var constructorBuilder = TypeBuilder.DefineConstructor(methodAttributeList, CallingConventions.Standard, constructorTypeList);

            var ilGenerator = new ILGeneratorExtender(constructorBuilder.GetILGenerator(), this._fieldDictionary);

            return ilGenerator;
        }

        public ILGeneratorExtender DefinePublicInstanceConstructor(params MethodParameter[] parameterList) {
            var constructorTypeList = Array.ConvertAll<MethodParameter, Type>(parameterList,
                parameter => parameter.Type);

            // DefineConstructor emits no call to a base constructor, so the caller's IL must emit
            // the base call and the return itself.
            var constructorBuilder = this.TypeBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, constructorTypeList);

            for (int index = 0; index != parameterList.Length; index++) {
                // Parameter positions are 1-based because position 0 is the return value, so
                // parameterList[0] becomes position 1.
                constructorBuilder.DefineParameter(index + 1, parameterList[index].Attributes, parameterList[index].Name);
            }

            var ilGenerator = new ILGeneratorExtender(constructorBuilder.GetILGenerator(), this._fieldDictionary);

            return ilGenerator;
        }

        /// <summary>
        /// For example, a read-only static field gets the flags Private, InitOnly and Static.
        /// </summary>
        public FieldBuilder DefinePrivateField(string fieldName, Type fieldType, bool isReadOnly, bool isStatic) {
            var fieldAttributes = FieldAttributes.Private;
            if (isReadOnly) {
                fieldAttributes |= FieldAttributes.InitOnly;
            }
            if (isStatic) {
                fieldAttributes |= FieldAttributes.Static;
            }

            var fieldBuilder = TypeBuilder.DefineField(fieldName, fieldType, fieldAttributes);
            // Registering the field makes it reachable by name from every generator. A duplicate
            // name makes Dictionary.Add throw after DefineField has already run.
            this._fieldDictionary.Add(fieldName, fieldBuilder);
            return fieldBuilder;
        }
    }
}
