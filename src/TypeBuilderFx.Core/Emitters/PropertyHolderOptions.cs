namespace TypeBuilderFx.Core.Emitters {
    /// <summary>
    /// The options of the <see cref="PropertyHolderEmitter" />.
    /// </summary>
    public class PropertyHolderOptions : TypeEmitterOptions {
    }
}
