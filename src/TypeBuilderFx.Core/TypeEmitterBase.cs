/*
 * Gives emitters the shared steps their EmitFactory uses to build a component. ImplementInterface
 * walks an interface and the interfaces it extends, and hands each accessor's or method's IL
 * generator to a callback. CreateInstanceConstructor and DefineInstanceConstructor add a public
 * constructor that forwards to a base constructor. CreateFactoryInstance then wraps the finished
 * component type in an emitted IFactory type and instantiates it. A member with no callback raises
 * NotSupportedException while emitting. The options are fixed at construction, and
 * TypeEmitterCache reads them to tell factories apart.
 */
using System;
using System.Linq;
using System.Reflection;

namespace TypeBuilderFx.Core {
    /// <summary>
    /// The base of the emitters: implements an interface's members through the emitter's callbacks, and emits the
    /// constructors and the factory.
    /// </summary>
    public abstract class TypeEmitterBase<OPTIONS> where OPTIONS : TypeEmitterOptions {

        /// <summary>
        /// Indexed by the component constructor's parameter count: 0 gives IFactory&lt;I&gt;, 1
        /// gives IFactory&lt;I, P1&gt; and 2 gives IFactory&lt;I, P1, P2&gt;. Three or more
        /// parameters overrun the array.
        /// </summary>
        private static readonly Type[] FACTORY_TYPE_LIST = { typeof(IFactory<>), typeof(IFactory<,>), typeof(IFactory<,,>) };

        private readonly OPTIONS _options;

        protected TypeEmitterBase(OPTIONS options) {
            this._options = options;
        }

        public OPTIONS Options { get { return this._options; } }

        public abstract object EmitFactory(string componentTypeName, string factoryTypeName, ModuleBuilderExtender moduleBuilder);

        /// <summary>
        /// Implements the properties, events and methods of the interface and of the interfaces it extends, but those
        /// of the reserved interfaces; a member whose emitter is null isn't supported.
        /// </summary>
        protected void ImplementInterface(TypeBuilderExtender typeBuilder, Type interfaceType,
                Action<ILGeneratorExtender, MethodInfo, PropertyInfo> get, Action<ILGeneratorExtender, MethodInfo, PropertyInfo> set,
                Action<ILGeneratorExtender, MethodInfo, EventInfo> add = null, Action<ILGeneratorExtender, MethodInfo, EventInfo> remove = null,
                Action<ILGeneratorExtender, MethodInfo> method = null, Type[] reservedInterfaceTypeList = null) {
            // Reserved interfaces are removed, so their members get no callback here and are left
            // to the caller. Except also yields each remaining interface only once.
            var implementedInterfaceTypeList = TypeHelper.GetAllInterfaces(interfaceType, true)
                .Except(reservedInterfaceTypeList ?? Type.EmptyTypes);

            foreach (var implementedInterfaceType in implementedInterfaceTypeList) {
                foreach (var propertyInfo in implementedInterfaceType.GetProperties()) {
                    ILGeneratorExtender ilGeneratorGet, ilGeneratorSet;
                    // Either generator can come back null. Only the non-null ones are passed to
                    // the get or set callback, so a property needs only the callbacks for the
                    // accessors it gets.
                    typeBuilder.ImplementProperty(propertyInfo, false, out ilGeneratorGet, out ilGeneratorSet);
                    if (ilGeneratorGet != null) {
                        this.Emit(get, ilGeneratorGet, propertyInfo.GetGetMethod(), propertyInfo);
                    }
                    if (ilGeneratorSet != null) {
                        this.Emit(set, ilGeneratorSet, propertyInfo.GetSetMethod(), propertyInfo);
                    }
                }

                foreach (var eventInfo in implementedInterfaceType.GetEvents()) {
                    ILGeneratorExtender ilGeneratorAdd, ilGeneratorRemove;
                    typeBuilder.ImplementEvent(eventInfo, false, out ilGeneratorAdd, out ilGeneratorRemove);
                    // Event generators aren't checked for null. An interface with any event
                    // therefore needs both add and remove, or Emit throws NotSupportedException.
                    this.Emit(add, ilGeneratorAdd, eventInfo.GetAddMethod(), eventInfo);
                    this.Emit(remove, ilGeneratorRemove, eventInfo.GetRemoveMethod(), eventInfo);
                }

                // IsSpecialName filters out the property and event accessors handled above,
                // leaving plain methods. Any plain method fails without a method callback, for
                // example with "IContactDac.AddContact isn't supported by this emitter".
                foreach (var methodInfo in implementedInterfaceType.GetMethods().Where(methodInfo => !methodInfo.IsSpecialName)) {
                    if (method == null) {
                        throw this.CreateNotSupportedException(methodInfo);
                    }
                    method(typeBuilder.ImplementInterfaceMethod(methodInfo, false), methodInfo);
                }
            }
        }

