/*
 * Tests the crash report path. A failing HPIEdit run must write error.log, and EmailClass.SendMail
 * must deliver the report to the SmtpServer from SmtpStandIn, which records every message it
 * accepts. Send fixes every mail field except host and port, so each test looks only at delivery,
 * TLS and failure handling. Failures show up as SendMail returning false, with the cause in
 * GetErr.InnerException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SmtpStandIn;
using Utility;
using Xunit;

public class CrashReportTests
{
	static bool Send(EmailClass email, int port, string host = "127.0.0.1")
	{
		return email.SendMail("Error Report <reports@crashmail.example>", "maintainer@crashmail.example", "maintainer@crashmail.example",
			"HPIEdit Crash Report", "first line\nHPIUtil.NET.HPIException: Format not implemented!", "SMTP_USERNAME", "SMTP_PASSWORD", host, port);
	}

	[Fact]
	public void CrashWritesErrorLog()
	{
		string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		Directory.CreateDirectory(Path.Combine(dir, "folder"));
		// An unknown pack format makes HPIEdit throw the HPIException that the log must hold.
		// Because no mail can be sent here, the log also records why.
		string log = File.ReadAllText(Path.Combine(EditorTests.RunHPIEdit(dir, "-pack", "bogus", "folder"), "error.log"));
		Directory.Delete(dir, true);
		Assert.Contains(System.DateTime.Now.Year.ToString(), log);
		Assert.Contains(".NET version: ", log);
		Assert.Contains("HPIEdit version 1.0", log);
		Assert.Contains("HPIUtil.NET.HPIException: Format not implemented!", log);
		Assert.Contains("No mail sent: ", log);
	}

	[Fact]
	public void ReportIsMailed()
	{
		// Port 0 lets the system pick a free port, which the test reads back from server.Port. The
		// server is stopped before its Messages are read.
		SmtpServer server = new SmtpServer(0);
		Assert.True(Send(new EmailClass(), server.Port));
		server.Stop();
		MailMessage message = server.Messages.Single();
		Assert.Equal("Error Report <reports@crashmail.example>", message.Sender);
		Assert.Equal("maintainer@crashmail.example", message.Recipient);
		Assert.Contains("Subject: HPIEdit Crash Report", message.Text);
		// a blank line ends the headers
		Assert.Contains("Reply-To: maintainer@crashmail.example" + Environment.NewLine + Environment.NewLine + "first line", message.Text);
		Assert.Contains("HPIUtil.NET.HPIException: Format not implemented!", message.Text);
		// no login over a plain link
		Assert.Null(message.Login);
	}

	/// <summary>data/smtp.pfx holds a certificate for localhost; data/smtp.pem, its public part,
	/// is made trusted for the second send only.</summary>
	[Fact]
	public void LoginGoesOnlyOverTrustedTls()
	{
		SmtpServer server = new SmtpServer(0, new X509Certificate2(Path.Combine("data", "smtp.pfx"), ""));
		EmailClass untrusted = new EmailClass();
		// The host must be localhost to match the certificate's name. Before cert-sync runs, the
		// certificate is not trusted, so starting TLS fails and no mail goes out.
		Assert.False(Send(untrusted, server.Port, "localhost"));
		Assert.Equal("Error Starting TLS with SMTP Server", untrusted.GetErr.InnerException.Message);
		string mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
		Directory.CreateDirectory(mono);
		// This is a snapshot of Mono's per-user store under ApplicationData/.mono. The finally
		// block deletes every file that cert-sync added after it, so the trust does not reach
		// other tests.
		string[] before = Directory.GetFiles(mono, "*", SearchOption.AllDirectories);
		Process.Start(new ProcessStartInfo("cert-sync", "--user " + Path.Combine("data", "smtp.pem")) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
		try
		{
			Assert.True(Send(new EmailClass(), server.Port, "localhost"));
		}
		finally
		{
			foreach (string added in Directory.GetFiles(mono, "*", SearchOption.AllDirectories).Except(before))
				File.Delete(added);
			server.Stop();
		}
		MailMessage message = server.Messages.Single();
		Assert.Equal("SMTP_USERNAME", message.Login);
		Assert.True(message.Encrypted);
	}

	[Fact]
	public void MailWithoutServerFails()
	{
		// Binding to port 0 and stopping at once yields a port that nothing listens on, so the
		// connection fails.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		EmailClass email = new EmailClass();
		Assert.False(Send(email, port));
		Assert.Equal("Error Connection to SMTP Server", email.GetErr.InnerException.Message);
	}
}
