/*
 * Tests of SqlDacEmitter against the server that SqlServerFixture starts. Each procedure on that
 * server is a handler registered by name; the handler receives the call's parameters and returns a
 * DataTable, or null. Each interface method calls the procedure with its own name, passing every
 * argument as "@" plus the argument name. The result is mapped onto the return type or onto an out
 * parameter. The server's log of begin, exec, commit and rollback entries lets the tests check how
 * each connection mode runs its calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using TypeBuilderFx.Core.Emitters;
using TypeBuilderFx.Stubs;
using Xunit;

namespace TypeBuilderFx.Tests {
    /// <summary>
    /// The property names and types match the columns of the _customers table that the procedures
    /// return, so GetCustomer can fill every property.
    /// </summary>
    public class Customer {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Balance { get; set; }
        public DateTime Created { get; set; }
        public Guid Key { get; set; }
        public bool Active { get; set; }
        public int? Age { get; set; }
    }

    /// <summary>
    /// Each method name matches a procedure registered in the test constructor or in a test, and
    /// its parameter names become the "@" parameters the handlers read.
    /// </summary>
    public interface ICustomerDac {
        void AddCustomer(int id, string name, decimal balance, DateTime created, Guid key, bool active, int? age);
        string GetName(int id);
        decimal GetBalance(int id);
        DateTime GetCreated(int id);
        Guid GetKey(int id);
        bool GetActive(int id);
        int? GetAge(int id);
        Customer GetCustomer(int id);
        List<Customer> ListCustomers();
        IList<string> ListNames();
        Customer[] ListCustomerArray();
        /// <summary>
        /// The out parameter receives the result; in FindCustomer it stands first, ahead of the
        /// input argument.
        /// </summary>
        void CountCustomers(string name, out int count);
        void FindCustomer(out Customer customer, int id);
    }

    public interface IMissingProcedureDac {
        void Missing();
    }

    /// <summary>
    /// This interface combines an out parameter with a return value, which GetFactory refuses with
    /// NotSupportedException.
    /// </summary>
    public interface IOutAndReturnDac {
        int Count(out int count);
    }

    /// <summary>
    /// Uri has no parameterless constructor, and GetFactory refuses this interface with
    /// ApplicationException.
    /// </summary>
    public interface INoDefaultConstructorDac {
        Uri GetAddress();
    }

    public class DacBase {
        public DacBase() : this("default") {
        }

        /// <summary>
        /// Tag records which constructor ran: "default" comes from the parameterless constructor,
        /// anything else from a Build argument.
        /// </summary>
        public DacBase(string tag) {
            this.Tag = tag;
        }

        public string Tag { get; private set; }
    }

    /// <summary>
    /// The SQL Server stand-in, and the configuration file naming it as the connection string "Customers".
    /// </summary>
    public class SqlServerFixture : IDisposable {
        public SqlServerFixture() {
            this.Server = new SqlServerStandIn();
            this.Server.Start();
            this.ConnectionString = string.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=stand-in;Encrypt=false", this.Server.Port);
            // The configuration file names the server's connection string "Customers", and setting
            // APP_CONFIG_FILE points configuration lookups at that file, so the
            // connection-string-name mode can find it.
            var configurationPath = Path.Combine(AppContext.BaseDirectory, "SqlDacEmitterTests.config");
            File.WriteAllText(configurationPath, string.Format(
                "<configuration><connectionStrings><add name=\"Customers\" connectionString=\"{0}\" /></connectionStrings></configuration>", this.ConnectionString));
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configurationPath);
        }

        public SqlServerStandIn Server { get; private set; }

        public string ConnectionString { get; private set; }

        public void Dispose() {
            this.Server.Stop();
        }
    }

    /// <summary>
    /// xUnit shares one SqlServerFixture across the class, but builds a new test instance for each
    /// test, so _customers and the registrations are made fresh every time.
    /// </summary>
    public class SqlDacEmitterTests : IClassFixture<SqlServerFixture> {

        private static readonly DateTime CREATED = new DateTime(2024, 1, 2, 3, 4, 5);
        private static readonly Guid KEY = Guid.NewGuid();

        private readonly SqlServerFixture _fixture;
        private readonly DataTable _customers = new DataTable();

        public SqlDacEmitterTests(SqlServerFixture fixture) {
            this._fixture = fixture;
            this._customers.Columns.Add("Id", typeof(int));
            this._customers.Columns.Add("Name", typeof(string));
            this._customers.Columns.Add("Balance", typeof(decimal));
            this._customers.Columns.Add("Created", typeof(DateTime));
            this._customers.Columns.Add("Key", typeof(Guid));
            this._customers.Columns.Add("Active", typeof(bool));
            this._customers.Columns.Add("Age", typeof(int));
            this._customers.Rows.Add(1, "Ann", 12.5m, CREATED, KEY, true, DBNull.Value);
            // Ann has a DBNull Age and Bob has 40, which covers mapping both null and a value onto
            // int?.
            this._customers.Rows.Add(2, "Bob", -3m, CREATED, Guid.Empty, false, 40);
            // Each of GetName through GetAge returns only its own column, so a simple return type
            // reads the first column of the first row.
            foreach (var column in new[] { "Name", "Balance", "Created", "Key", "Active", "Age" }) {
                this.RegisterSelect("Get" + column, column);
            }
            this.RegisterSelect("GetCustomer");
            this.RegisterSelect("ListCustomers");
            this.RegisterSelect("ListNames", "Name");
            this.RegisterSelect("ListCustomerArray");
            this.RegisterSelect("FindCustomer");
            // Emptying the log here means each test's log assertions see only the calls that test
            // makes.
            this._fixture.Server.TakeLog();
        }

        private void RegisterSelect(string procedure, params string[] columnList) {
            this._fixture.Server.Register(procedure, parameterDictionary => {
                object id;
                var filter = parameterDictionary.TryGetValue("@id", out id) ? "Id = " + id : "";
                var view = new DataView(this._customers, filter, "Id", DataViewRowState.CurrentRows);
                return columnList.Length == 0 ? view.ToTable() : view.ToTable(false, columnList);
            });
        }

        [Fact]
        public void CallsTheProcedureOfTheMethodNameWithItsArgumentsInATransaction() {
            IDictionary<string, object> received = null;
            this._fixture.Server.Register("AddCustomer", parameterDictionary => {
                received = parameterDictionary;
                // AddCustomer returns void, so its handler returns no table.
                return null;
            });

            var dac = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac>("Customers").Build();
            dac.AddCustomer(3, "Cy", 7.25m, CREATED, KEY, true, null);

            // The null int? argument reaches the procedure as DBNull.Value.
            Assert.Equal(new object[] { 3, "Cy", 7.25m, CREATED, KEY, true, DBNull.Value },
                new[] { "@id", "@name", "@balance", "@created", "@key", "@active", "@age" }.Select(name => received[name]));
            // In the connection-string-name mode, the call is wrapped in a transaction that
            // commits after the procedure runs.
            Assert.Equal(new[] { "begin", "exec AddCustomer", "commit" }, this._fixture.Server.TakeLog());
        }

        [Fact]
        public void RefusesAConnectionStringThatIsNotInTheConfiguration() {
            var factory = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac>("Unknown");

            // The failure comes from Build, not GetFactory, and is wrapped in
            // TypeInitializationException, so the lookup of the name runs in the emitted type's
            // static initializer.
            var exception = Assert.Throws<TypeInitializationException>(() => factory.Build());
            Assert.IsType<ApplicationException>(exception.InnerException);
            Assert.Equal("Connection string 'Unknown' isn't defined in configuration", exception.InnerException.Message);
        }

        [Fact]
        public void RunsOnTheGivenConnectionOpeningItWhenClosed() {
            using (var connection = new SqlConnection(this._fixture.ConnectionString)) {
                var dac = SqlDacEmitter.GetFactoryUsingSqlConnection<ICustomerDac>().Build(connection);

                Assert.Equal("Bob", dac.GetName(2));
                // The connection was closed when it was given, and the first call leaves it open.
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal("Ann", dac.GetName(1));
            }
            // The log shows the first call inside begin and commit, and the second call with no
            // transaction entries.
            Assert.Equal(new[] { "begin", "exec GetName", "commit", "exec GetName" }, this._fixture.Server.TakeLog());
            // Build with a null connection throws ArgumentNullException naming "connection".
            Assert.Throws<ArgumentNullException>("connection", () => SqlDacEmitter.GetFactoryUsingSqlConnection<ICustomerDac>().Build(null));
        }

        [Fact]
        public void DerivesFromTheBaseClassAndHandsOnItsConstructorArgument() {
            using (var connection = new SqlConnection(this._fixture.ConnectionString)) {
                var fromName = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac, DacBase>("Customers").Build();
                var fromNameWithArgument = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac, DacBase, string>("Customers").Build("named");
                var fromConnection = SqlDacEmitter.GetFactoryUsingSqlConnection<ICustomerDac, DacBase>().Build(connection);
                var fromConnectionWithArgument = SqlDacEmitter.GetFactoryUsingSqlConnection<ICustomerDac, DacBase, string>().Build(connection, "connected");

                // Factories given only a base type run the parameterless constructor. The extra
                // Build argument goes to DacBase(string), and with a given connection it follows
                // the connection.
                Assert.Equal("default", ((DacBase)fromName).Tag);
                Assert.Equal("named", ((DacBase)fromNameWithArgument).Tag);
                Assert.Equal("default", ((DacBase)fromConnection).Tag);
                Assert.Equal("connected", ((DacBase)fromConnectionWithArgument).Tag);
                Assert.Equal("Ann", fromNameWithArgument.GetName(1));
                Assert.Equal("Bob", fromConnectionWithArgument.GetName(2));
            }
        }

        [Fact]
        public void MapsTheFirstColumnOfTheFirstRowOntoASimpleType() {
            var dac = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac>("Customers").Build();

            Assert.Equal("Ann", dac.GetName(1));
            Assert.Equal(12.5m, dac.GetBalance(1));
            Assert.Equal(CREATED, dac.GetCreated(1));
            Assert.Equal(KEY, dac.GetKey(1));
            Assert.True(dac.GetActive(1));
            // A DBNull column gives a null int?; for id 9 there is no row, so string gives null
            // and decimal gives its default 0.
            Assert.Null(dac.GetAge(1));
            Assert.Equal(40, dac.GetAge(2));
            Assert.Null(dac.GetName(9));
            Assert.Equal(0m, dac.GetBalance(9));
        }

        [Fact]
        public void MapsRowsOntoClassesAndLists() {
            var dac = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac>("Customers").Build();

            var customer = dac.GetCustomer(1);
            Assert.Equal(new object[] { 1, "Ann", 12.5m, CREATED, KEY, true, null },
                new object[] { customer.Id, customer.Name, customer.Balance, customer.Created, customer.Key, customer.Active, customer.Age });
            // When no row comes back, a class return type gives null.
            Assert.Null(dac.GetCustomer(9));
            // IList<string>, List<Customer> and Customer[] each take one item per row, in the Id
            // order the handler sorts by.
            Assert.Equal(new[] { "Ann", "Bob" }, dac.ListNames());
            Assert.Equal(new[] { 1, 2 }, dac.ListCustomers().Select(item => item.Id));
            Assert.Equal(new int?[] { null, 40 }, dac.ListCustomerArray().Select(item => item.Age));
        }

        [Fact]
        public void MapsTheResultIntoAnOutParameterWhereverItStands() {
            this._fixture.Server.Register("CountCustomers", parameterDictionary => {
                var table = new DataTable();
                table.Columns.Add("Count", typeof(int));
                // The handler counts rows whose Name equals the @name argument; for "Bob" that is
                // 1.
                table.Rows.Add(this._customers.Select("Name = '" + parameterDictionary["@name"] + "'").Length);
                return table;
            });
            var dac = SqlDacEmitter.GetFactoryUsingConnectionString<ICustomerDac>("Customers").Build();
            int count;
            Customer customer;

            dac.CountCustomers("Bob", out count);
            dac.FindCustomer(out customer, 2);

            Assert.Equal(1, count);
            Assert.Equal("Bob", customer.Name);
        }

        [Fact]
        public void RefusesAnOutParameterBesideAReturnValueAndAClassWithoutDefaultConstructor() {
            // Both interfaces are refused by GetFactory itself, before any Build or call.
            Assert.Throws<NotSupportedException>(() => SqlDacEmitter.GetFactoryUsingConnectionString<IOutAndReturnDac>("Customers"));
            Assert.Throws<ApplicationException>(() => SqlDacEmitter.GetFactoryUsingConnectionString<INoDefaultConstructorDac>("Customers"));
        }

        [Fact]
        public void RollsBackWhenTheProcedureIsUnknown() {
            var dac = SqlDacEmitter.GetFactoryUsingConnectionString<IMissingProcedureDac>("Customers").Build();

            var exception = Assert.Throws<SqlException>(() => dac.Missing());
            // The server reports error 2812 with this message, and the log shows a rollback in
            // place of the commit.
            Assert.Equal(2812, exception.Number);
            Assert.Equal("Could not find stored procedure 'Missing'.", exception.Message);
            Assert.Equal(new[] { "begin", "exec Missing", "rollback" }, this._fixture.Server.TakeLog());
        }
    }
}
