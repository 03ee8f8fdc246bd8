using System;
using System.Net.Security;
using System.Net.Sockets;

namespace Utility
{
	/// <summary>
	/// Simple TCP Network Streaming Class
	/// Network Class to handle TCP Streaming Connections.
	/// </summary>
	public class NetworkClass
	{
		private NetworkStream TheStream;
		// Reads and writes go through this stream: TheStream, or the TLS stream over it.
		private System.IO.Stream TheDataStream;
		private Exception Err = new Exception("No Error");
		/// <summary>
		/// A TcpClient cannot be reused after Close, so each new connection needs a new
		/// NetworkClass.
		/// </summary>
		private TcpClient TheClient;

		/// <summary>
		/// Network Class Constructor
		/// </summary>
		public NetworkClass()
		{
			Err = new Exception("No Error");
			TheClient = new TcpClient();
		}

		/// <summary>
		/// Returns weather or not there is data available to be read
		/// </summary>
		public bool DataWaiting
		{
			// This throws when called before a successful Connect, because the stream is still
			// null.
			get{return TheStream.DataAvailable;}
		}

		/// <summary>
		/// Opens a Streaming Connection to a TCP Server Also Closes existing connections.
		/// </summary>
		/// <param name="ServerName">Server Address</param>
		/// <param name="Port">Server Port</param>
		/// <returns>True if connected, can get error code if false by calling GetErr</returns>
		public bool Connect(string ServerName, int Port)
		{
			try
			{
				TheClient.Connect(ServerName, Port);
				TheStream = TheClient.GetStream();
				TheDataStream = TheStream;
				return true;
			}
			catch(Exception e)
			{
				Err = new Exception("Connect Error", e);
				return false;
			}
		}

		/// <summary>
		/// Starts TLS on the open connection; the server's certificate must be valid for ServerName.
		/// </summary>
		/// <returns>True if TLS is on, can get error code if false by calling GetErr</returns>
		public bool StartTls(string ServerName)
		{
			try
			{
				SslStream Tls = new SslStream(TheStream);
				Tls.AuthenticateAsClient(ServerName);
				TheDataStream = Tls;
				return true;
			}
			catch(Exception e)
			{
				Err = new Exception("TLS Error", e);
				return false;
			}
		}

		/// <summary>
		/// Reads data from an open connection if data is available.
		/// </summary>
		/// <returns>null if no data or error, otherwise data read if any.</returns>
		public string ReadData()
		{
			try
			{
				string Holder = null;
				byte[] TheReadBytes;
				System.Text.ASCIIEncoding DataIn = new System.Text.ASCIIEncoding();
				// Every read clears the error first, so GetErr reflects only the latest call.
				ClearErr();
				if(!TheStream.CanRead)
				{
					throw new Exception("Can not read from network stream, Has connection been opened?");
				}
				if(TheStream.DataAvailable==false)
				{
					return null;
				}
				TheReadBytes = new byte[TheClient.ReceiveBufferSize];
				TheDataStream.Read(TheReadBytes, 0, TheReadBytes.Length);
				// The whole buffer is decoded, not just the bytes read, so the text may end in
				// trailing NUL characters. The reply checks use IndexOf, which still works with
				// them.
				Holder = DataIn.GetString(TheReadBytes);
				return Holder;
			}
			catch(Exception e)
			{
				Err = new Exception("Read Error", e);
				return null;
			}
		}

		/// <summary>
		/// Sends data down an open connection.
		/// </summary>
		/// <param name="Data">Data to send</param>
		/// <returns>True if data sent, otherwise returns False. Can get error code via call to GetErr</returns>
		public bool SendData(string Data)
		{
			try
			{
				System.Text.ASCIIEncoding DataOut = new System.Text.ASCIIEncoding();
				byte[] TheData = new byte[Data.Length];
				if(!TheStream.CanWrite)
				{
					throw new Exception("Con not write to stream, is the connection open?");
				}
				// ASCII encoding turns any non-ASCII characters into '?'.
				TheData = DataOut.GetBytes(Data);
				TheDataStream.Write(TheData, 0, TheData.GetLength(0));
				return true;
			}
			catch(Exception e)
			{
				Err = new Exception("Send data error", e);
				return false;
			}
		}

		/// <summary>
		/// Closes an Open Connection.
		/// </summary>
		/// <returns>True if Disconnected, False is connection not closed. Can get error code via calling GetErr</returns>
		public bool DisConnect()
		{
			try
			{
				TheClient.Close();
				return true;
			}
			catch(Exception e)
			{
				Err = new Exception("Disconnect Error", e);
				return false;
			}
		}
		/// <summary>
		/// Returns the last Error encountered with this Network class.
		/// </summary>
		public Exception GetErr
		{
			get{return Err;}
		}

		/// <summary>
		/// Clears the current error code.
		/// </summary>
		public void ClearErr()
		{
			Err = new Exception("No Error");
		}
	}
}
