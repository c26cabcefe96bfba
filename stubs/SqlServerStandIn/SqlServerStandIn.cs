// A stand-in for SQL Server, for the tests and the example: no SQL Server can run on this machine. It listens on
// the loopback address and speaks just the part of TDS 7.4 that System.Data.SqlClient uses for the emitted data
// access components: PRELOGIN (no encryption), LOGIN7, the transaction manager requests of a TransactionScope, and
// RPC requests, whose stored procedures are handlers registered by name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TypeBuilderFx.Stubs {
    public class SqlServerStandIn : IDisposable {

        private const byte RPC = 0x03, TABULAR_RESULT = 0x04, TRANSACTION_MANAGER = 0x0E, LOGIN7 = 0x10, PRELOGIN = 0x12;
        private const ushort BEGIN_TRANSACTION = 5, COMMIT_TRANSACTION = 7, ROLLBACK_TRANSACTION = 8;
        private const ushort DONE_ERROR = 0x02, DONE_COUNT = 0x10;
        private const int PACKET_SIZE = 4096;

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly IDictionary<Type, byte> FIXED_SIZE_TYPE_DICTIONARY = new Dictionary<Type, byte> {
            { typeof(bool), 0x68 }, { typeof(byte), 0x26 }, { typeof(short), 0x26 }, { typeof(int), 0x26 }, { typeof(long), 0x26 },
            { typeof(float), 0x6D }, { typeof(double), 0x6D }, { typeof(Guid), 0x24 }
        };

        private readonly TcpListener _listener;
        private readonly IDictionary<string, Func<IDictionary<string, object>, DataTable>> _procedureDictionary =
            new Dictionary<string, Func<IDictionary<string, object>, DataTable>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<TcpClient> _clientList = new List<TcpClient>();
        private readonly List<string> _log = new List<string>();
        private long _transactionCount;

        /// <summary>
        /// A stand-in on the given loopback port, or on a free one when none is given.
        /// </summary>
        public SqlServerStandIn(int port = 0) {
            this._listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)this._listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Registers a stored procedure: it gets the parameters by name (a NULL as DBNull) and returns its result set,
        /// or null for none.
        /// </summary>
        public void Register(string name, Func<IDictionary<string, object>, DataTable> procedure) {
            lock (this._procedureDictionary) {
                this._procedureDictionary[name] = procedure;
            }
        }

        /// <summary>
        /// Hands back and forgets what the server did since the last call: "begin", "commit", "rollback", "exec NAME".
        /// </summary>
        public string[] TakeLog() {
            lock (this._log) {
                var log = this._log.ToArray();
                this._log.Clear();
                return log;
            }
        }

        public void Start() {
            this._listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public void Stop() {
            this._listener.Stop();
            lock (this._clientList) {
                this._clientList.ForEach(client => client.Close());
            }
        }

        public void Dispose() {
            this.Stop();
        }

        private void Accept() {
            try {
                while (true) {
                    var client = this._listener.AcceptTcpClient();
                    lock (this._clientList) {
                        this._clientList.Add(client);
                    }
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            } catch (SocketException) {
                // stopped
            }
        }

        private void Serve(TcpClient client) {
            try {
                var stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = SqlServerStandIn.ReadMessage(stream, out type)) != null) {
                    var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    var response = new MemoryStream();
                    var writer = new BinaryWriter(response, Encoding.Unicode);
                    switch (type) {
                        case PRELOGIN:
                            // VERSION 16.0 and ENCRYPTION: not supported; offsets and lengths are big-endian
                            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                            break;
                        case LOGIN7:
                            // Any LOGIN7 is answered as a successful login without reading the
                            // user name or password. SQL Server checks them and answers a failed
                            // login with an error.
                            SqlServerStandIn.WriteEnvironmentChange(writer, 7, COLLATION, new byte[0]);
                            SqlServerStandIn.WriteToken(writer, 0xAD, token => {
                                token.Write((byte)1);
                                token.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                                SqlServerStandIn.WriteByteLengthText(token, "SqlServerStandIn");
                                token.Write(new byte[] { 16, 0, 0, 0 });
                            });
                            SqlServerStandIn.WriteDone(writer, 0xFD, 0, 0);
                            break;
                        case TRANSACTION_MANAGER:
                            this.ExecuteTransactionRequest(reader, writer);
                            break;
                        case RPC:
                            this.ExecuteProcedure(reader, writer);
                            break;
                        default:
                            throw new NotSupportedException("TDS message type " + type);
                    }
                    SqlServerStandIn.WriteMessage(stream, response.ToArray());
                }
            } catch (Exception) {
                // stopped, or a request that this stand-in doesn't handle: the connection is closed
            } finally {
                client.Close();
            }
        }

        /// <summary>
        /// No transaction state is kept. Begin only hands out a new descriptor, and rollback leaves
        /// whatever the handlers changed, whereas SQL Server discards a rolled-back transaction's
        /// changes.
        /// </summary>
        private void ExecuteTransactionRequest(BinaryReader reader, BinaryWriter writer) {
            var descriptor = SqlServerStandIn.ReadAllHeaders(reader);
            switch (reader.ReadUInt16()) {
                case BEGIN_TRANSACTION:
                    this.AddToLog("begin");
                    var newDescriptor = BitConverter.GetBytes(Interlocked.Increment(ref this._transactionCount));
                    SqlServerStandIn.WriteEnvironmentChange(writer, 8, newDescriptor, new byte[0]);
                    break;
                case COMMIT_TRANSACTION:
                    this.AddToLog("commit");
                    SqlServerStandIn.WriteEnvironmentChange(writer, 9, new byte[0], descriptor);
                    break;
                case ROLLBACK_TRANSACTION:
                    this.AddToLog("rollback");
                    SqlServerStandIn.WriteEnvironmentChange(writer, 10, new byte[0], descriptor);
                    break;
                default:
                    throw new NotSupportedException("Transaction manager request");
            }
            SqlServerStandIn.WriteDone(writer, 0xFD, 0, 0);
        }

        private void ExecuteProcedure(BinaryReader reader, BinaryWriter writer) {
            SqlServerStandIn.ReadAllHeaders(reader);
            var name = new string(reader.ReadChars(reader.ReadUInt16()));
            reader.ReadUInt16(); // option flags
            var parameterDictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                var parameterName = new string(reader.ReadChars(reader.ReadByte()));
                // Parameter status flags are skipped, so an output parameter never gets a value
                // back. SQL Server returns output parameter values after the call.
                reader.ReadByte(); // status flags
                parameterDictionary[parameterName] = SqlServerStandIn.ReadValue(reader);
            }
            this.AddToLog("exec " + name);

            Func<IDictionary<string, object>, DataTable> procedure;
            lock (this._procedureDictionary) {
                this._procedureDictionary.TryGetValue(name, out procedure);
            }
            if (procedure == null) {
                SqlServerStandIn.WriteToken(writer, 0xAA, token => {
                    token.Write(2812);
                    token.Write((byte)62);
                    token.Write((byte)16);
                    var text = string.Format("Could not find stored procedure '{0}'.", name);
                    token.Write((ushort)text.Length);
                    token.Write(text.ToCharArray());
                    SqlServerStandIn.WriteByteLengthText(token, "SqlServerStandIn");
                    SqlServerStandIn.WriteByteLengthText(token, "");
                    token.Write(1);
                });
                SqlServerStandIn.WriteDone(writer, 0xFE, DONE_ERROR, 0);
                return;
            }

            // The result is only the handler's table and a DONEPROC. No procedure return status is
            // sent, unlike SQL Server, which sends one after every RPC call.
            var table = procedure(parameterDictionary);
            if (table != null) {
                SqlServerStandIn.WriteTable(writer, table);
            }
            SqlServerStandIn.WriteDone(writer, 0xFE, table == null ? (ushort)0 : DONE_COUNT, table == null ? 0 : table.Rows.Count);
        }

        private void AddToLog(string entry) {
            lock (this._log) {
                this._log.Add(entry);
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type) {
            var message = new MemoryStream();
            var header = new byte[8];
            do {
                if (stream.ReadAtLeast(header, header.Length, false) < header.Length) {
                    type = 0;
                    return null;
                }
                var payload = new byte[((header[2] << 8) | header[3]) - header.Length];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void WriteMessage(Stream stream, byte[] message) {
            var packetId = 1;
            for (var offset = 0; offset < message.Length; offset += PACKET_SIZE - 8) {
                var length = Math.Min(PACKET_SIZE - 8, message.Length - offset);
                var isLast = offset + length == message.Length;
                stream.Write(new byte[] { TABULAR_RESULT, (byte)(isLast ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packetId++, 0 });
                stream.Write(message, offset, length);
            }
        }

        /// <summary>
        /// Skips the ALL_HEADERS of a request, and returns its transaction descriptor.
        /// </summary>
        private static byte[] ReadAllHeaders(BinaryReader reader) {
            var totalLength = reader.ReadInt32();
            byte[] descriptor = null;
            while (reader.BaseStream.Position < totalLength) {
                var headerEnd = reader.BaseStream.Position + reader.ReadInt32();
                if (reader.ReadUInt16() == 2) {
                    descriptor = reader.ReadBytes(8);
                }
                reader.BaseStream.Position = headerEnd;
            }
            return descriptor;
        }

        private static object ReadValue(BinaryReader reader) {
            var type = reader.ReadByte();
            if (type == 0xE7) {
                // NVARCHAR: maximum length, collation, then the value's length in bytes (0xFFFF for NULL)
                reader.ReadBytes(2 + COLLATION.Length);
                var textLength = reader.ReadUInt16();
                return textLength == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(textLength));
            }

            reader.ReadByte(); // maximum length
            byte precision = 0, scale = 0;
            if (type == 0x6A || type == 0x6C) {
                precision = reader.ReadByte();
                scale = reader.ReadByte();
            }
            var data = reader.ReadBytes(reader.ReadByte());
            if (data.Length == 0) {
                return DBNull.Value;
            }
            switch (type) {
                case 0x68:
                    return data[0] != 0;
                case 0x26:
                    return data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data) : data.Length == 4 ? BitConverter.ToInt32(data) : (object)BitConverter.ToInt64(data);
                case 0x6D:
                    return data.Length == 4 ? BitConverter.ToSingle(data) : (object)BitConverter.ToDouble(data);
                case 0x24:
                    return new Guid(data);
                case 0x6F:
                    return new SqlDateTime(BitConverter.ToInt32(data, 0), BitConverter.ToInt32(data, 4)).Value;
                case 0x6A:
                case 0x6C:
                    var magnitude = data.Skip(1).Concat(new byte[16]).Take(16).ToArray();
                    var magnitudeList = Enumerable.Range(0, 4).Select(index => BitConverter.ToInt32(magnitude, 4 * index)).ToArray();
                    return new SqlDecimal(precision, scale, data[0] == 1, magnitudeList).Value;
                default:
                    throw new NotSupportedException("TDS type " + type);
            }
        }

        private static void WriteTable(BinaryWriter writer, DataTable table) {
            var columnList = table.Columns.Cast<DataColumn>().ToArray();
            var rowList = table.Rows.Cast<DataRow>().ToArray();
            // a decimal column's scale is the largest scale of its values
            var scaleList = columnList.Select(column => rowList.Select(row => row[column]).OfType<decimal>()
                .Select(value => (int)value.Scale).DefaultIfEmpty(0).Max()).ToArray();

            writer.Write((byte)0x81);
            writer.Write((ushort)columnList.Length);
            for (var index = 0; index != columnList.Length; index++) {
                var type = columnList[index].DataType;
                writer.Write(0); // user type
                writer.Write((ushort)0x0001); // nullable
                if (type == typeof(string)) {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)8000);
                    writer.Write(COLLATION);
                } else if (type == typeof(DateTime)) {
                    writer.Write(new byte[] { 0x2A, 7 });
                } else if (type == typeof(decimal)) {
                    writer.Write(new byte[] { 0x6A, 17, 38, (byte)scaleList[index] });
                } else {
                    writer.Write(FIXED_SIZE_TYPE_DICTIONARY[type]);
                    writer.Write((byte)SqlServerStandIn.GetBytes(Activator.CreateInstance(type), 0).Length);
                }
                SqlServerStandIn.WriteByteLengthText(writer, columnList[index].ColumnName);
            }

            foreach (var row in rowList) {
                writer.Write((byte)0xD1);
                for (var index = 0; index != columnList.Length; index++) {
                    var isNull = row.IsNull(index);
                    var data = isNull ? new byte[0] : SqlServerStandIn.GetBytes(row[index], scaleList[index]);
                    if (columnList[index].DataType == typeof(string)) {
                        writer.Write(isNull ? (ushort)0xFFFF : (ushort)data.Length);
                    } else {
                        writer.Write((byte)data.Length);
                    }
                    writer.Write(data);
                }
            }
        }

        private static byte[] GetBytes(object value, int scale) {
            switch (value) {
                case string text:
                    return Encoding.Unicode.GetBytes(text);
                case bool flag:
                    return new[] { flag ? (byte)1 : (byte)0 };
                case byte number:
                    return new[] { number };
                case short number:
                    return BitConverter.GetBytes(number);
                case int number:
                    return BitConverter.GetBytes(number);
                case long number:
                    return BitConverter.GetBytes(number);
                case float number:
                    return BitConverter.GetBytes(number);
                case double number:
                    return BitConverter.GetBytes(number);
                case Guid guid:
                    return guid.ToByteArray();
                case DateTime time:
                    // DATETIME2(7): 5 bytes of 100ns units since midnight, then 3 bytes of days since 0001-01-01
                    return BitConverter.GetBytes(time.TimeOfDay.Ticks).Take(5)
                        .Concat(BitConverter.GetBytes(time.Date.Ticks / TimeSpan.TicksPerDay).Take(3)).ToArray();
                case decimal number:
                    var sqlDecimal = SqlDecimal.ConvertToPrecScale(new SqlDecimal(number), 38, scale);
                    return new[] { sqlDecimal.IsPositive ? (byte)1 : (byte)0 }.Concat(sqlDecimal.Data.SelectMany(BitConverter.GetBytes)).ToArray();
                default:
                    throw new NotSupportedException("Column type " + value.GetType());
            }
        }

        private static void WriteEnvironmentChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue) {
            SqlServerStandIn.WriteToken(writer, 0xE3, token => {
                token.Write(type);
                token.Write((byte)newValue.Length);
                token.Write(newValue);
                token.Write((byte)oldValue.Length);
                token.Write(oldValue);
            });
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long rowCount) {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0); // current command
            writer.Write(rowCount);
        }

        private static void WriteToken(BinaryWriter writer, byte token, Action<BinaryWriter> writeBody) {
            var body = new MemoryStream();
            writeBody(new BinaryWriter(body, Encoding.Unicode));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void WriteByteLengthText(BinaryWriter writer, string text) {
            writer.Write((byte)text.Length);
            writer.Write(text.ToCharArray());
        }
    }
}
