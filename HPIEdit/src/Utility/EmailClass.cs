using System;
using System.Text;

namespace Utility
{
	/// <summary>
	/// Mail Sender
	/// This Class is to be used to email out messages from your application
	/// </summary>
	public class EmailClass
	{
		private Exception Err = new Exception("No Error");

		/// <summary>
		/// Sends an Email message to the specified email address via and SMTP server.
		/// </summary>
		/// <param name="From">Messages Orgin. (IE whom it will say the message is from)</param>
		/// <param name="To">Destination Email address.</param>
		/// <param name="ReplyAddress">The email address to send the response to use for automated replies.</param>
		/// <param name="Subject">The Subject of the email.</param>
		/// <param name="message">Actual message to send.</param>
		/// <param name="username">SMTP Server Username</param>
		/// <param name="Password">SMTP Server Password</param>
		/// <param name="ServerName">SMTP Server Address</param>
		/// <param name="Port">SMTP Server port, Normally 25</param>
		/// <returns>True if sent, otherwise false. If false call the GetErr module to get error codes.</returns>
		public bool SendMail(string From,
			string To,
			string ReplyAddress,
			string Subject,
			string message,
			string username,
			string Password,
			string ServerName,
			int Port)
		{
			// Sends one SMTP message step by step: greeting, EHLO, STARTTLS where the server offers
			// it, AUTH LOGIN only over that TLS link, envelope, then data. Each reply is checked
			// only for its status code, and any failure is stored in Err so the method returns
			// false.
			ASCIIEncoding ASCII = new ASCIIEncoding();
			NetworkClass Mailer = new NetworkClass();
			string Holder = null;
			string ServerMsgs = null;
			try
			{
				if(!Mailer.Connect(ServerName, Port))
				{
					throw new Exception("Error Connection to SMTP Server", Mailer.GetErr);
				}
				DateTime TimerNow = System.DateTime.Now;
				TimerNow = TimerNow.AddSeconds(10);
				// Busy-waits for up to 10 seconds for the first bytes of a reply. A reply split
				// across packets may be read only in part, since reading stops as soon as no data
				// is waiting.
				do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
				ServerMsgs = null;
				do
				{
					Holder = Mailer.ReadData();
					if(Holder!=null)
					{
						ServerMsgs+=Holder;
					}
				}while(Holder != null);
				// A reply without 220 means the server did not greet.
				if(ServerMsgs.IndexOf("220") == -1)
				{
					throw new Exception("Error Connecting to SMTP Server", Mailer.GetErr);
				}

				Mailer.SendData("ehlo " + System.Net.Dns.GetHostName() + "\r\n");
				
				TimerNow = System.DateTime.Now;
				TimerNow = TimerNow.AddSeconds(10);
				do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
				ServerMsgs = null;
				do
				{
					Holder = Mailer.ReadData();
					if(Holder!=null)
					{
						ServerMsgs+=Holder;
					}
				}while(Holder != null);
				if(ServerMsgs.IndexOf("250") == -1)
				{
					throw new Exception("Error Talking to SMTP Server", Mailer.GetErr);
				}

				// The username and password go only over an encrypted link: where the server
				// offers STARTTLS, TLS is started and the server greeted again; where it does not,
				// no login is tried.
				bool Secure = ServerMsgs.IndexOf("STARTTLS") != -1;
				if(Secure)
				{
					Mailer.SendData("STARTTLS\r\n");

					TimerNow = System.DateTime.Now;
					TimerNow = TimerNow.AddSeconds(10);
					do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
					ServerMsgs = null;
					do
					{
						Holder = Mailer.ReadData();
						if(Holder!=null)
						{
							ServerMsgs+=Holder;
						}
					}while(Holder != null);
					if(ServerMsgs.IndexOf("220") == -1 || !Mailer.StartTls(ServerName))
					{
						throw new Exception("Error Starting TLS with SMTP Server", Mailer.GetErr);
					}

					Mailer.SendData("ehlo " + System.Net.Dns.GetHostName() + "\r\n");

					TimerNow = System.DateTime.Now;
					TimerNow = TimerNow.AddSeconds(10);
					do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
					ServerMsgs = null;
					do
					{
						Holder = Mailer.ReadData();
						if(Holder!=null)
						{
							ServerMsgs+=Holder;
						}
					}while(Holder != null);
					if(ServerMsgs.IndexOf("250") == -1)
					{
						throw new Exception("Error Talking to SMTP Server", Mailer.GetErr);
					}

					Mailer.SendData("auth login\r\n");
				
					TimerNow = System.DateTime.Now;
					TimerNow = TimerNow.AddSeconds(10);
					do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
					ServerMsgs = null;
					do
					{
						Holder = Mailer.ReadData();
						if(Holder!=null)
						{
							ServerMsgs+=Holder;
						}
					}while(Holder != null);
				
					// After auth login the server prompts in base64 for the username. A 502 reply,
					// meaning authentication is disabled, skips the login and goes straight on to the
					// envelope.
					if(ServerMsgs.IndexOf("334 VXNlcm5hbWU6") == -1)
					{
						if(!ServerMsgs.StartsWith("502 Command is locally disabled"))
						{
							throw new Exception("Error Talking to SMTP Server", Mailer.GetErr);
						}
					}
					else
					{
						// AUTH LOGIN expects the username and then the password, each base64 encoded
						// from ASCII on its own line.
						string Auth = Convert.ToBase64String(ASCII.GetBytes(username));
						Mailer.SendData(Auth+"\r\n");
				
						TimerNow = System.DateTime.Now;
						TimerNow = TimerNow.AddSeconds(10);
						do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
						ServerMsgs = null;
						do
						{
							Holder = Mailer.ReadData();
							if(Holder!=null)
							{
								ServerMsgs+=Holder;
							}
						}while(Holder != null);
					
						if(ServerMsgs.IndexOf("334 UGFzc3dvcmQ6") == -1)
						{
							throw new Exception("Error Talking to SMTP Server", Mailer.GetErr);
						}

						string Auth2 = Convert.ToBase64String(ASCII.GetBytes(Password));
						Mailer.SendData(Auth2+"\r\n");
				
						TimerNow = System.DateTime.Now;
						TimerNow = TimerNow.AddSeconds(10);
						do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
						ServerMsgs = null;
						do
						{
							Holder = Mailer.ReadData();
							if(Holder!=null)
							{
								ServerMsgs+=Holder;
							}
						}while(Holder != null);
					
						// 235 is the only accepted authentication success code.
						if(ServerMsgs.IndexOf("235") == -1)
						{
							throw new Exception("Error Authenticating to SMTP Server");
						}
					}
				}
				
				Mailer.SendData("MAIL FROM: "+ From + "\r\n");
				
				TimerNow = System.DateTime.Now;
				TimerNow = TimerNow.AddSeconds(10);
				do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
				ServerMsgs = null;
				do
				{
					Holder = Mailer.ReadData();
					if(Holder!=null)
					{
						ServerMsgs+=Holder;
					}
				}while(Holder != null);
				if(ServerMsgs.IndexOf("250") == -1)
				{
					throw new Exception("Error with orgin address: "+ From);
				}

				Mailer.SendData("RCPT TO: "+ To + "\r\n");

				TimerNow = System.DateTime.Now;
				TimerNow = TimerNow.AddSeconds(10);
				do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
				ServerMsgs = null;
				do
				{
					Holder = Mailer.ReadData();
					if(Holder!=null)
					{
						ServerMsgs+=Holder;
					}
				}while(Holder != null);
				if(ServerMsgs.IndexOf("250") == -1)
				{
					throw new Exception("Error with Destination address: "+To);
				}

				Mailer.SendData("DATA\r\n");
				
				TimerNow = System.DateTime.Now;
				TimerNow = TimerNow.AddSeconds(10);
				do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
				ServerMsgs = null;
				do
				{
					Holder = Mailer.ReadData();
					if(Holder!=null)
					{
						ServerMsgs+=Holder;
					}
				}while(Holder != null);
				// 354 means the server is ready for the headers and body.
				if(ServerMsgs.IndexOf("354") == -1)
				{
					throw new Exception("Error While trying to Send Email Subject & Body");
				}
				
				Mailer.SendData("From: "+ From + "\r\n");
				
				Mailer.SendData("To: "+ To + "\r\n");
				
				Mailer.SendData("Subject: "+ Subject + "\r\n");
				
				Mailer.SendData("Reply-To: "+ ReplyAddress + "\r\n");

				// A blank line ends the headers.
				Mailer.SendData("\r\n");

				// A line holding a single dot inside the message would end the data early, because
				// no dot stuffing is done.
				Mailer.SendData(message+"\r\n");
				
				// The lone dot ends the data, and the 250 that follows confirms the message was
				// accepted.
				Mailer.SendData(".\r\n");
				
				TimerNow = System.DateTime.Now;
				TimerNow = TimerNow.AddSeconds(10);
				do{}while(TimerNow > System.DateTime.Now & Mailer.DataWaiting == false);
				ServerMsgs = null;
				do
				{
					Holder = Mailer.ReadData();
					if(Holder!=null)
					{
						ServerMsgs+=Holder;
					}
				}while(Holder != null);
				if(ServerMsgs.IndexOf("250") == -1)
				{
					throw new Exception("Error while attempting to close message on server.");
				}
				
				Mailer.DisConnect();
				return true;
			}
			catch(Exception e)
			{
				Err = new Exception("Error Sending Email", e);
				Mailer.DisConnect();
				return false;
			}
		}

		/// <summary>
		/// returns the last exception encountered with this class.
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
