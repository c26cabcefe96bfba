using System;
using System.Transactions;

namespace TypeBuilderFx.Core.Emitters
{
    /// <SUMMARY>
    /// Defines the options of the <see cref="SqlDacEmitter" />
    /// </SUMMARY>
    public class SqlDacOptions : TypeEmitterOptions
    {
        /// <SUMMARY>
        /// Gets or sets where the component gets its connection from.
        /// </SUMMARY>
        public ConnectionMode ConnectionMode { get; set; }

        /// <SUMMARY>
        /// Gets or sets the name of the connection string, with <see cref="ConnectionMode.ConnectionStringName" />.
        /// </SUMMARY>
        public string ConnectionStringName { get; set; }

        /// <SUMMARY>
        /// Gets or sets the isolation level of the transaction scope of each call.
        /// </SUMMARY>
        public IsolationLevel IsolationLevel { get; set; } = IsolationLevel.Serializable;

        /// <SUMMARY>
        /// Gets or sets the timeout of the transaction scope of each call.
        /// </SUMMARY>
        public TimeSpan TransactionTimeout { get; set; } = TransactionManager.DefaultTimeout;

        /// <SUMMARY>
        /// Gets or sets how the transaction scope of each call joins an ambient transaction.
        /// </SUMMARY>
        public TransactionScopeOption TransactionScopeOption { get; set; } = TransactionScopeOption.Required;
    }
}
