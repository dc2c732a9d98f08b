// A stand-in for SQL Server, the database host of the IntelliTrax job data, which cannot be had here.
// It speaks enough of the TDS protocol on a loopback port for System.Data.SqlClient to log in, run SQL
// batches and sp_executesql calls and begin, commit and roll back transactions, and hands every statement
// on to SQLite (Microsoft.Data.Sqlite) in a database file. Of T-SQL it maps only an INT IDENTITY(1,1)
// PRIMARY KEY column and SCOPE_IDENTITY(). It checks no sign-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>
	/// Listens on a loopback port and serves each client connection with its own SQLite connection.
	/// </summary>
	public class SqlServer : IDisposable
	{
		private static readonly Regex s_identity = new Regex(@"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);
		private static readonly Regex s_scopeIdentity = new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase);

		private TcpListener m_listener;
		private string m_connectString;

		/// <summary>
		/// Open the database file, run the scripts on it and start listening.
		/// </summary>
		/// <param name="port">The loopback port, or 0 for a free one.</param>
		/// <param name="databaseFile">The SQLite database file.</param>
		/// <param name="scripts">SQL scripts to run once, in order.</param>
		public SqlServer(int port, string databaseFile, params string[] scripts)
		{
			m_connectString = "Data Source=" + databaseFile;
			using (SqliteConnection db = new SqliteConnection(m_connectString))
			{
				db.Open();
				foreach (string script in scripts)
				{
					foreach (string statement in Split(File.ReadAllText(script)))
					{
						using (SqliteCommand command = new SqliteCommand(Translate(statement), db))
						{
							command.ExecuteNonQuery();
						}
					}
				}
			}
			m_listener = new TcpListener(IPAddress.Loopback, port);
			m_listener.Start();
			Thread thread = new Thread(Accept);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// The port it listens on.
		/// </summary>
		public int Port
		{
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Usage: SqlServer port database-file [script ...]
		/// </summary>
		public static void Main(string[] args)
		{
			string[] scripts = new string[args.Length - 2];
			Array.Copy(args, 2, scripts, 0, scripts.Length);
			new SqlServer(int.Parse(args[0]), args[1], scripts);
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", args[0], args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					Thread thread = new Thread(new Session(m_listener.AcceptTcpClient(), m_connectString).Run);
					thread.IsBackground = true;
					thread.Start();
				}
			}
			catch (Exception)
			{
				// stopped, also when Dispose comes before the next accept
			}
		}

		/// <summary>
		/// Stop listening.
		/// </summary>
		public void Dispose()
		{
			m_listener.Stop();
		}

		/// <summary>
		/// Map the T-SQL that SQLite lacks.
		/// </summary>
		internal static string Translate(string sql)
		{
			return s_scopeIdentity.Replace(s_identity.Replace(sql, "INTEGER PRIMARY KEY"), "last_insert_rowid()");
		}

		/// <summary>
		/// Split a batch into its statements, at each semicolon outside a string.
		/// </summary>
		internal static List<string> Split(string sql)
		{
			List<string> statements = new List<string>();
			bool quoted = false;
			int start = 0;
			for (int i = 0; i <= sql.Length; i++)
			{
				if (i < sql.Length && sql[i] == '\'')
				{
					quoted = !quoted;
				}
				else if (i == sql.Length || (sql[i] == ';' && !quoted))
				{
					string statement = sql.Substring(start, i - start).Trim();
					if (statement.Length > 0)
					{
						statements.Add(statement);
					}
					start = i + 1;
				}
			}
			return statements;
		}
	}

	/// <summary>
	/// One client connection: reads its TDS messages and writes the replies.
	/// </summary>
	internal class Session
	{
		// The collation of every string: LCID 0x0409, sort id 52.
		private static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly Regex s_precision = new Regex(@"\((\d+)\s*,\s*(\d+)\)");

		private TcpClient m_client;
		private NetworkStream m_stream;
		private SqliteConnection m_db;
		private MemoryStream m_reply = new MemoryStream();
		private BinaryWriter m_out;
		private byte[] m_in;
		private int m_pos;
		private long m_transactionID;
		private Dictionary<string, byte[]> m_decimalTypes = new Dictionary<string, byte[]>();

		public Session(TcpClient client, string connectString)
		{
			m_client = client;
			m_client.NoDelay = true;
			m_stream = client.GetStream();
			m_db = new SqliteConnection(connectString);
			m_out = new BinaryWriter(m_reply);
		}

		public void Run()
		{
			try
			{
				m_db.Open();
				byte type;
				while ((m_in = ReadMessage(out type)) != null)
				{
					m_pos = 0;
					switch (type)
					{
						case 0x12:
							// PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT and MARS
							m_out.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
								15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
							break;
						case 0x10:
							Login();
							break;
						case 0x01:
							Execute(Encoding.Unicode.GetString(m_in, SkipHeaders(), m_in.Length - m_pos), null, false);
							break;
						case 0x03:
							Rpc();
							break;
						case 0x0E:
							TransactionManager();
							break;
						case 0x06:
							// attention: the command it would cancel has already ended
							Done(0xFD, 0x20, 0, 0);
							break;
						default:
							return;
					}
					Send();
				}
			}
			catch (Exception)
			{
				// the client went away, or sent what this stand-in does not read: drop the connection
			}
			finally
			{
				m_db.Dispose();
				m_client.Close();
			}
		}

		private byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				if (!ReadFully(header))
				{
					type = 0;
					return null;
				}
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFully(body))
				{
					type = 0;
					return null;
				}
				message.Write(body, 0, body.Length);
			}
			while ((header[1] & 0x01) == 0);
			type = header[0];
			return message.ToArray();
		}

		private bool ReadFully(byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n)
			{
				if ((n = m_stream.Read(buffer, read, buffer.Length - read)) == 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Send the reply in packets of at most 4096 bytes.
		/// </summary>
		private void Send()
		{
			byte[] reply = m_reply.ToArray();
			int offset = 0;
			byte packetID = 1;
			do
			{
				int length = Math.Min(reply.Length - offset, 4088);
				bool last = offset + length == reply.Length;
				m_stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, packetID++, 0 }, 0, 8);
				m_stream.Write(reply, offset, length);
				offset += length;
			}
			while (offset < reply.Length);
			m_reply.SetLength(0);
		}

		private void Login()
		{
			MemoryStream ack = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ack);
			w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
			BVarChar(w, "SQL Server stand-in");
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			EnvChange(7, s_collation, new byte[0]);
			Token(0xAD, ack);
			Done(0xFD, 0, 0, 0);
		}

		private int SkipHeaders()
		{
			return m_pos = BitConverter.ToInt32(m_in, 0);
		}

		/// <summary>
		/// Run sp_executesql: the statement, the parameter declarations, then the values.
		/// </summary>
		private void Rpc()
		{
			SkipHeaders();
			int nameLength = ReadUShort();
			bool executeSql = nameLength == 0xFFFF ? ReadUShort() == 10
				: string.Compare(ReadString(nameLength * 2), "sp_executesql", true) == 0;
			m_pos += 2;
			List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
			while (m_pos < m_in.Length)
			{
				string name = ReadString(m_in[m_pos++] * 2);
				m_pos++;
				parameters.Add(new KeyValuePair<string, object>(name, ReadValue()));
			}
			if (!executeSql || parameters.Count < 2)
			{
				Error("Only sp_executesql is supported.");
				Done(0xFE, 0x02, 0, 0);
				return;
			}
			Execute((string)parameters[0].Value, parameters.GetRange(2, parameters.Count - 2), true);
		}

		/// <summary>
		/// Read a parameter value with its TYPE_INFO.
		/// </summary>
		private object ReadValue()
		{
			byte type = m_in[m_pos++];
			int length;
			switch (type)
			{
				case 0x26:
				case 0x68:
				case 0x6D:
					length = m_in[++m_pos];
					m_pos++;
					if (length == 0)
					{
						return DBNull.Value;
					}
					m_pos += length;
					if (type == 0x68)
					{
						return m_in[m_pos - 1] != 0;
					}
					if (type == 0x6D)
					{
						return length == 4 ? BitConverter.ToSingle(m_in, m_pos - 4) : BitConverter.ToDouble(m_in, m_pos - 8);
					}
					byte[] integer = new byte[8];
					Array.Copy(m_in, m_pos - length, integer, 0, length);
					long value = BitConverter.ToInt64(integer, 0);
					return length == 8 ? value : (value << (64 - 8 * length)) >> (64 - 8 * length);
				case 0x6A:
				case 0x6C:
					byte scale = m_in[m_pos + 2];
					m_pos += 3;
					length = m_in[m_pos++];
					if (length == 0)
					{
						return DBNull.Value;
					}
					byte[] magnitude = new byte[17];
					Array.Copy(m_in, m_pos + 1, magnitude, 0, length - 1);
					decimal number = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
						BitConverter.ToInt32(magnitude, 8), m_in[m_pos] == 0, scale);
					m_pos += length;
					return (double)number;
				case 0xE7:
					int maxLength = ReadUShort();
					m_pos += 5;
					if (maxLength != 0xFFFF)
					{
						length = ReadUShort();
						return length == 0xFFFF ? (object)DBNull.Value : ReadString(length);
					}
					if (BitConverter.ToInt64(m_in, m_pos) == -1)
					{
						m_pos += 8;
						return DBNull.Value;
					}
					StringBuilder text = new StringBuilder();
					for (m_pos += 8; (length = BitConverter.ToInt32(m_in, m_pos)) != 0; )
					{
						m_pos += 4;
						text.Append(ReadString(length));
					}
					m_pos += 4;
					return text.ToString();
				default:
					throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported.", type));
			}
		}

		private int ReadUShort()
		{
			m_pos += 2;
			return BitConverter.ToUInt16(m_in, m_pos - 2);
		}

		private string ReadString(int byteCount)
		{
			m_pos += byteCount;
			return Encoding.Unicode.GetString(m_in, m_pos - byteCount, byteCount);
		}

		/// <summary>
		/// Begin (5), commit (7) or roll back (8) the transaction of this connection.
		/// </summary>
		private void TransactionManager()
		{
			SkipHeaders();
			int request = ReadUShort();
			byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++m_transactionID : m_transactionID);
			try
			{
				using (SqliteCommand command = new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", m_db))
				{
					command.ExecuteNonQuery();
				}
			}
			catch (SqliteException e)
			{
				Error(e.Message);
				Done(0xFD, 0x02, 0, 0);
				return;
			}
			if (request == 5)
			{
				EnvChange(8, descriptor, new byte[0]);
			}
			else
			{
				EnvChange(request == 7 ? (byte)9 : (byte)10, new byte[0], descriptor);
			}
			Done(0xFD, 0, 0, 0);
		}

		/// <summary>
		/// Run the statements of a batch one by one; the first that fails ends it with an error.
		/// </summary>
		private void Execute(string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
		{
			byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
			List<string> statements = SqlServer.Split(sql);
			for (int i = 0; i < statements.Count; i++)
			{
				ushort more = (ushort)(rpc || i < statements.Count - 1 ? 0x01 : 0x00);
				try
				{
					using (SqliteCommand command = new SqliteCommand(SqlServer.Translate(statements[i]), m_db))
					{
						if (parameters != null)
						{
							foreach (KeyValuePair<string, object> parameter in parameters)
							{
								command.Parameters.AddWithValue(parameter.Key, parameter.Value);
							}
						}
						using (SqliteDataReader reader = command.ExecuteReader())
						{
							if (reader.FieldCount > 0)
							{
								Done(doneToken, (ushort)(more | 0x10), 0xC1, WriteResult(reader));
							}
							else
							{
								string verb = statements[i].Split()[0].ToUpperInvariant();
								ushort counted = (ushort)(verb == "INSERT" ? 0xC3 : verb == "UPDATE" ? 0xC5 : verb == "DELETE" ? 0xC4 : 0);
								Done(doneToken, (ushort)(counted == 0 ? more : more | 0x10), counted, reader.RecordsAffected);
							}
						}
					}
				}
				catch (SqliteException e)
				{
					Error(e.Message);
					Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
					return;
				}
			}
			if (rpc || statements.Count == 0)
			{
				Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
			}
		}

		/// <summary>
		/// Write the rows of a reader with its columns' declared types; returns the row count.
		/// </summary>
		private int WriteResult(SqliteDataReader reader)
		{
			byte[][] types = new byte[reader.FieldCount][];
			for (int i = 0; i < types.Length; i++)
			{
				types[i] = TypeInfo(reader.GetDataTypeName(i).ToLowerInvariant(), reader.GetName(i));
			}
			List<object[]> rows = new List<object[]>();
			while (reader.Read())
			{
				object[] row = new object[types.Length];
				reader.GetValues(row);
				rows.Add(row);
			}

			m_out.Write((byte)0x81);
			m_out.Write((ushort)types.Length);
			for (int i = 0; i < types.Length; i++)
			{
				m_out.Write(0);
				m_out.Write((ushort)0x0001);
				m_out.Write(types[i]);
				BVarChar(m_out, reader.GetName(i));
			}
			foreach (object[] row in rows)
			{
				m_out.Write((byte)0xD1);
				for (int i = 0; i < types.Length; i++)
				{
					WriteValue(types[i], row[i]);
				}
			}
			return rows.Count;
		}

		/// <summary>
		/// The TYPE_INFO of a declared SQL type: INTN, BITN, FLTN, DECIMALN or NVARCHAR(MAX).
		/// </summary>
		private byte[] TypeInfo(string declaredType, string column)
		{
			switch (declaredType)
			{
				case "tinyint":
					return new byte[] { 0x26, 1 };
				case "smallint":
					return new byte[] { 0x26, 2 };
				case "int":
				case "integer":
					return new byte[] { 0x26, 4 };
				case "bigint":
					return new byte[] { 0x26, 8 };
				case "bit":
					return new byte[] { 0x68, 1 };
				case "real":
					return new byte[] { 0x6D, 4 };
				case "float":
					return new byte[] { 0x6D, 8 };
				case "decimal":
				case "numeric":
					// SQLite reports the type without its precision and scale; the table's schema has them,
					// read once a column.
					byte[] decimalType;
					if (!m_decimalTypes.TryGetValue(column, out decimalType))
					{
						using (SqliteCommand command = new SqliteCommand(
							"SELECT p.type FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.name = @column", m_db))
						{
							command.Parameters.AddWithValue("@column", column);
							Match match = s_precision.Match(Convert.ToString(command.ExecuteScalar()));
							m_decimalTypes[column] = decimalType = new byte[] { 0x6A, 17, match.Success ? byte.Parse(match.Groups[1].Value) : (byte)18,
								match.Success ? byte.Parse(match.Groups[2].Value) : (byte)0 };
						}
					}
					return decimalType;
				default:
					return new byte[] { 0xE7, 0xFF, 0xFF, s_collation[0], s_collation[1], s_collation[2], s_collation[3], s_collation[4] };
			}
		}

		private void WriteValue(byte[] type, object value)
		{
			if (value == DBNull.Value)
			{
				m_out.Write(type[0] == 0xE7 ? BitConverter.GetBytes(-1L) : new byte[1]);
				return;
			}
			switch (type[0])
			{
				case 0x26:
					m_out.Write(type[1]);
					m_out.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, type[1]);
					break;
				case 0x68:
					m_out.Write((byte)1);
					m_out.Write(Convert.ToBoolean(value));
					break;
				case 0x6D:
					m_out.Write(type[1]);
					if (type[1] == 4)
					{
						m_out.Write(Convert.ToSingle(value));
					}
					else
					{
						m_out.Write(Convert.ToDouble(value));
					}
					break;
				case 0x6A:
					decimal power = 1;
					for (int i = 0; i < type[3]; i++)
					{
						power *= 10;
					}
					int[] bits = decimal.GetBits(decimal.Truncate(decimal.Round(Convert.ToDecimal(value), type[3]) * power));
					m_out.Write((byte)17);
					m_out.Write((byte)(bits[3] < 0 ? 0 : 1));
					m_out.Write(bits[0]);
					m_out.Write(bits[1]);
					m_out.Write(bits[2]);
					m_out.Write(0);
					break;
				default:
					byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
					m_out.Write((long)text.Length);
					if (text.Length > 0)
					{
						m_out.Write(text.Length);
						m_out.Write(text);
					}
					m_out.Write(0);
					break;
			}
		}

		private void Done(byte token, ushort status, ushort command, long count)
		{
			m_out.Write(token);
			m_out.Write(status);
			m_out.Write(command);
			m_out.Write(count);
		}

		private void Error(string message)
		{
			MemoryStream error = new MemoryStream();
			BinaryWriter w = new BinaryWriter(error);
			w.Write(50000);
			w.Write(new byte[] { 1, 16 });
			w.Write((ushort)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			BVarChar(w, "SqlServerStandIn");
			BVarChar(w, "");
			w.Write(1);
			Token(0xAA, error);
		}

		private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			MemoryStream change = new MemoryStream();
			change.WriteByte(type);
			change.WriteByte((byte)newValue.Length);
			change.Write(newValue, 0, newValue.Length);
			change.WriteByte((byte)oldValue.Length);
			change.Write(oldValue, 0, oldValue.Length);
			Token(0xE3, change);
		}

		private void Token(byte token, MemoryStream content)
		{
			m_out.Write(token);
			m_out.Write((ushort)content.Length);
			m_out.Write(content.ToArray());
		}

		private static void BVarChar(BinaryWriter w, string text)
		{
			w.Write((byte)text.Length);
			w.Write(Encoding.Unicode.GetBytes(text));
		}
	}
}
