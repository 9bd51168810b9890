/*
 * Sends one mail message through a COM sender, either by SMTP or by Extended MAPI. The transport
 * is chosen by serverType, and the last setter that qualifies decides it. Setting SMTPServer
 * switches to SMTP, while setting ExchangeServer and MailBox both non-empty switches to MAPI. A
 * new instance starts at stMAPI, the enum's zero value. send dispatches on serverType, traces any
 * failure and reports it by returning false.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using Quariza.Utils.Diagnostics;
using Quariza.Utils;

namespace Quariza.AccountManagement
{
	public class MailSender
	{
				
		#region Fields
		/// <summary>
		/// Text fields start empty rather than null, so unset values reach the COM sender as empty
		/// strings.
		/// </summary>
		private String FRecipient = "";
		private String FSubject = "";
		private String FMessageText = "";
		private String FExchangeServer = "";
		private String FMailBox = "";
		private String FSMTPServer = "";
		private	String FPassword = "";
		private String FUserName = "";
		private String FSenderAddress = "";
		private String FSenderName = "";

		#endregion

		/// <summary>
		/// Uses the BusinessLogicLayer switch, not the AccountManagement one, so this class's
		/// tracing is controlled separately.
		/// </summary>
		private static TraceSwitch sm_TraceLevel = new TraceSwitch( "BusinessLogicLayer", "Tracing switch for the Business Logic Layer" );

		public enum MailServerTypes
		{
			stMAPI = 0,
			stSMTP = 1
		}
		
		// Data available to users
		public  String Recipient
		{
			get
			{
				return FRecipient;
			}
			set
			{
				FRecipient = value;
			}
		}
				public  String Subject
		{
			get
			{
				return FSubject;
			}
			set
			{
				FSubject = value;
			}
		}
		/// <summary>
		/// Write-only; the value is passed to both transports but cannot be read back.
		/// </summary>
		public String Password
		{
			set
			{
				FPassword = value;
			}
		}
		public  String MessageText
		{
			get
			{
				return FMessageText;
			}
			set
			{
				FMessageText = value;
			}
		}
		public String SenderAddress
		{
			get
			{
				return FSenderAddress;
			}
			set
			{
				FSenderAddress = value;
			}

		}
		public String UserName
		{
			get
			{
				return FUserName;
			}
			set
			{
				FUserName = value;
			}

		}
		public String SenderName
		{
			get
			{
				return FSenderName;
			}
			set
			{
				FSenderName = value;
			}
		}
		public String ExchangeServer
		{
			
			get
			{
				return FExchangeServer ;
			}
			set
			{
				// Passing the stored mailbox lets ExchangeServer and MailBox be set in either
				// order; MAPI is selected once both are non-empty.
				setProfileStr(value,FMailBox);
			}
		}
		public String  MailBox
		{
			get
			{
				return FMailBox;
			}
			set
			{
				setProfileStr(FExchangeServer, value);
			}
		}


		public String SMTPServer
		{
			get
			{
				return FSMTPServer;
			}
			set
			{
				// Setting any value, even an empty string, switches the transport to SMTP.
				setSMTPServer(value);
			}
		}

		private void setSMTPServer(String value)
		{
			FSMTPServer = value;
			serverType = MailServerTypes.stSMTP;
		}

		private void TraceVerbose( MethodTracer Tracer, String msg )
		{
			if ( Tracer != null ) Tracer.TraceVerbose( msg );
		}

		/// <summary>
		/// Public and writable, so callers can also choose the transport directly; zero is stMAPI.
		/// </summary>
		public MailServerTypes serverType;
		private String FProfileString;
		private bool bIsWin2K;

		

		public MailSender()
		{
			WindowsIdentity winid = WindowsIdentity.GetCurrent();
			WindowsPrincipal p = new WindowsPrincipal(winid);
			String user = p.Identity.Name;

			using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
			{
				TraceVerbose( Tracer, "MailSender class created at " + System.DateTime.Now.ToString() ) ;
				TraceVerbose( Tracer, "User = " + user);

				PlatformID platform;

				System.OperatingSystem info = System.Environment.OSVersion;
				platform = info.Platform;
				if(platform == PlatformID.Win32NT)
				{
					TraceVerbose( Tracer, "Windows is Win32NT.  Version is " + info.Version.ToString());
				}

				// True only when the OS version is exactly 5.0.
				bIsWin2K = ( info.Version.Major == 5 && info.Version.Minor == 0);
			}

		}

		
		~MailSender()
		{

		}
		private void setProfileStr(String serverName, String mailBoxName)
		{
			using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
			{
				FExchangeServer = serverName;
				FMailBox = mailBoxName;
				// With either part empty, the fields are stored but the transport and profile
				// string stay unchanged.
				if(FExchangeServer == "" || FMailBox == "")
				{
					// not ready 
				}
				else
				{
					serverType = MailServerTypes.stMAPI;
					// Joins server and mailbox with a newline; for example, "mail01" and "bob"
					// give "mail01\nbob".
					FProfileString = FExchangeServer + "\n" + FMailBox;
					TraceVerbose( Tracer, "ProfileString = " +  FProfileString);				
				}
			}
		}


		private bool SendSMTP()
		{
			using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
			{
			bool retVal = false;

				// Created outside the try, so a failure to instantiate the COM class propagates as
				// an exception instead of returning false.
				TISMTPSender.TISMTPSenderClass sender = new TISMTPSender.TISMTPSenderClass() ;

			try
			{
				sender.ServerName = FSMTPServer;
				sender.UserName = FUserName;
				sender.Password = FPassword;
				sender.Subject = FSubject;
				sender.SenderAddress = FSenderAddress;
				sender.RecipientAddress = FRecipient;
				sender.Body = FMessageText;

				// Any exception from sending is traced and swallowed, and the method returns
				// false.
				sender.SendMessage();
				retVal = true;

			}

			catch( System.Exception ex)
			{
				TraceVerbose( Tracer, ex.Message );
			}
			return retVal;
			}
		}
      
		private bool SendExtendedMAPI()
		{
			bool retVal = false;
			using ( MethodTracer Tracer = sm_TraceLevel.TraceError ? new MethodTracer( GetType(), new StackFrame() ) : null )
			{
				try 
				{
					TraceVerbose( Tracer, "Using Extended MAPI Methodology");
					TISMTPSender.MAPISender mail = new TISMTPSender.MAPISenderClass() ;
					// Uses the default MAPI profile. ExchangeServer, MailBox, SenderAddress and
					// UserName are not passed to this sender.
					mail.UseDefaultProfile = true;
					mail.Recipient = FRecipient;
					mail.Password = FPassword;
					mail.Body = FMessageText;
					mail.Subject = FSubject;
					mail.Send();
					retVal = true;
				}
				
				catch (System.Exception ex)
				{
					TraceVerbose( Tracer, ex.Message );
				}
				
				return retVal;
			}
		}
		
		public bool send()
		{
			// Anything other than stSMTP, including integers cast to the enum, goes to Extended
			// MAPI.
			if(serverType == MailServerTypes.stSMTP )
				return SendSMTP();
			else
				return SendExtendedMAPI();
		}

		#region Utils
		
		/// <summary>
		/// Reads a public property or field by name through reflection. A SystemException is
		/// written to the console and null is returned, so null can also mean the read failed.
		/// </summary>
		private static object GetPropValue(object item, string propertyName)
		{
			try
			{
				object[] oParams = new object[0];
				Type myType = item.GetType() ;
				return myType.InvokeMember(propertyName, BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.GetField, null, item ,oParams);
			}
			catch(System.SystemException err)
			{
				Console.WriteLine(String.Format("GetPropValue for {0} Exception: {1} ",propertyName, err.Message));
			}
			return null;
        
		}
		/// <summary>
		/// Sets a public property or field by name; SystemException failures are written only to
		/// the console, so the caller gets no signal.
		/// </summary>
		private static void SetPropValue(object item, string propertyName, object propertyValue)
		{
			try
			{
				object[] oParam = new object[1];
				oParam[0] = propertyValue;
				Type myType = item.GetType();
				myType.InvokeMember(propertyName, BindingFlags.Public | BindingFlags.SetProperty | BindingFlags.SetField, null, item, oParam);
			}
			catch(System.SystemException err)
			{
				Console.WriteLine(String.Format("SetPropValue for {0} Exception: {1} ",propertyName, err.Message));
			}

		}


		#endregion

	}
}
