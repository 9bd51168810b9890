// Stand-in for the interop assembly of TISMTPSender, the product's COM mail component, which is not
// available. TISMTPSenderClass sends over SMTP with System.Net.Mail to ServerName ("host" or
// "host:port"). MAPISenderClass stands in for Extended MAPI (the mail profile of the account the
// program runs as): it writes each message as an .eml file into the Mail folder of the program's folder.
using System;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace TISMTPSender
{
    public class TISMTPSenderClass
    {
        public String ServerName { get; set; }
        public String UserName { get; set; }
        public String Password { get; set; }
        public String Subject { get; set; }
        public String SenderAddress { get; set; }
        public String RecipientAddress { get; set; }
        public String Body { get; set; }

        public void SendMessage()
        {
            String[] server = ServerName.Split( ':' );
            SmtpClient client = new SmtpClient( server[ 0 ], server.Length > 1 ? int.Parse( server[ 1 ] ) : 25 );
            if ( !String.IsNullOrEmpty( UserName ) )
            {
                client.Credentials = new NetworkCredential( UserName, Password );
            }
            client.Send( SenderAddress, RecipientAddress, Subject, Body );
        }
    }

    public interface MAPISender
    {
        Boolean UseDefaultProfile { get; set; }
        String Recipient { get; set; }
        String Password { get; set; }
        String Body { get; set; }
        String Subject { get; set; }
        void Send();
    }

    public class MAPISenderClass : MAPISender
    {
        public Boolean UseDefaultProfile { get; set; }
        public String Recipient { get; set; }
        public String Password { get; set; }
        public String Body { get; set; }
        public String Subject { get; set; }

        public void Send()
        {
            SmtpClient client = new SmtpClient();
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = Directory.CreateDirectory( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Mail" ) ).FullName;
            client.Send( Environment.UserName + "@" + Environment.MachineName, Recipient, Subject, Body );
        }
    }
}
