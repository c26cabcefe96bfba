namespace TypeBuilderFx.Core.Emitters
{
    /// <SUMMARY>
    /// Defines where the emitted data access component gets its connection from
    /// </SUMMARY>
    public enum ConnectionMode
    {
        /// <SUMMARY>
        /// A new connection, for each call, from the named connection string of the configuration file
        /// </SUMMARY>
        ConnectionStringName,

        /// <SUMMARY>
        /// The connection given to the component's constructor, opened when it is closed
        /// </SUMMARY>
        ValidConnection
    }
}
