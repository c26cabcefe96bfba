using System.Collections.Generic;
using System.Reflection;

using System.Reflection.Emit;

using System;

namespace TypeBuilderFx.Core.Emitters
{
    /// <SUMMARY>
    /// Defines the mapping between the method being invoked and the sproc being invoked
    /// </SUMMARY>
    internal class SprocMethodMapping
    {
        /// <SUMMARY>
        /// The method associated with this
        /// </SUMMARY>
        private readonly MethodInfo _method;

        /// <SUMMARY>
        /// The input attributes of this method
        /// </SUMMARY>
        private readonly SprocParameterMapping[] _inputParameters;

        /// <SUMMARY>
        /// The output attributes of this method
        /// </SUMMARY>
        private readonly SprocParameterMapping[] _outputParameters;

        /// <SUMMARY>
        /// The return parameter associated with this method, null if void
        /// </SUMMARY>
        private readonly SprocParameterMappingReturn _returnParameter;
        
        /// <SUMMARY>
        /// Initializes a new instance of the <see cref="SprocMethodMapping" /> class.
        /// </SUMMARY>
        /// <PARAM name="method">The method.</PARAM>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        public SprocMethodMapping(MethodInfo method, ILGeneratorExtender ilGenerator)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }
            if (ilGenerator == null) {
                throw new ArgumentNullException("ilGenerator");
            }
            _method = method;
            _returnParameter = GetReturnParameter(method.ReturnType, ilGenerator);
            _inputParameters = GetInputParameters(method, ilGenerator);
            _outputParameters = GetOutputParameters(method, ilGenerator, _returnParameter);
        }

        /// <SUMMARY>
        /// Gets the name.
        /// </SUMMARY>
        /// <VALUE>The name.</VALUE>
        public string Name
        {
            get { return _method.Name; }
        }

        /// <SUMMARY>
        /// Gets the input parameters.
        /// </SUMMARY>
        /// <VALUE>The input parameters.</VALUE>
        public SprocParameterMapping[] InputParameters
        {
            get { return _inputParameters; }
        }

        /// <SUMMARY>
        /// Gets the output parameters.
        /// </SUMMARY>
        /// <VALUE>The output parameters.</VALUE>
        public SprocParameterMapping[] OutputParameters
        {
            get { return _outputParameters; }
        }

        /// <SUMMARY>
        /// Gets the return parameter.
        /// </SUMMARY>
        /// <VALUE>The return parameter.</VALUE>
        public SprocParameterMapping ReturnParameter
        {
            get { return _returnParameter; }
        }

        /// <SUMMARY>
        /// Returns the return value.
        /// </SUMMARY>
        public void Returns()
        {
            if (_returnParameter != null)
            {
                _returnParameter.Returns();
            }
        }

        /// <SUMMARY>
        /// Gets the input parameters.
        /// </SUMMARY>
        /// <PARAM name="method">The method.</PARAM>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <RETURNS></RETURNS>
        private static SprocParameterMapping[] GetInputParameters(MethodInfo method, ILGeneratorExtender ilGenerator)
        {
            List<SprocParameterMapping> inputAttributes = new List<SprocParameterMapping>();
            for (int i = 0; i != method.GetParameters().Length; i++)
            {
                ParameterInfo pi = method.GetParameters()[i];
                if (!pi.IsOut || pi.IsIn)
                {
                    inputAttributes.Add(new SprocParameterMappingParameter(ilGenerator, pi.Name, pi.ParameterType, pi.IsIn, pi.IsOut, i + 1));
                }
            }
            return inputAttributes.ToArray();
        }

