// Stand-in for the crash-report mail server (mail.crashmail.example) that Utility.EmailClass talks
// to: a small SMTP server on a loopback port that answers what SendMail sends and keeps each
// message it receives. Given a certificate it offers STARTTLS and takes a login only after it.
// Run as `mono SmtpStandIn.exe [port [certificate.pfx]]`; it prints every message it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SmtpStandIn
{
	public class MailMessage
	{
		public string Sender;
		public string Recipient;
		public string Text;
		/// <summary>The user name of the session's login, if any, and whether TLS was on.</summary>
		public string Login;
		public bool Encrypted;
	}

	public class SmtpServer
	{
		private readonly TcpListener listener;
		private readonly List<MailMessage> messages = new List<MailMessage>();
		private readonly X509Certificate certificate;

		/// <summary>Starts listening on the loopback port; port 0 takes a free one. With a
		/// certificate, STARTTLS is offered.</summary>
		public SmtpServer(int port, X509Certificate certificate = null)
		{
			this.certificate = certificate;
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
			{
				Stream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream);
				StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
				bool encrypted = false;
				MailMessage message = new MailMessage();
				writer.WriteLine("220 localhost SMTP stand-in ready");
				string line;
				while ((line = reader.ReadLine()) != null) {
					string command = line.ToUpperInvariant();
					if (command == "EHLO" || command == "HELO") {
						writer.WriteLine("501 Syntax: EHLO domain");
					} else if (command.StartsWith("EHLO") || command.StartsWith("HELO")) {
						writer.WriteLine(certificate != null && !encrypted ? "250-localhost\r\n250 STARTTLS" : "250 localhost");
					} else if (command == "STARTTLS" && certificate != null && !encrypted) {
						writer.WriteLine("220 Ready to start TLS");
						SslStream tls = new SslStream(stream);
						tls.AuthenticateAsServer(certificate);
						reader = new StreamReader(tls);
						writer = new StreamWriter(tls) { AutoFlush = true, NewLine = "\r\n" };
						encrypted = true;
					} else if (command.StartsWith("AUTH LOGIN") && certificate != null && !encrypted) {
						writer.WriteLine("530 Must issue a STARTTLS command first");
					} else if (command.StartsWith("AUTH LOGIN")) {
						writer.WriteLine("334 VXNlcm5hbWU6");
						message.Login = Encoding.ASCII.GetString(Convert.FromBase64String(reader.ReadLine()));
						message.Encrypted = encrypted;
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
			SmtpServer server = new SmtpServer(args.Length > 0 ? int.Parse(args[0]) : 25, args.Length > 1 ? new X509Certificate2(args[1], "") : null);
			server.Received += m => Console.WriteLine("From: {0}\nTo: {1}\n{2}", m.Sender, m.Recipient, m.Text);
			Console.WriteLine("SMTP stand-in listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
