using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SmtpStandIn;
using Utility;
using Xunit;

public class CrashReportTests
{
	static bool Send(EmailClass email, int port)
	{
		return email.SendMail("Error Report <reports@crashmail.example>", "maintainer@crashmail.example", "maintainer@crashmail.example",
			"HPIEdit Crash Report", "first line\nHPIUtil.NET.HPIException: Format not implemented!", "SMTP_USERNAME", "SMTP_PASSWORD", "127.0.0.1", port);
	}

	[Fact]
	public void CrashWritesErrorLog()
	{
		string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		Directory.CreateDirectory(Path.Combine(dir, "folder"));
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
		SmtpServer server = new SmtpServer(0);
		Assert.True(Send(new EmailClass(), server.Port));
		server.Stop();
		MailMessage message = server.Messages.Single();
		Assert.Equal("Error Report <reports@crashmail.example>", message.Sender);
		Assert.Equal("maintainer@crashmail.example", message.Recipient);
		Assert.Contains("Subject: HPIEdit Crash Report", message.Text);
		Assert.Contains("HPIUtil.NET.HPIException: Format not implemented!", message.Text);
	}

	[Fact]
	public void MailWithoutServerFails()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		EmailClass email = new EmailClass();
		Assert.False(Send(email, port));
		Assert.Equal("Error Connection to SMTP Server", email.GetErr.InnerException.Message);
	}
}