        /// <summary>
        /// Defines a public constructor taking the base constructor's parameters and calling it.
        /// </summary>
        protected void DefineInstanceConstructor(TypeBuilderExtender typeBuilder, Type baseType, Type[] baseConstructorParameterTypeList) {
            // There are no extra parameters, and ret follows the base call at once, so the
            // constructor does nothing but forward its arguments.
            this.CreateInstanceConstructor(typeBuilder, baseType, baseConstructorParameterTypeList, new MethodParameter[0])
                .ReturnStack();
        }

        /// <summary>
        /// Defines a public constructor taking the given parameters, then the base constructor's, and emits the base
        /// constructor's call; the caller finishes the body.
        /// </summary>
        protected ILGeneratorExtender CreateInstanceConstructor(TypeBuilderExtender typeBuilder, Type baseType, Type[] baseConstructorParameterTypeList, MethodParameter[] parameterList) {
            // NonPublic lets a protected base constructor be chained. If no constructor matches
            // the parameter types, baseConstructor is null and the next line throws.
            var baseConstructor = baseType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, baseConstructorParameterTypeList, null);
            var baseParameterList = Array.ConvertAll(baseConstructor.GetParameters(),
                parameter => new MethodParameter(parameter.Name, parameter.ParameterType));

            // The caller's parameters come first and the base constructor's follow. Argument 0 is
            // the new instance.
            var ilGenerator = typeBuilder.DefinePublicInstanceConstructor(parameterList.Concat(baseParameterList).ToArray());
            ilGenerator.StackMethodParameter(0);
            // With one own parameter and a base constructor taking two, the arguments are this=0,
            // own=1, base=2 and 3. The loop stacks 1+1=2 and then 1+2=3 after this, leaving
            // argument 1 for the caller's code.
            for (var index = 1; index <= baseParameterList.Length; index++) {
                ilGenerator.StackMethodParameter(parameterList.Length + index);
            }
            // The returned generator sits just after the base call. The caller must still emit the
            // rest of the body and a ReturnStack, as DefineInstanceConstructor does.
            return ilGenerator.CallConstructor(baseConstructor);
        }

        /// <summary>
        /// Emits the factory type whose method creates the component with its arguments, and returns an instance of it.
        /// </summary>
        protected object CreateFactoryInstance(string factoryTypeName, Type componentType, Type interfaceType, ModuleBuilderExtender moduleBuilder) {
            // componentType must already be created so its constructors can be listed. Only the
            // first public constructor is used, and its parameter types become Build's parameters.
            var constructor = componentType.GetConstructors()[0];
            var parameterTypeList = Array.ConvertAll(constructor.GetParameters(), parameter => parameter.ParameterType);
            // The generic arguments are the interface followed by the constructor's parameter
            // types. A constructor taking one string gives IFactory<I, string>.
            var factoryInterfaceType = FACTORY_TYPE_LIST[parameterTypeList.Length]
                .MakeGenericType(TypeHelper.Concat(new[] { interfaceType }, parameterTypeList));

            var typeBuilder = moduleBuilder.CreateType(factoryTypeName, typeof(object), new[] { factoryInterfaceType });
            // The IFactory interfaces declare only Build, so the property callbacks can be null.
            // The single method callback emits Build.
            this.ImplementInterface(typeBuilder, factoryInterfaceType, null, null, method: (ilGenerator, method) => {
                // Argument 0 is the factory itself, so Build's arguments 1..n are stacked in order
                // and passed to newobj of the component constructor.
                for (var index = 1; index <= parameterTypeList.Length; index++) {
                    ilGenerator.StackMethodParameter(index);
                }
                ilGenerator.StackNew(constructor).ReturnStack();
            });

            // The factory type defines no constructor, so CreateType adds a public parameterless
            // one, which Activator.CreateInstance calls.
            return Activator.CreateInstance(typeBuilder.TypeBuilder.CreateType());
        }

        /// <summary>
        /// Throws before anything is emitted when the emitter has no callback for this kind of
        /// member.
        /// </summary>
        private void Emit<MEMBER>(Action<ILGeneratorExtender, MethodInfo, MEMBER> emitter, ILGeneratorExtender ilGenerator,
                MethodInfo method, MEMBER member) where MEMBER : MemberInfo {
            if (emitter == null) {
                throw this.CreateNotSupportedException(member);
            }
            emitter(ilGenerator, method, member);
        }

        /// <summary>
        /// The message names only the declaring type's short name and the member, for example
        /// "IContact.Name isn't supported by this emitter".
        /// </summary>
        private NotSupportedException CreateNotSupportedException(MemberInfo member) {
            return new NotSupportedException(string.Format("{0}.{1} isn't supported by this emitter", member.DeclaringType.Name, member.Name));
        }
    }
}