        /// <SUMMARY>
        /// Gets the output parameters.
        /// </SUMMARY>
        /// <PARAM name="method">The method.</PARAM>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <PARAM name="returnParameter">The return parameter.</PARAM>
        /// <RETURNS></RETURNS>
        private static SprocParameterMapping[] GetOutputParameters
            (MethodInfo method, ILGeneratorExtender ilGenerator, SprocParameterMapping returnParameter)
        {
            List<SprocParameterMapping> outputAttributes = new List<SprocParameterMapping>();
            for (int i = 0; i != method.GetParameters().Length; i++)
            {
                ParameterInfo pi = method.GetParameters()[i];
                if (pi.IsOut)
                {
                    outputAttributes.Add(new SprocParameterMappingParameter(ilGenerator, pi.Name, pi.ParameterType.GetElementType(), pi.IsIn, true, i + 1));
                }
            }
            if (returnParameter != null)
            {
                outputAttributes.Add(returnParameter);
            }
            return outputAttributes.ToArray();
        }

        /// <SUMMARY>
        /// Gets the return parameter.
        /// </SUMMARY>
        /// <PARAM name="returnType">Type of the return.</PARAM>
        /// <PARAM name="ilGenerator">The il generator.</PARAM>
        /// <RETURNS></RETURNS>
        private static SprocParameterMappingReturn GetReturnParameter(Type returnType, ILGeneratorExtender ilGenerator)
        {
            if (returnType == typeof(void))
            {
                return null;
            }
            return new SprocParameterMappingReturn(ilGenerator, returnType);
        }


        /// <SUMMARY>
        /// Defines an abstract sproc parameter
        /// </SUMMARY>
        internal abstract class SprocParameterMapping : IVariable
        {
            /// <SUMMARY>
            /// The il generator
            /// </SUMMARY>
            private readonly ILGeneratorExtender _ilGenerator;

            /// <SUMMARY>
            /// The name of this parameter
            /// </SUMMARY>
            private readonly string _name;

            /// <SUMMARY>
            /// The type of this parameter
            /// </SUMMARY>
            private readonly Type _type;

            /// <SUMMARY>
            /// Indicates if this parameter is used as input
            /// </SUMMARY>
            private readonly bool _isIn;

            /// <SUMMARY>
            /// Indicates if this parameter is used as output
            /// </SUMMARY>
            private readonly bool _isOut;

            /// <SUMMARY>
            /// Initializes a new instance of the <see cref="SprocParameterMapping" /> class.
            /// </SUMMARY>
            /// <PARAM name="ilGenerator">The il generator.</PARAM>
            /// <PARAM name="name">The name.</PARAM>
            /// <PARAM name="type">The type.</PARAM>
            /// <PARAM name="isIn">if set to <c>true</c> [is in].</PARAM>
            /// <PARAM name="isOut">if set to <c>true</c> [is out].</PARAM>
            protected SprocParameterMapping(ILGeneratorExtender ilGenerator, string name, Type type, bool isIn, bool isOut)
            {
                _ilGenerator = ilGenerator;
                _name = name;
                _type = type;
                _isIn = isIn;
                _isOut = isOut;
            }

            /// <SUMMARY>
            /// Gets the type.
            /// </SUMMARY>
            /// <VALUE>The type.</VALUE>
            public Type Type
            {
                get { return _type; }
            }

            /// <SUMMARY>
            /// Gets the name.
            /// </SUMMARY>
            /// <VALUE>The name.</VALUE>
            public string Name
            {
                get { return _name; }
            }

            /// <SUMMARY>
            /// Gets a value indicating whether this <see cref="SprocParameterMapping" /> is in.
            /// </SUMMARY>
            /// <VALUE><c>true</c> if in; otherwise, <c>false</c>.</VALUE>
            public bool IsIn
            {
                get { return _isIn; }
            }

            /// <SUMMARY>
            /// Gets a value indicating whether this <see cref="SprocParameterMapping" /> is out.
            /// </SUMMARY>
            /// <VALUE><c>true</c> if out; otherwise, <c>false</c>.</VALUE>
            public bool IsOut
            {
                get { return _isOut; }
            }

