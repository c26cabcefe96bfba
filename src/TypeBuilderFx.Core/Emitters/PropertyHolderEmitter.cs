/*
 * Builds, at runtime, a class that implements a given interface by backing each of its properties
 * with a private field, and returns a factory that creates instances of that class. The static
 * GetFactory overloads fill in PropertyHolderOptions and pass a new emitter to the options' cache,
 * which returns the factory object. EmitFactory then defines the fields, the optional
 * INotifyPropertyChanging and INotifyPropertyChanged events, the property accessors and a
 * constructor, and finally creates the type. The two flags set in the constructor control both
 * which event fields exist and what IL each setter contains. GetFieldName is the one naming rule
 * that DefinePrivateFields and the getter and setter emitters all rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
using System.ComponentModel;

namespace TypeBuilderFx.Core.Emitters {
    public class PropertyHolderEmitter : TypeEmitterBase<PropertyHolderOptions> {

        #region Constants

        /// <summary>
        /// A property named "changing" would also map to "_changing" through GetFieldName, so
        /// DefinePrivateField would then try to add the same name twice.
        /// </summary>
        private const string PROPERTY_CHANGING_FIELD = "_changing";
        private const string PROPERTY_CHANGED_FIELD = "_changed";

        #endregion // Constants

        #region Fields

        private readonly bool _hasChangingInterface;
        private readonly bool _hasChangedInterface;

        #endregion // Fields

        #region Constructors

        protected PropertyHolderEmitter(PropertyHolderOptions options)
            : base(options) {
            // The flags are computed once, from the interface list of the exposed type, and are
            // read later by EmitFactory and EmitSetMethod.
            var interfaceTypeList = TypeHelper.GetAllInterfaces(this.Options.ExposedInterfaceType, true);
            this._hasChangingInterface = interfaceTypeList.Contains(typeof(INotifyPropertyChanging));
            this._hasChangedInterface = interfaceTypeList.Contains(typeof(INotifyPropertyChanged));
        }

        #endregion // Constructors

        #region Methods

        /// <summary>
        /// Passing object as the base type makes the generated class derive directly from object.
        /// </summary>
        public static IFactory<INTER> GetFactory<INTER>()
            where INTER : class {
            return PropertyHolderEmitter.GetFactory<INTER, object>();
        }

        public static IFactory<INTER> GetFactory<INTER, BASE>()
            where INTER : class
            where BASE : class {
            var options = new PropertyHolderOptions {
                    ExposedInterfaceType = typeof(INTER),
                    BaseType = typeof(BASE)
                };

            var factory = PropertyHolderEmitter.GetFactory(options);

            // The cache returns a plain object, so a factory of another shape is reported as an
            // exception here instead of being returned as null.
            var retval = factory as IFactory<INTER>;
            if (retval == null) {
                throw new ApplicationException("Unable to cast the factory to the proper factory type");
            }

            return retval;
        }

        /// <summary>
        /// The single constructor parameter type is recorded as the base constructor's parameter
        /// list, and the factory's create call takes an argument of that type.
        /// </summary>
        public static IFactory<INTER, BASE_CTOR_PARAM> GetFactory<INTER, BASE, BASE_CTOR_PARAM>()
            where INTER : class
            where BASE : class {
            var options = new PropertyHolderOptions {
                    ExposedInterfaceType = typeof(INTER),
                    BaseType = typeof(BASE),
                    BaseConstructorParameterTypeList = new[] { typeof(BASE_CTOR_PARAM) }
                };

            var factory = PropertyHolderEmitter.GetFactory(options);

            var retval = factory as IFactory<INTER, BASE_CTOR_PARAM>;
            if (retval == null) {
                throw new ApplicationException("Unable to cast the factory to the proper factory type");
            }

            return retval;
        }

        public static object GetFactory(PropertyHolderOptions options) {
            if (options == null) {
                throw new ArgumentNullException("options");
            }

            var emitter = new PropertyHolderEmitter(options);
            // The cache receives the emitter and supplies the factory object; EmitFactory is the
            // emitter's method for producing one.
            var factory = options.Cache.GetFactory(emitter);
            return factory;
        }

        public override object EmitFactory(string componentTypeName, string factoryTypeName, ModuleBuilderExtender moduleBuilder) {
            var interfaceTypeList = TypeHelper.GetAllInterfaces(this.Options.ExposedInterfaceType, true);
            var typeBuilder = moduleBuilder.CreateType(componentTypeName, this.Options.BaseType, new[] {this.Options.ExposedInterfaceType});

            // When base-class interfaces are used, they are reserved together with the two
            // notification interfaces when the exposed interface is implemented.
            var collidingInterfaceTypeList = this.Options.IsUsingBaseClassInterfaces ? 
                TypeHelper.GetAllInterfaces(this.Options.BaseType, true) : new Type[0];

            var reservedInterfaceTypeList = TypeHelper.Concat(
                    new [] { typeof(INotifyPropertyChanging), typeof(INotifyPropertyChanged) }, 
                    collidingInterfaceTypeList);

            // Fields must be defined before any accessor IL is emitted, because the IL generators
            // look fields up by name in the shared field dictionary.
            this.DefinePrivateFields(typeBuilder, interfaceTypeList);

            if (this._hasChangingInterface) {
                // The event field is defined before the add and remove accessors are emitted,
                // because EmitAddRemoveMethod loads and stores it by name.
                typeBuilder.DefinePrivateField(PROPERTY_CHANGING_FIELD, typeof(PropertyChangingEventHandler), false, false);
                this.ImplementInterface(typeBuilder, typeof(INotifyPropertyChanging), null, null, add: this.EmitAddRemoveMethod, remove: this.EmitAddRemoveMethod);
            }

            if (this._hasChangedInterface) {
                typeBuilder.DefinePrivateField(PROPERTY_CHANGED_FIELD, typeof(PropertyChangedEventHandler), false, false);
                this.ImplementInterface(typeBuilder, typeof(INotifyPropertyChanged), null, null, add: this.EmitAddRemoveMethod, remove: this.EmitAddRemoveMethod);
            }

            this.ImplementInterface(typeBuilder, this.Options.ExposedInterfaceType, this.EmitGetMethod, this.EmitSetMethod, reservedInterfaceTypeList: reservedInterfaceTypeList);
            this.DefineInstanceConstructor(typeBuilder, this.Options.BaseType, this.Options.BaseConstructorParameterTypeList);

            // Once CreateType runs, the type is finished and no further members can be added.
            var type = typeBuilder.TypeBuilder.CreateType();
            var factory = this.CreateFactoryInstance(factoryTypeName, type, this.Options.ExposedInterfaceType, moduleBuilder);

            return factory;
        }

        private void DefinePrivateFields(TypeBuilderExtender typeBuilder, IEnumerable<Type> interfaceTypeList) {
            foreach (var interfaceType in interfaceTypeList) {
                foreach (var propertyInfo in interfaceType.GetProperties()) {
                    typeBuilder.DefinePrivateField(this.GetFieldName(propertyInfo), propertyInfo.PropertyType, false, false);
                }
            }
        }

        /// <summary>
        /// For example, a property Name is backed by a field named _Name.
        /// </summary>
        private string GetFieldName(PropertyInfo property) {
            return "_" + property.Name;
        }

        private void EmitGetMethod(ILGeneratorExtender ilGenerator, MethodInfo method, PropertyInfo property) {
            // The getter only loads the backing field and returns it.
            ilGenerator.StackField(this.GetFieldName(property));
            ilGenerator.ReturnStack();
        }

        private void EmitSetMethod(ILGeneratorExtender ilGenerator, MethodInfo method, PropertyInfo property) {
            // Argument 0 is the instance. It stays on the stack under the notification calls, and
            // those leave the stack balanced because Invoke returns void. It is therefore the
            // target of the field store once the value is pushed.
            ilGenerator.StackMethodParameter(0);
            if (this._hasChangingInterface) {
                // The label marks the end of the changing block, and the branch on the handler
                // field decides whether the raise is skipped.
                Label skipChanging = ilGenerator.DefineLabel();

                ilGenerator.StackField(PROPERTY_CHANGING_FIELD);
                ilGenerator.IfNotNull(skipChanging);
                // The handler is loaded again as the target of Invoke, with the instance as the
                // sender and a new PropertyChangingEventArgs carrying the property name.
                ilGenerator.StackField(PROPERTY_CHANGING_FIELD);
                ilGenerator.StackMethodParameter(0);

                ilGenerator.StackValue(property.Name);
                ilGenerator.StackNew(typeof(PropertyChangingEventArgs).GetConstructor(new [] { typeof(string) }));
                ilGenerator.CallMethod(typeof(PropertyChangingEventHandler).GetMethod("Invoke"));

                ilGenerator.MarkLabel(skipChanging);
            }

            ilGenerator.StackMethodParameter(1);
            // The store sits between the two notifications, so changing handlers run before the
            // field is updated and changed handlers run after it.
            ilGenerator.StoreStackInField(this.GetFieldName(property));

            if (this._hasChangedInterface) {
                Label skipChanged = ilGenerator.DefineLabel();

                ilGenerator.StackField(PROPERTY_CHANGED_FIELD);
                ilGenerator.IfNotNull(skipChanged);
                ilGenerator.StackField(PROPERTY_CHANGED_FIELD);
                ilGenerator.StackMethodParameter(0);

                ilGenerator.StackValue(property.Name);
                ilGenerator.StackNew(typeof(PropertyChangedEventArgs).GetConstructor(new[] { typeof(string) }));
                ilGenerator.CallMethod(typeof(PropertyChangedEventHandler).GetMethod("Invoke"));

                ilGenerator.MarkLabel(skipChanged);
            }

            ilGenerator.ReturnStack();
        }

        private void EmitAddRemoveMethod(ILGeneratorExtender ilGenerator, MethodInfo method, EventInfo eventInfo) {

            // Any event that is not declared on INotifyPropertyChanged uses the changing field.
            // EmitFactory wires only these two interfaces to this method.
            var fieldName = (eventInfo.DeclaringType == typeof(INotifyPropertyChanged)) ? PROPERTY_CHANGED_FIELD : PROPERTY_CHANGING_FIELD;

            // The add accessor uses Delegate.Combine and the remove accessor uses Delegate.Remove.
            // For example, with handler A stored, adding B stores A+B, and removing A then leaves
            // B.
            var oper = method == eventInfo.GetAddMethod() ? typeof(Delegate).GetMethod("Combine", new [] { typeof(Delegate), typeof(Delegate) })
                :  typeof(Delegate).GetMethod("Remove", new [] { typeof(Delegate), typeof(Delegate) });

            ilGenerator.StackMethodParameter(0);
            ilGenerator.StackField(fieldName);
            ilGenerator.StackMethodParameter(1);
            ilGenerator.CallMethod(oper);

            // Combine and Remove return Delegate, so the result has to be cast to the event's
            // handler type before it is stored in the typed field.
            ilGenerator.Cast(eventInfo.EventHandlerType);

            ilGenerator.StoreStackInField(fieldName);
            ilGenerator.ReturnStack();
        }

        #endregion // Methods
    }
}
