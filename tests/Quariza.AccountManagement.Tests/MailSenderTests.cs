/*
 * Checks that MailSender delivers over SMTP. It starts a listener on a free loopback port and runs
 * a minimal SMTP server on it as a task while send() connects, then searches the recorded dialogue
 * for the envelope recipient, the Subject header and the body text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Quariza.AccountManagement.Tests
{
    public class MailSenderTests
    {
        // A listener on this machine that takes one message over SMTP and returns the dialogue.
        private static async Task<String> ReceiveOneMessage( TcpListener listener )
        {
            using ( TcpClient client = await listener.AcceptTcpClientAsync() )
            {
                StreamReader reader = new StreamReader( client.GetStream(), Encoding.ASCII );
                StreamWriter writer = new StreamWriter( client.GetStream(), Encoding.ASCII ) { AutoFlush = true, NewLine = "\r\n" };
                StringBuilder received = new StringBuilder();
                writer.WriteLine( "220 localhost" );
                // Each client command is recorded and answered with 250 OK, and the loop ends
                // after QUIT or when the client closes the connection.
                for ( String line = reader.ReadLine(); line != null; line = reader.ReadLine() )
                {
                    received.AppendLine( line );
                    if ( line.StartsWith( "DATA" ) )
                    {
                        writer.WriteLine( "354 go ahead" );
                        // The message lines after DATA are recorded up to the lone "." that ends
                        // them. The "." itself is not recorded, and the 250 below then
                        // acknowledges the message.
                        for ( line = reader.ReadLine(); line != "."; line = reader.ReadLine() )
                        {
                            received.AppendLine( line );
                        }
                    }
                    writer.WriteLine( line.StartsWith( "QUIT" ) ? "221 bye" : "250 OK" );
                    if ( line.StartsWith( "QUIT" ) )
                    {
                        break;
                    }
                }
                return received.ToString();
            }
        }

        [Fact]
        public async Task SendsOverSmtpToTheServer()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            // The accept is already pending before send() is called, so the connection is served
            // while send() blocks.
            Task<String> dialogue = ReceiveOneMessage( listener );

            MailSender mailSender = new MailSender();
            mailSender.SMTPServer = "127.0.0.1:" + ( (IPEndPoint)listener.LocalEndpoint ).Port;
            mailSender.SenderAddress = "helpdesk@quariza.local";
            mailSender.Recipient = "jsmith@quariza.local";
            mailSender.Subject = "Password reset";
            mailSender.MessageText = "Your password was reset.";
            // send() reports delivery by returning true; the dialogue is awaited afterwards so the
            // server task has finished before its record is checked.
            Assert.True( mailSender.send() );

            String received = await dialogue;
            listener.Stop();
            Assert.Contains( "RCPT TO:<jsmith@quariza.local>", received );
            Assert.Contains( "Subject: Password reset", received );
            Assert.Contains( "Your password was reset.", received );
        }
    }
}