            /// <SUMMARY>
            /// Gets the il generator.
            /// </SUMMARY>
            /// <VALUE>The il generator.</VALUE>
            protected ILGeneratorExtender IlGenerator
            {
                get { return _ilGenerator; }
            }

            /// <SUMMARY>
            /// Stores the value in the stack to the variable
            /// </SUMMARY>
            public abstract void StoreIn();

            /// <SUMMARY>
            /// Stacks the out.
            /// </SUMMARY>
            public abstract void StackOut();
        }

        /// <SUMMARY>
        /// Defines a simple normal parameter
        /// </SUMMARY>
        private class SprocParameterMappingParameter : SprocParameterMapping
        {
            /// <SUMMARY>
            /// The parameter index
            /// </SUMMARY>
            private readonly int _parameterIndex;
            
            /// <SUMMARY>
            /// Initializes a new instance of the <see cref="SprocParameterMappingParameter" /> class.
            /// </SUMMARY>
            /// <PARAM name="ilGenerator">The il generator.</PARAM>
            /// <PARAM name="name">The name.</PARAM>
            /// <PARAM name="type">The type.</PARAM>
            /// <PARAM name="isIn">if set to <c>true</c> [is in].</PARAM>
            /// <PARAM name="isOut">if set to <c>true</c> [is out].</PARAM>
            /// <PARAM name="parameterIndex">Index of the parameter.</PARAM>
            public SprocParameterMappingParameter(ILGeneratorExtender ilGenerator, string name, Type type, bool isIn, bool isOut, int parameterIndex)
                : base(ilGenerator, name, type, isIn, isOut)
            {
                _parameterIndex = parameterIndex;
            }

            /// <SUMMARY>
            /// Stores the value in the stack to the variable
            /// </SUMMARY>
            public override void StoreIn()
            {
                if (IsOut)
                {
                    // an out argument is stored through its reference
                    LocalBuilder valueVar = IlGenerator.DefineVariable(Type);
                    IlGenerator
                        .StoreStackInVariable(valueVar)
                        .StackMethodParameter(_parameterIndex)
                        .StackVariable(valueVar)
                        .StoreStackInReference(Type);
                    return;
                }
                IlGenerator.StoreStackInMethodParameter(_parameterIndex);
            }

            /// <SUMMARY>
            /// Stacks the out.
            /// </SUMMARY>
            public override void StackOut()
            {
                IlGenerator.StackMethodParameter(_parameterIndex);
                if (IsOut)
                {
                    IlGenerator.StackReferencedValue(Type);
                }
            }
        }

        /// <SUMMARY>
        /// Defines a return parameter
        /// </SUMMARY>
        private class SprocParameterMappingReturn : SprocParameterMapping
        {
            /// <SUMMARY>
            /// The variable used in the return parameter
            /// </SUMMARY>
            private readonly LocalBuilder _returnVar;
            
            /// <SUMMARY>
            /// Initializes a new instance of the <see cref="SprocParameterMappingReturn" /> class.
            /// </SUMMARY>
            /// <PARAM name="ilGenerator">The il generator.</PARAM>
            /// <PARAM name="type">The type.</PARAM>
            public SprocParameterMappingReturn(ILGeneratorExtender ilGenerator, Type type)
                : base(ilGenerator, "#return#", type, false, true)
            {
                _returnVar = ilGenerator.DefineVariable(type);
            }

            /// <SUMMARY>
            /// Stores the value in the stack to the variable
            /// </SUMMARY>
            public override void StoreIn()
            {
                IlGenerator.StoreStackInVariable(_returnVar);
            }

            /// <SUMMARY>
            /// Stacks the out.
            /// </SUMMARY>
            public override void StackOut()
            {
                IlGenerator.StackVariable(_returnVar);
            }

            /// <SUMMARY>
            /// Returns this instance.
            /// </SUMMARY>
            public void Returns() {
                StackOut();
                IlGenerator.ReturnStack();
            }
        }
    }
}
