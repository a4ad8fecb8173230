// Stand-in for SQL Server, which cannot be had here: a TDS listener on 127.0.0.1 that accepts a
// SqlClient login and transactions, records each SQL batch it receives and answers it with
// success. It executes no T-SQL.
namespace SqlServer
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

	public class TdsServer
	{
		private const byte SqlBatch = 0x01, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
		private const byte Reply = 0x04, LoginAckToken = 0xAD, EnvChangeToken = 0xE3, DoneToken = 0xFD;

		private readonly TcpListener listener;
		private readonly List<string> batches = new List<string>();
		private long lastTransaction;

		public TdsServer(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		/// <summary>Raised with the text of each SQL batch as it arrives.</summary>
		public event Action<string> BatchReceived;

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		/// <summary>The SQL batches received so far, in order.</summary>
		public string[] Batches
		{
			get { lock (batches) return batches.ToArray(); }
		}

		public void Start()
		{
			listener.Start();
			new Thread(AcceptClients) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void AcceptClients()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
		}

		private void Serve(TcpClient client)
		{
			long transaction = 0;
			try
			{
				using (client)
				using (NetworkStream stream = client.GetStream())
				{
					byte type;
					byte[] message;
					while (ReadMessage(stream, out type, out message))
					{
						byte[] reply = Answer(type, message, ref transaction);
						byte[] header = { Reply, 0x01, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 };
						stream.Write(header, 0, header.Length);
						stream.Write(reply, 0, reply.Length);
					}
				}
			}
			catch (IOException)
			{
				// The client went away.
			}
		}

		/// <summary>Reads the packets of one message; false when the client has closed.</summary>
		private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
		{
			MemoryStream body = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				byte[] data = null;
				if (!ReadExactly(stream, header) || !ReadExactly(stream, data = new byte[((header[2] << 8) | header[3]) - 8]))
				{
					type = 0;
					message = null;
					return false;
				}
				body.Write(data, 0, data.Length);
			} while ((header[1] & 0x01) == 0);
			type = header[0];
			message = body.ToArray();
			return true;
		}

		private static bool ReadExactly(Stream stream, byte[] buffer)
		{
			for (int read = 0, count; read < buffer.Length; read += count)
			{
				if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
					return false;
			}
			return true;
		}

		private byte[] Answer(byte type, byte[] message, ref long transaction)
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(reply);
			switch (type)
			{
				case PreLogin:
					// Option table (token, big-endian offset, big-endian length), then the data:
					// VERSION, ENCRYPTION not supported, INSTOPT, THREADID empty, MARS off.
					writer.Write(new byte[] {
						0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
						16, 0, 0, 0, 0, 0, 2, 0, 0 });
					break;
				case Login7:
					byte[] program = Encoding.Unicode.GetBytes("SqlServer stand-in");
					writer.Write(LoginAckToken);
					writer.Write((ushort)(1 + 4 + 1 + program.Length + 4));
					writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
					writer.Write(program);
					writer.Write(new byte[] { 16, 0, 0, 0 });
					WriteDone(writer, 0);
					break;
				case SqlBatch:
					int headersLength = BitConverter.ToInt32(message, 0);
					string batch = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
					lock (batches)
						batches.Add(batch);
					if (BatchReceived != null)
						BatchReceived(batch);
					WriteDone(writer, 0x10);
					break;
				case TransactionManager:
					int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
					if (request == 5)
					{
						transaction = Interlocked.Increment(ref lastTransaction);
						WriteEnvChange(writer, 8, BitConverter.GetBytes(transaction), new byte[0]);
					}
					else if (request == 7 || request == 8)
					{
						// Commit (7) and rollback (8) report the ended transaction as the old value.
						WriteEnvChange(writer, (byte)(request + 2), new byte[0], BitConverter.GetBytes(transaction));
						transaction = 0;
					}
					WriteDone(writer, 0);
					break;
				case Attention:
					WriteDone(writer, 0x20);
					break;
				default:
					WriteDone(writer, 0);
					break;
			}
			writer.Flush();
			return reply.ToArray();
		}

		private static void WriteEnvChange(BinaryWriter writer, byte changeType, byte[] newValue, byte[] oldValue)
		{
			writer.Write(EnvChangeToken);
			writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
			writer.Write(changeType);
			writer.Write((byte)newValue.Length);
			writer.Write(newValue);
			writer.Write((byte)oldValue.Length);
			writer.Write(oldValue);
		}

		private static void WriteDone(BinaryWriter writer, ushort status)
		{
			writer.Write(DoneToken);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(0L);
		}
	}
}
