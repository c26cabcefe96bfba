/*
 * Holds a name and type for a parameter of an emitted constructor. CreateInstanceConstructor
 * builds these from the base constructor's parameters, and Attributes is always None.
 */
using System;
using System.Reflection;

namespace TypeBuilderFx.Core {
    public class MethodParameter {

        private readonly string _name;
        private readonly Type _type;

        public MethodParameter(string name, Type type) {
            this._name = name;
            this._type = type;
        }

        public string Name { get { return this._name; } }

        public Type Type { get { return this._type; } }

        public ParameterAttributes Attributes { get { return ParameterAttributes.None; } }
    }
}
