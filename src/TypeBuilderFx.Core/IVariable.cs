using System;

namespace TypeBuilderFx.Core {
    /// <summary>
    /// A storage place of emitted code: a local variable, an argument, a return value.
    /// </summary>
    public interface IVariable {
        Type Type { get; }

        /// <summary>
        /// Stores the stacked value in the variable.
        /// </summary>
        void StoreIn();

        /// <summary>
        /// Stacks the value of the variable.
        /// </summary>
        void StackOut();
    }
}
