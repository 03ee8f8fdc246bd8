// Stand-in for the crash-report mail server (mail.crashmail.example) that Utility.EmailClass talks
// to: a small SMTP server on a loopback port that answers what SendMail sends and keeps each
// message it receives. Run as `mono SmtpStandIn.exe [port]`; it prints every message it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SmtpStandIn
{
	public class MailMessage
	{
		public string Sender;
		public string Recipient;
		public string Text;
	}

	public class SmtpServer
	{
		private readonly TcpListener listener;
		private readonly List<MailMessage> messages = new List<MailMessage>();

		/// <summary>Starts listening on the loopback port; port 0 takes a free one.</summary>
		public SmtpServer(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		/// <summary>The messages received so far.</summary>
		public MailMessage[] Messages
		{
			get { lock (messages) return messages.ToArray(); }
		}

		public event Action<MailMessage> Received;

		public void Stop()
		{
			listener.Stop();
		}

		private void Accept()
		{
			try {
				while (true) {
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			} catch (SocketException) {
				// stopped
			}
		}

		/// <summary>One session: each reply goes out in one write, as the client reads a reply
		/// from what is waiting.</summary>
		private void Serve(TcpClient client)
		{
			using (client)
			using (StreamReader reader = new StreamReader(client.GetStream()))
			using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
			{
				MailMessage message = new MailMessage();
				writer.WriteLine("220 localhost SMTP stand-in ready");
				string line;
				while ((line = reader.ReadLine()) != null) {
					string command = line.ToUpperInvariant();
					if (command.StartsWith("EHLO") || command.StartsWith("HELO")) {
						writer.WriteLine("250 localhost");
					} else if (command.StartsWith("AUTH LOGIN")) {
						writer.WriteLine("334 VXNlcm5hbWU6");
						reader.ReadLine();
						writer.WriteLine("334 UGFzc3dvcmQ6");
						reader.ReadLine();
						writer.WriteLine("235 Authentication successful");
					} else if (command.StartsWith("MAIL FROM:")) {
						message.Sender = line.Substring(10).Trim();
						writer.WriteLine("250 OK");
					} else if (command.StartsWith("RCPT TO:")) {
						message.Recipient = line.Substring(8).Trim();
						writer.WriteLine("250 OK");
					} else if (command == "DATA") {
						writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
						StringWriter text = new StringWriter();
						while ((line = reader.ReadLine()) != null && line != ".")
							text.WriteLine(line);
						message.Text = text.ToString();
						lock (messages)
							messages.Add(message);
						if (Received != null)
							Received(message);
						message = new MailMessage();
						writer.WriteLine("250 OK: message kept");
					} else if (command == "QUIT") {
						writer.WriteLine("221 Bye");
						break;
					} else {
						writer.WriteLine("502 Command not implemented");
					}
				}
			}
		}

		public static void Main(string[] args)
		{
			SmtpServer server = new SmtpServer(args.Length > 0 ? int.Parse(args[0]) : 25);
			server.Received += m => Console.WriteLine("From: {0}\nTo: {1}\n{2}", m.Sender, m.Recipient, m.Text);
			Console.WriteLine("SMTP stand-in listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
