/*
 * Runs both emitters end to end. An IContact from PropertyHolderEmitter is subscribed to
 * PropertyChanged and then has both properties set. A SqlServerStandIn on the port of the
 * "Contacts" connection string then serves three procedures named like IContactDac's methods, all
 * backed by one in-memory DataTable. An IContactDac from SqlDacEmitter calls them, first by
 * connection string name and then on a SqlConnection that Main creates and disposes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using TypeBuilderFx.Core.Emitters;
using TypeBuilderFx.Stubs;

namespace TypeBuilderFx.Example {
    public interface IContact : INotifyPropertyChanged {
        string Name { get; set; }
        string Email { get; set; }
    }

    public class Contact {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public interface IContactDac {
        void AddContact(int id, string name, string email);
        Contact GetContact(int id);
        IList<Contact> ListContacts();
    }

    /// <summary>
    /// Uses both emitters; the SQL Server that the data access component talks to is the stand-in of stubs/.
    /// </summary>
    public static class Program {
        public static int Main() {
            var contact = PropertyHolderEmitter.GetFactory<IContact>().Build();
            contact.PropertyChanged += (sender, e) => Console.WriteLine("PropertyChanged: {0}", e.PropertyName);
            contact.Name = "Ada";
            contact.Email = "ada@example.org";
            Console.WriteLine("Name: {0}, Email: {1}", contact.Name, contact.Email);

            var connectionString = ConfigurationManager.ConnectionStrings["Contacts"].ConnectionString;
            var port = int.Parse(new SqlConnectionStringBuilder(connectionString).DataSource.Split(',')[1]);
            var contactTable = new DataTable();
            contactTable.Columns.Add("Id", typeof(int));
            contactTable.Columns.Add("Name", typeof(string));
            contactTable.Columns.Add("Email", typeof(string));

            // The server listens on the same port the connection string names, so the data access
            // components reach it. Start must run before the first call at 57.
            using (var server = new SqlServerStandIn(port)) {
                server.Register("AddContact", parameters => {
                    contactTable.Rows.Add(parameters["@id"], parameters["@name"], parameters["@email"]);
                    return null;
                });
                // The row filter is built from the @id value, so GetContact(2) filters on "Id =
                // 2". ToTable returns only the matching rows, in a new table.
                server.Register("GetContact", parameters => new DataView(contactTable, "Id = " + parameters["@id"], "", DataViewRowState.CurrentRows).ToTable());
                // Copy returns a separate table holding the same rows, so the result set is not
                // contactTable itself.
                server.Register("ListContacts", parameters => contactTable.Copy());
                server.Start();

                var dac = SqlDacEmitter.GetFactoryUsingConnectionString<IContactDac>("Contacts").Build();
                dac.AddContact(1, "Ada", "ada@example.org");
                dac.AddContact(2, "Alan", "alan@example.org");
                var found = dac.GetContact(2);
                Console.WriteLine("GetContact(2): {0} <{1}>", found.Name, found.Email);
                foreach (var listed in dac.ListContacts()) {
                    Console.WriteLine("ListContacts: {0} {1}", listed.Id, listed.Name);
                }

                using (var connection = new SqlConnection(connectionString)) {
                    // This factory's Build takes the connection, whose lifetime stays with this
                    // using block. GetContact(1) still finds Ada because every handler works on
                    // the same contactTable.
                    var connectedDac = SqlDacEmitter.GetFactoryUsingSqlConnection<IContactDac>().Build(connection);
                    Console.WriteLine("GetContact(1) on a given connection: {0}", connectedDac.GetContact(1).Name);
                }
            }
            return 0;
        }
    }
}
