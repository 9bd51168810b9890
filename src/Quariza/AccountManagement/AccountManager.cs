/*
 * Wraps Windows account APIs (NetApi user and server functions, LSA, LogonUser, LookupAccountName)
 * to authenticate users, reset passwords, unlock accounts, and read lock state, SIDs, full names
 * and password policy for domain or machine accounts. Almost every operation first resolves a
 * target server through GetServer. GetServer keeps the given name when NetServerGetInfo reports
 * that same server name, and otherwise asks NetGetDCName for the domain controller. Buffers
 * returned by NetApi calls are released with NetApiBufferFree, and buffers allocated here with
 * Marshal.AllocHGlobal are released in finally blocks. Failures surface as
 * AccountManagementException carrying a NetApi or Win32 code, and are traced through a per-call
 * MethodTracer. The policy-respecting reset runs ChangePasswordToRandom,
 * ForceUserToChangePasswordOnNextLogon, NetUserChangePassword and
 * RemoveForceUserToChangePasswordOnNextLogonFlag in that order.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections;
using System.Security.Cryptography;
using Quariza.Utils.Diagnostics;


namespace Quariza.AccountManagement
{

	/// <summary>
	/// Stateless apart from the shared trace switch, so one instance can serve any number of calls;
	/// every public method resolves its server again instead of caching it.
	/// </summary>
	public class AccountManager : IAccountManager
	{
		/// <summary>
		/// Shared by all instances. Each method builds a MethodTracer only when this switch enables
		/// error tracing; otherwise traceMethod is null and the TraceError and TraceVerbose helpers
		/// do nothing.
		/// </summary>
		private static TraceSwitch sm_TraceLevel = new TraceSwitch("AccountManagement", "Tracing switch for all account management entities");
	
		/// <summary>
		/// Returns an AuthenticationResult cast to int. It first resolves a server, then performs a
		/// network logon with the credentials, then checks the resulting identity against a local
		/// group. Membership gives NotAuthorized, non-membership gives Success, and any logon or
		/// server failure gives NotAuthenticated rather than an exception.
		/// </summary>
		public int AuthenticateUser(string domainName, string userName, string password)
		{
			// A using statement with a null resource simply skips Dispose, so the null tracer
			// produced when tracing is off is allowed here and in every other method.
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
		
				int result = (int)AuthenticationResult.NotAuthenticated;
				IntPtr hToken = System.IntPtr.Zero;
				
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				
				try
				{
					string domainController = "";
					// Server resolution failures are swallowed on purpose: an unknown domain
					// yields NotAuthenticated instead of propagating the exception from GetServer.
					try
					{
                        domainController = GetServer(domainName);
					}
					catch
					{
                        domainController = "";
					}

                    // The && short-circuits, so LogonUser runs only after a server was resolved.
                    // LogonUser returns nonzero on success and then writes a token handle into
                    // hToken, which the finally block closes.
                    if ((domainController != "") && (SDKNTAccountHelper.LogonUser(userName, domainName, password, (int)SDKNTAccountHelper.LogonType.LOGON32_LOGON_NETWORK, (int)SDKNTAccountHelper.LogonProvider.LOGON32_PROVIDER_DEFAULT, out hToken) != 0))
					{
						WindowsIdentity windowsIdentity = new WindowsIdentity(hToken);
						System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(windowsIdentity);
						
						// The group name is built from the local machine name, so membership is
						// checked against a local group on the machine running this code, not a
						// domain group.
						string roleName = System.Environment.MachineName + @"\Track-It! Password Reset Deny";
						if (principal.IsInRole(roleName))
						{
							result = (int)AuthenticationResult.NotAuthorized;
						}
						else
						{
							result = (int)AuthenticationResult.Success;
						}
					}
					else
					{
						// The exception is built only to read the last Win32 error from the failed
						// LogonUser and trace it when nonzero; it is never thrown, so a bad
						// password is reported through the return value.
						AccountManagementException ex = new AccountManagementException(ErrorCode.AuthenticateUser);
						ex.GetLastWin32Error();
                        if (ex.Win32ErrorCode != 0)
                        {
                            if (traceMethod != null)
                            {
                                traceMethod.TraceError(ex);
                            }
                        }

                        result = (int)AuthenticationResult.NotAuthenticated;
					}
				}
				catch(Exception e)
				{
					// Reached for failures such as WindowsIdentity or IsInRole throwing; these are
					// rethrown as Unexpected, unlike a failed logon, which only returns
					// NotAuthenticated.
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}				
				finally
				{
					// Runs on every path, including the Unexpected rethrow, so the logon token is
					// closed whenever LogonUser produced one.
					if (hToken != System.IntPtr.Zero)
					{
						SDKNTAccountHelper.CloseHandle(hToken);
					}
				}
				
				return result;			
			}
		}
		
		/// <summary>
		/// Sets a user's password in one of two modes. With respectPasswordPolicy, the account
		/// first gets a random password through an administrative set. The password is then changed
		/// from that random value to newPassword with NetUserChangePassword, so the change is
		/// validated like a user change. Without it, the new password is written directly at info
		/// level 1003 after CanUserResetPassword approves the account. Policy-related failures in
		/// either mode are reported as PasswordViolatesPolicy with the minimum length attached.
		/// </summary>
		public void ResetPassword(string domainName, string userName, string newPassword, bool respectPasswordPolicy)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);

                IntPtr pBuffer = IntPtr.Zero;
                try
                {
                    string domainController = this.GetServer(domainName);
                }
                catch
                {

                }

                try
				{
					uint iRetVal = 0;
				
					if (respectPasswordPolicy)
					{
						TraceVerbose(traceMethod, "Mode 1. respectAllPasswordPolicies = true");
						// The returned random password is the only value that lets
						// NetUserChangePassword prove the old password in the next step.
						// ChangePasswordToRandom throws CannotResetPassword when the account is
						// disabled, locked or cannot change its password, so nothing after this
						// line runs in that case.
						string sOldPassword = ChangePasswordToRandom(domainName,userName);
						
						// The expired flag is set before the change and is cleared again in the
						// finally block below, whether or not the change succeeds.
						ForceUserToChangePasswordOnNextLogon(domainName,userName);
						try
						{
							
							// This call receives domainName itself rather than the resolved
							// server. A nonzero return is the NetApi or Win32 error code that is
							// classified below.
							if ((iRetVal = SDKNTAccountHelper.NetUserChangePassword(domainName, userName, sOldPassword, newPassword)) != 0)
							{
								TraceVerbose(traceMethod, "NetUserChangePassword: " + iRetVal.ToString());
								//If error code is returned, ResetAccountPassword for a domain user
								//may indicate that the new password validation rules have been broken
								
								AccountManagementException ex;
								// These three codes are treated as policy violations, and
								// GetPasswordPolicyInfo then adds the detail. For example, with a
								// minimum length of 8 and newPassword "abc", the secondary code
								// becomes PasswordTooShort and MinPasswordLength becomes 8. Any
								// other code is reported as NetUserSetInfo with no secondary code.
								if ((iRetVal == (uint)NetAPIErrorCode.NERR_PasswordTooShort) || (iRetVal == (uint)NetAPIErrorCode.ERROR_INVALID_PASSWORD) || (iRetVal == 1327))
								{
									ex = new AccountManagementException(ErrorCode.PasswordViolatesPolicy);
									ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
									
									PasswordPolicyInfo passwordPolicyInfo = GetPasswordPolicyInfo(domainName, userName, newPassword);
									
									ex.NetApiSecondaryErrorCode = passwordPolicyInfo.ErrorCode;
									ex.MinPasswordLength = passwordPolicyInfo.MinPasswordLength;
								}
								else
								{
									ex = new AccountManagementException(ErrorCode.NetUserSetInfo);
									ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
									ex.NetApiSecondaryErrorCode = default(SecondaryErrorCode);
								}
								
								throw ex;
							}
							else
							{
								TraceVerbose(traceMethod, "Changed password");
							}
						}
						finally
						{
							// Always runs after the change attempt to clear the expired flag. If
							// this call throws, its exception replaces any exception already
							// propagating from the change.
							RemoveForceUserToChangePasswordOnNextLogonFlag(domainName, userName);
						}
					}
					else
					{
						TraceVerbose(traceMethod, "Mode 2. RespectPasswordPolicies = false");
					
						// Receives the account's raw UserInfo1 flags from CanUserResetPassword, so
						// a CannotResetPassword exception can report why the reset was refused.
						int iAccountStatus = 0;
						// Check state first ...
						
						//Declare an IntPtr for buffer
						//And a type of UserInfo1003 sruct so can set password using struct
						IntPtr pBuffer1003 = IntPtr.Zero;
						UserInfo1003 ui1003 = new UserInfo1003();
						Type ui1003Type = typeof(UserInfo1003);
						
						try
						{
							// False when the account is disabled, locked out or marked as unable
							// to change its password.
							if (CanUserResetPassword(domainName, userName, ref iAccountStatus))
							{							
								string domainController = GetServer(domainName);										
								// When the resolved server string is empty, nothing is written and
								// the method returns without error.
								if (domainController.Length > 0)
								{
									// The structure is copied into a freshly allocated unmanaged
									// block of exactly its marshalled size. fDeleteOld is false
									// because the block holds no earlier structure to release.
									ui1003.Password = newPassword;

									//Need to allocate some memory for our buffer
									pBuffer1003 = Marshal.AllocHGlobal(Marshal.SizeOf(ui1003Type));
									//Copy struct to memory
									Marshal.StructureToPtr(ui1003, pBuffer1003, false);
									// NetUserSetInfo at level 1003 changes only the password, as
									// an administrative set, without needing the old password.
									int iParmError = 0;

									//Set the new password
									if ((iRetVal = SDKNTAccountHelper.NetUserSetInfo(domainController, userName, 1003, pBuffer1003, out iParmError)) != 0)
									{
										TraceVerbose(traceMethod, "NetUserSetInfo(1003): " + iRetVal.ToString());
										AccountManagementException ex;
										// The same three codes as in the policy-respecting branch
										// are mapped to PasswordViolatesPolicy, so callers see one
										// error shape from both modes.
										if ((iRetVal == (uint)NetAPIErrorCode.NERR_PasswordTooShort) || (iRetVal == (uint)NetAPIErrorCode.ERROR_INVALID_PASSWORD) || (iRetVal == 1327))
										{
											ex = new AccountManagementException(ErrorCode.PasswordViolatesPolicy);
											ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
											
											PasswordPolicyInfo passwordPolicyInfo = GetPasswordPolicyInfo(domainName, userName, newPassword);
									
											ex.NetApiSecondaryErrorCode = passwordPolicyInfo.ErrorCode;
											ex.MinPasswordLength = passwordPolicyInfo.MinPasswordLength;
										}
										else
										{
											ex = new AccountManagementException(ErrorCode.NetUserSetInfo);
											ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
											ex.NetApiSecondaryErrorCode = default(SecondaryErrorCode);
										}
										
										throw ex;
									}
									else
									{
										TraceVerbose(traceMethod, "Changed password");
									}
								}
							}
							else
							{
								// Carries the user flags read by CanUserResetPassword so callers
								// can tell disabled, locked and cannot-change accounts apart.
								AccountManagementException ex = new AccountManagementException(ErrorCode.CannotResetPassword);
								ex.AccountStatus = iAccountStatus;
								throw ex;
							}
						
						}
						finally
						{
							// DestroyStructure frees the unmanaged copy of the Password string
							// made by StructureToPtr; only after that does FreeHGlobal release the
							// block itself.
							if (pBuffer1003 != IntPtr.Zero)
							{
								Marshal.DestroyStructure(pBuffer1003, ui1003Type);
								Marshal.FreeHGlobal(pBuffer1003);
							}
						}
					}
				}
				catch(AccountManagementException ex)
				{
					// Exceptions already typed as AccountManagementException keep their error
					// codes and are only traced before rethrowing.
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception e)
				{
					// Any other failure, for example from marshalling, is wrapped as Unexpected
					// with the original as the inner exception.
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}	
				finally
				{
					if (pBuffer != System.IntPtr.Zero)
					{
						SDKNTAccountHelper.CloseHandle(pBuffer);
					}
				}
			}
		}
		
		/// <summary>
		/// Grants a named account right or privilege. It looks up the account's SID, opens the LSA
		/// policy with all-access rights, adds the single right and closes the policy. It throws
		/// Unexpected when the SID is missing or either LSA call reports a nonzero Win32 error.
		/// </summary>
		public void AddUserAccountRight(string strDomain, string strUser, string strPrivilegeName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				LSA_UNICODE_STRING[] rights;
				LSA_OBJECT_ATTRIBUTES objectAttributes;
				LSA_UNICODE_STRING username = default(LSA_UNICODE_STRING);
				IntPtr accountSid;
				IntPtr policyHandle;
				uint returnCode = 0;
				uint winErrorCode = 0;

				// GetUserAccountSIDPointer throws on lookup failure, so an unknown account ends
				// the method here with its exception rather than at the check below.
				accountSid = GetUserAccountSIDPointer(strDomain, strUser);
				
				if(accountSid != IntPtr.Zero)
				{
                    objectAttributes = new LSA_OBJECT_ATTRIBUTES();

					// Zeroed object attributes and a zeroed system name are passed to
					// LsaOpenPolicy.
					objectAttributes.Length = 0;
					objectAttributes.RootDirectory = IntPtr.Zero;
					objectAttributes.Attributes = 0;
					objectAttributes.SecurityDescriptor = IntPtr.Zero;
					objectAttributes.SecurityQualityOfService = IntPtr.Zero;
                    
                    username = default(LSA_UNICODE_STRING);
                    policyHandle = IntPtr.Zero;

                    returnCode = SDKNTAccountHelper.LsaOpenPolicy(ref username, ref objectAttributes, (uint)SDKNTAccountHelper.LSAPolicyAccessRights.POLICY_ALL_ACCESS, out policyHandle);
                    
                    // LSA functions return NTSTATUS values; converting them gives a Win32 code
                    // where 0 means success, which is the only value checked afterwards.
                    winErrorCode = SDKNTAccountHelper.LsaNtStatusToWinError(returnCode);

					if(winErrorCode == 0)
					{
						// LSA_UNICODE_STRING lengths are in bytes of UTF-16. Length excludes the
						// terminator and MaximumLength includes it. For a 19-character name,
						// Length is 38 and MaximumLength is 40.
						rights = new LSA_UNICODE_STRING[] { default(LSA_UNICODE_STRING) };
						rights[0].Buffer = Marshal.StringToHGlobalUni(strPrivilegeName);
						rights[0].Length = (ushort)(strPrivilegeName.Length * 2);
						rights[0].MaximumLength = (ushort)((strPrivilegeName.Length + 1) * 2);
					
						// The final argument is the number of entries in rights, here one. The
						// policy handle is closed right after, regardless of the result.
						returnCode = SDKNTAccountHelper.LsaAddAccountRights(policyHandle, accountSid, rights, 1);
						winErrorCode = SDKNTAccountHelper.LsaNtStatusToWinError(returnCode);
						
						SDKNTAccountHelper.LsaClose(policyHandle);
					}
				}

				// The exception carries the thread's last Win32 error read by GetLastWin32Error,
				// rather than winErrorCode, and is traced only when that error is nonzero.
				if(winErrorCode != 0 || accountSid == IntPtr.Zero)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected);
					ex.GetLastWin32Error();
                    if (ex.Win32ErrorCode != 0)
                    {
                        if (traceMethod != null)
                        {
                            traceMethod.TraceError(ex);
                        }
                    }
					throw ex;
				}

				// Reached only when no exception was thrown above, so the SID is released only on
				// the success path.
				if(accountSid != IntPtr.Zero)
					SDKNTAccountHelper.FreeSid(accountSid);
			}
		}
		
		/// <summary>
		/// Clears the lockout bit on an account. CanUserUnlockAccount must first confirm the
		/// account is locked and not disabled. The current UserInfo1 flags are then read, and the
		/// flags are written back without UF_LOCKOUT at info level 1008, which sets only the flags.
		/// </summary>
		public void UnlockAccount(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				IntPtr pInfo100 = System.IntPtr.Zero; //Must destroy with NetApiBufferFree()
				UserInfo1008 ui1008 = new UserInfo1008();
				Type ui1008Type = typeof(UserInfo1008);

				IntPtr pBuffer1008 = System.IntPtr.Zero;
				try
				{
					int iAccountStatus = 0;
					// Fails with CannotUnlockPassword when the account is not locked or is
					// disabled.
					if (CanUserUnlockAccount(domainName, userName, ref iAccountStatus))
					{
						string domainController = GetServer(domainName);			
						uint status = 0;
						if (domainController.Length>0)
						{								
							//First get userinfo1 structure
							if ((status = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 1, out pInfo100)) != 0)
							{
								AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserGetInfo);
								ex.NetApiErrorCode = (NetAPIErrorCode)status;
								throw ex;
							}
							UserInfo1 ui = (UserInfo1)Marshal.PtrToStructure(pInfo100, typeof(UserInfo1));

							//Turn off the UF_FLAGS LOCKOUT flag
							if ((ui.Flags & (int)SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT) == (int)SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT)
							{
								// XOR toggles the bit. Because the enclosing check guarantees
								// UF_LOCKOUT is set, this clears it and leaves every other flag as
								// read. For example, flags 0x10 | 0x200 become 0x200 if 0x10 is
								// the lockout bit.
								ui1008.Flags = ui.Flags ^ (int)SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT;
				
								pBuffer1008 = Marshal.AllocHGlobal(Marshal.SizeOf(ui1008Type));
								//Copy struct to memory
								Marshal.StructureToPtr(ui1008, pBuffer1008, false);
								int iParmError = 0;
					
								if ((status = SDKNTAccountHelper.NetUserSetInfo(domainController, userName, 1008, pBuffer1008, out iParmError)) != 0)
								{
									AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserSetInfo);
									ex.NetApiErrorCode = (NetAPIErrorCode)status;
									throw ex;
								}
							}
						}
					}
					else
					{
						// AccountStatus holds the flags read by CanUserUnlockAccount, which lets
						// callers distinguish "not locked" from "disabled".
						AccountManagementException ex = new AccountManagementException(ErrorCode.CannotUnlockPassword);
						ex.AccountStatus = iAccountStatus;
						throw ex;
					}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}	
				finally
				{
					// Both buffers are released here on every path: one came from NetUserGetInfo
					// and the other from AllocHGlobal.
					if (pInfo100 != System.IntPtr.Zero)
						SDKNTAccountHelper.NetApiBufferFree(pInfo100); //Must Do this, memory leak occurs otherwise

					if (pBuffer1008 != System.IntPtr.Zero)
					{
						Marshal.DestroyStructure(pBuffer1008, ui1008Type);
						Marshal.FreeHGlobal(pBuffer1008);
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the level-1 user flags have UF_LOCKOUT set. It returns false when
		/// the resolved server string is empty, and throws NetUserGetInfo when the user cannot be
		/// read.
		/// </summary>
		public bool IsAccountLocked(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);

				bool lockResult = false;

				uint status = 0;
				IntPtr pInfo100 = System.IntPtr.Zero; //Must destroy with NetApiBufferFree() 
				try
				{
					string domainController = GetServer(domainName);			
				
					if (domainController.Length > 0)
					{								
						//First get userinfo1 structure
						if ((status = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 1, out pInfo100)) != 0)
						{
							AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserGetInfo);
							ex.NetApiErrorCode = (NetAPIErrorCode)status;
							throw ex;
						}
						UserInfo1 ui = (UserInfo1)Marshal.PtrToStructure(pInfo100, typeof(UserInfo1));
						if ((ui.Flags & (int)SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT) == (int)SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT)
						{
							lockResult = true;
						}
					}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception ex)
				{
					AccountManagementException accountManagementException = new AccountManagementException(ErrorCode.Unexpected, ex);
					TraceError(traceMethod, accountManagementException);
					throw accountManagementException;
				}	
				finally
				{
					if (pInfo100 != System.IntPtr.Zero)
					{
						SDKNTAccountHelper.NetApiBufferFree(pInfo100); //Must Do this, memory leak occurs otherwise
					}
				}
				return lockResult;
			}
		}

		//domain\username
		//username

		public void SplitUpUsername(string strCompleteUserName, ref string strDomain, ref string strUserName)
		{
			 //Account Names may contain spaces, they 
			 //		cannot contain /\[]:|<>+=;,?*@
			 //
			 //Account domains may contains spaces, but cannot contain  ;:"/\|,<>*=+[]%

			strDomain = "";
			// Defaults for input without a backslash: the domain is empty and the whole string is
			// the user name.
			strUserName = strCompleteUserName;

			//Check using Domain\username format
			int index = strCompleteUserName.IndexOf(@"\");
			// index > 0 means a leading backslash, as in "\alice", is not treated as a separator.
			// Only the first backslash splits: "CORP\alice" gives index 4 and remain 6, so the
			// domain is "CORP" and the user is "alice"; "A\B\C" gives domain "A" and user "B\C".
			if (index > 0)
			{
				int remain = strCompleteUserName.Length - index;
				if (remain>0)
				{
					strDomain = strCompleteUserName.Remove(index, remain);
					strUserName = strCompleteUserName.Remove(0, index + 1);
				}				
			}
			
		}


		/// <summary>
		/// Returns an unmanaged SID buffer allocated with AllocHGlobal, which the caller must
		/// release. LookupAccountName is called twice: first with no buffers to learn the SID and
		/// domain sizes, then with buffers of those sizes. A null system name makes the lookup run
		/// on the local machine.
		/// </summary>
		public IntPtr GetUserAccountSIDPointer(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				// sid - Structure to hold a Win32 Security IDentifier (SID)
				IntPtr sid = System.IntPtr.Zero;
				IntPtr ptrSid = System.IntPtr.Zero; // pointer to the SID
	    		
				try
				{
					int size=0;
					StringBuilder DomainName=null;
					int domainBufferSize=0;
					int sidType=0;
					// Builds the lookup name, for example "CORP" and "alice" give "CORP\alice",
					// while an empty domain gives just "alice".
					string domainAndAccount = (domainName.Length > 0) ? domainName + @"\" + userName : userName;

					// The result of this sizing call is ignored; it only fills size and
					// domainBufferSize.
					SDKNTAccountHelper.LookupAccountName(
						null, 
						domainAndAccount, 
						ptrSid,  
						ref size, 
						DomainName, 
						ref domainBufferSize, 
						ref sidType);

					DomainName = new StringBuilder(domainBufferSize);
					ptrSid = Marshal.AllocHGlobal(size);

					// LookupAccountName returns zero on failure, and the Win32 error is captured
					// into the exception.
					if(SDKNTAccountHelper.LookupAccountName(null, domainAndAccount, ptrSid, ref size, DomainName, ref domainBufferSize, ref sidType) == 0)
					{
						AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected);
						ex.GetLastWin32Error();
						throw ex;
					}

					sid = ptrSid;
				}
				catch(AccountManagementException e)
				{
					TraceError(traceMethod, e);
					throw e;
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}

				return sid;
			}
		}

		/// <summary>
		/// Returns the SID in its string form by looking up the SID buffer and converting it with
		/// ConvertSidToStringSid. The buffer is released in the finally block on every path.
		/// </summary>
		public string GetUserAccountSID(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);

				string retSID = "";		
		
				IntPtr ptrSid = System.IntPtr.Zero; // pointer to the SID
				string tempSID = ""; // string form of the SID				
				
				try
				{
					ptrSid = GetUserAccountSIDPointer(domainName, userName);					
					
					// Zero means the conversion failed; tempSID is only copied to the result after
					// a successful call.
					if(SDKNTAccountHelper.ConvertSidToStringSid(ptrSid, ref tempSID) == 0)
					{
						AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected);
						ex.GetLastWin32Error();
						throw ex;
					}
					
					retSID = tempSID;
				}
				catch(AccountManagementException e)
				{
					TraceError(traceMethod, e);
					throw e;
				}
				catch(Exception  e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}
				finally
				{
					if (ptrSid != System.IntPtr.Zero)
						Marshal.FreeHGlobal(ptrSid);
				}

				return retSID;
			}
		}

		/// <summary>
		/// Returns the part before the first backslash in the current process identity's name, for
		/// example "CORP" from "CORP\alice". A name without a backslash is returned whole, and any
		/// failure yields an empty string.
		/// </summary>
		public string GetDomainName()
		{
            using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				string result = "";		
				try
				{
					//Get Current User
					WindowsIdentity currentUser;
					currentUser = WindowsIdentity.GetCurrent();
					
					//Name is in Form "DomainName\Username"
					string[] nameParts;
					nameParts = currentUser.Name.Split('\\');
					
					result = nameParts[0];
				}
				catch
				{
				}

				return result;
			}
		}

		/// <summary>
		/// Reads the user's full name from info level 20 on the resolved server. It returns an
		/// empty string when the server string is empty and throws NetUserGetInfo when the user
		/// cannot be read.
		/// </summary>
		public string GetUserFullName(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				string fullName = "";
				uint status = 0;
				IntPtr pInfo20 = System.IntPtr.Zero; //Must destroy with NetApiBufferFree() 

				try
				{
					string domainController = GetServer(domainName);
				
					if (domainController.Length > 0)
					{								
						//First get userinfo20 structure
						if ((status = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 20, out pInfo20)) != 0)
						{
							TraceVerbose(traceMethod, "NetUserGetInfo: " + status.ToString());
							AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserGetInfo);
							ex.NetApiErrorCode = (NetAPIErrorCode)status;
							throw ex;
						}
						fullName = ((UserInfo20)Marshal.PtrToStructure(pInfo20,typeof(UserInfo20))).FullName;
					}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception ex)
				{
					AccountManagementException accountManagementException = new AccountManagementException(ErrorCode.Unexpected, ex);
					TraceError(traceMethod, accountManagementException);
					throw accountManagementException;
				}	
				finally
				{
					if (pInfo20 != System.IntPtr.Zero)
					{
						SDKNTAccountHelper.NetApiBufferFree(pInfo20); //Must Do this, memory leak occurs otherwise
					}
				}
				return fullName;
			}
		}
		
		/// <summary>
		/// Decides whether domainName names a server or a domain. NetServerGetInfo is queried on
		/// "\\" + domainName. If it succeeds and the reported server name equals domainName
		/// ignoring case, that name is used directly. Otherwise NetGetDCName supplies the domain
		/// controller name, and a failure there throws NetGetDCName. Both NetApi buffers are freed
		/// in finally.
		/// </summary>
		private string GetServer(string domainName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName);	
				uint status = 0;
				string server = "";
				IntPtr pInfo100 = System.IntPtr.Zero; //Must destroy with NetApiBufferFree() 
				IntPtr pBuffer = System.IntPtr.Zero;
				try
				{
					//Use DomainName or Server Name?
					//ServerInfo100 has a structure with a server and domain names in it
					//if the DomainName param = servername, then it is a server name that we have

					string sClusterServerName = @"\\" + domainName;
					
						status = SDKNTAccountHelper.NetServerGetInfo(sClusterServerName, 100, out pInfo100);

						TraceVerbose(traceMethod, "NetServerGetInfo: " + status.ToString());	
					
						if (status == 0)
						{															
							ServerInfo100 serverInfo = (ServerInfo100)Marshal.PtrToStructure(pInfo100, typeof(ServerInfo100));
							// The case-insensitive match covers a machine name passed as the
							// domain; a domain name that also answers NetServerGetInfo under a
							// different server name falls through to the controller lookup.
							if (string.Compare(domainName,serverInfo.ServerName, true) == 0)
							{
								//We have a server (not a domain) on our hands
								server = domainName;
							}
							else
							{
								//We have a domain - get the PDC for it!
								status = SDKNTAccountHelper.NetGetDCName(null, domainName, out pBuffer);
                                
								TraceVerbose(traceMethod, "NetGetDCName: " + status.ToString());
								if (status == 0)
								{
									// The controller name is copied into a managed string before
									// the finally block frees pBuffer.
									server = Marshal.PtrToStringUni(pBuffer);
								}
								else
								{
									AccountManagementException ex = new AccountManagementException(ErrorCode.NetGetDCName);
									ex.NetApiErrorCode = (NetAPIErrorCode)status;
									throw ex;
								}
							}
						}
						else
						{
							//We have a domain - get the PDC for it!
							status = SDKNTAccountHelper.NetGetDCName(null, domainName, out pBuffer);
                            
							TraceVerbose(traceMethod, "NetGetDCName: " + status.ToString());
							if (status == 0)
							{
								server = Marshal.PtrToStringUni(pBuffer);
							}
							else
							{
								AccountManagementException ex = new AccountManagementException(ErrorCode.NetGetDCName);
								ex.NetApiErrorCode = (NetAPIErrorCode)status;
								throw ex;
							}
						}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception ex)
				{
					AccountManagementException accountManagementException = new AccountManagementException(ErrorCode.Unexpected, ex);
					TraceError(traceMethod, accountManagementException);
					throw accountManagementException;
				}	
				finally
				{
					if (pInfo100 != System.IntPtr.Zero)
					{
						SDKNTAccountHelper.NetApiBufferFree(pInfo100); //Must Do this, memory leak occurs otherwise
					}
					if (pBuffer != System.IntPtr.Zero)
					{
						SDKNTAccountHelper.NetApiBufferFree(pBuffer); //Must Do this, memory leak occurs otherwise
					}
				}
				return server;
			}
		}

		
		
		/// <summary>
		/// Gives the account a random password through an administrative set and returns it. It
		/// first confirms the account can be reset, then sizes the password from the policy
		/// minimum; GenerateRandomString raises any size below 8 to 8. Throws CannotResetPassword
		/// when the account is disabled, locked or cannot change its password.
		/// </summary>
		private string ChangePasswordToRandom(string domainName, string userName) 
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				int AccountStatus = 0;
				string newPassword = "";
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				
				//Check user is allowed to reset password !
				if (CanUserResetPassword(domainName, userName, ref AccountStatus)) 
				{
					//Generate a random password
					PasswordPolicyInfo passwordPolicyInfo = GetPasswordPolicyInfo(domainName, userName, "");
					newPassword = GenerateRandomString(passwordPolicyInfo.MinPasswordLength);

					SetUserPassword(domainName, userName, newPassword);			
				}
				else
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.CannotResetPassword);
					ex.AccountStatus = AccountStatus;
					throw ex;
				}
				return newPassword;
			}
		}

		/// <summary>
		/// Clears the PasswordExpired field by reading the full info level 3 record, changing that
		/// one field and writing the record back at level 3.
		/// </summary>
		private void RemoveForceUserToChangePasswordOnNextLogonFlag(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				// status starts at 1, so unless NetUserSetInfo actually runs and returns 0, the
				// finally block throws NetUserSetInfo; an empty server string therefore also ends
				// in an exception.
				uint status = 1;
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				try
				{
					IntPtr pBuffer = System.IntPtr.Zero;
					IntPtr pInfo3 = System.IntPtr.Zero;
					Type typeUserInfo3 = typeof(UserInfo3);

					string domainController = GetServer(domainName);
			
					if (domainController.Length > 0)
					{
						status = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 3, out pInfo3);

						UserInfo3 uInfo3 = (UserInfo3)Marshal.PtrToStructure(pInfo3,typeof(UserInfo3));
																		
						//Set password expired to zero in structure
						uInfo3.PasswordExpired = 0;
					
						//Allocate memory, and copy using memptr pass in buffer type UserInfo3
						pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeUserInfo3));
						Marshal.StructureToPtr(uInfo3, pBuffer, false);

						int iParmError = 0;
						status = SDKNTAccountHelper.NetUserSetInfo(domainController, userName, 3, pBuffer, out iParmError);
						TraceVerbose(traceMethod, "NetUserSetInfo(3): " + status.ToString());
					}
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}
				finally
				{
					// This check runs even after the catch block has thrown, and an exception
					// thrown here replaces that one.
					if (status != 0)
					{
						AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserSetInfo);
						ex.NetApiErrorCode = (NetAPIErrorCode)status;
						throw ex;
					}						
					else
					{
						TraceVerbose(traceMethod, "User must change password on next loggon");
					}
				}						
			}
		}

		/// <summary>
		/// Marks the account's password as expired by reading the info level 3 record, setting
		/// PasswordExpired to 1 and writing the whole record back at level 3. As in the clearing
		/// method, status starts at 1, so the finally block throws unless the set call runs and
		/// returns 0.
		/// </summary>
		private void ForceUserToChangePasswordOnNextLogon(string domainName, string userName)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				uint status = 1;
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				try
				{
				
					IntPtr pBuffer = System.IntPtr.Zero;
					IntPtr pInfo3 = System.IntPtr.Zero;
					Type typeUserInfo3 = typeof(UserInfo3);

					string domainController = GetServer(domainName);
		
					if (domainController.Length > 0)
					{
						status = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 3, out pInfo3);

						UserInfo3 uInfo3 = (UserInfo3)Marshal.PtrToStructure(pInfo3,typeof(UserInfo3));
										
						//Set password expired if Desired
						uInfo3.PasswordExpired = 1;
					
						//Allocate memory, and copy using memptr pass in buffer type UserInfo3
						pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeUserInfo3));
						Marshal.StructureToPtr(uInfo3, pBuffer, false);
					
						//EXTREMELY IMPORTANT. -- UserInfo3 MUST be the parm in the kernel call!!!!!!!!!!!!!!!!!!!
						//F A I L S otherwise!!
						int iParmError = 0;
						status = SDKNTAccountHelper.NetUserSetInfo(domainController, userName, 3, pBuffer, out iParmError);
						TraceVerbose(traceMethod, "NetUserSetInfo(3): " + status.ToString());
					}
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}
				finally
				{
					if (status != 0)
					{
						AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserSetInfo);
						ex.NetApiErrorCode = (NetAPIErrorCode)status;
						throw ex;
					}						
				}			
							
			}
		}

		/// <summary>
		/// Accepts the null tracer produced when tracing is off, so callers need no null check of
		/// their own.
		/// </summary>
		private void TraceError(MethodTracer Tracer, Exception exception)
		{
			if (Tracer != null)
			{
				Tracer.TraceError(exception);
			}
		}

		private void TraceVerbose(MethodTracer Tracer, string msg)
		{
			if (Tracer != null)
			{
				Tracer.TraceVerbose(msg);
			}
		}


		///
		/// RandomPass implmentation follows
		///
		///
		private string GenerateRandomString(int size)
		{
			// Builds a password of max(size, 8) characters. For each position, a fresh random byte
			// modulo 4 picks one of the four lists, and stream[i] modulo that list's length picks
			// the character. For example, byte 7 selects list 3, the symbols, and stream[i] = 200
			// in the digits list gives index 0, "0". Whole strings are regenerated until all four
			// lists have been used.
			string randomString = string.Empty;
            
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				try
				{
					// Set minimum of 8 characters
					size = (size >= 8 ? size : 8);

				
					// Generate random number
					byte[] stream = new byte[size];
					RNGCryptoServiceProvider streamGenerator = new RNGCryptoServiceProvider();
					streamGenerator.GetBytes(stream);
				
					// Define character lists to choose from
					string[] alpha = new string[] { "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z" };
					string[] ALPHA = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "K", "M", "N", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
					string[] numbers = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };	
					string[] symbols = new string[] { "!", "$", "#", "%", "@", "^", "&", "*", "(", ")", "-", "=", "[", "]", ";", ",", ".", "_", "+", "{", "}", "|", ":", "<", ">", "?", "~", "`", "~", "`" };

					// Set up ArrayList of character lists
					ArrayList genarray = new ArrayList();
					ArrayList gen = new ArrayList();

					// Initialize lists, use what you need
					genarray.Add(alpha);		// add lower case alpha characters
					genarray.Add(ALPHA);		// add alpha uppercase characters
					genarray.Add(numbers);		// add numeric characters
					genarray.Add(symbols);		// add special symbol characters
				
					// Generate random alphanumberic string
					int giveUpOnTryCount = 0;
					// gen holds the distinct list indexes used in the current attempt. The loop
					// stops once four were seen or after 1000 attempts, and in the latter case the
					// last string is returned anyway. stream is generated once, so retries change
					// only the list choices.
					while (gen.Count < 4 && giveUpOnTryCount < 1000)
					{ //Make sure there is 4 different character patterns
						randomString = "";
						giveUpOnTryCount++;
						gen.Clear();
				
						for (int i = 0; i < size; i++) 
						{				
							//Get A Random Number between 0 and the num of lists in genarray
							byte[] nextRand = new byte[1];
							RNGCryptoServiceProvider indexGenerator = new RNGCryptoServiceProvider();
							indexGenerator.GetBytes(nextRand);
							int index = nextRand[0] % genarray.Count;
						
							//Get random element from one of the char lists
							string[] charelem = (string[])genarray[index];
							int rand = stream[i] % charelem.Length;
						
							//Add this random char to the id
							randomString += charelem[rand];

							//Keep track of character type used
							if (!gen.Contains(index))
								gen.Add(index);
						}
					}	

					TraceVerbose(traceMethod, "Found on try: " + giveUpOnTryCount);
				}
				catch
				{
					// Fallback when generation throws: the current UTC time as text with spaces
					// removed. If it is longer than 10 characters, the last 10 are kept, written
					// twice and followed by a fixed suffix; for example, 17 characters become 24.
					randomString = DateTime.Now.ToUniversalTime().ToString();

					randomString = randomString.Replace(" ", "");
					randomString = randomString.Trim();
					if (randomString.Length > 10)
					{
						randomString = randomString.Remove(0, randomString.Length - 10);
						randomString = randomString + randomString + "H4*m";
					}

					TraceVerbose(traceMethod, "Could not find. Used alternative");
				}
			}
			return randomString;
		}

		/// <summary>
		/// Sets the password administratively at info level 1003, without the old password. Any
		/// nonzero return is reported as NetUserSetInfo, with no policy classification.
		/// </summary>
		private void SetUserPassword(string domainName, string userName, string newPassword)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);
				IntPtr pBuffer1003 = IntPtr.Zero;
				UserInfo1003 ui1003 = new UserInfo1003();
				Type ui1003Type = typeof(UserInfo1003);
				
				try
				{
					uint iRetVal = 0;

					string domainController = GetServer(domainName);
					
					if (domainController.Length > 0)
					{
						ui1003.Password = newPassword;

						//Need to allocate some memory for our buffer
						pBuffer1003 = Marshal.AllocHGlobal(Marshal.SizeOf(ui1003Type));
						//Copy struct to memory
						Marshal.StructureToPtr(ui1003, pBuffer1003, false);
						int iParmError = 0;

						iRetVal = SDKNTAccountHelper.NetUserSetInfo(domainController, userName, 1003, pBuffer1003, out iParmError);
						TraceVerbose(traceMethod, "NetUserSetInfo(1003): " + iRetVal.ToString());
						if (iRetVal != 0)
						{
							TraceVerbose(traceMethod, "Random Password failed!!!!");
							AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserSetInfo);
							ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
							throw ex;
						}
					}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}
				finally
				{
					if (pBuffer1003 != IntPtr.Zero)
					{
						Marshal.DestroyStructure(pBuffer1003, ui1003Type);
						Marshal.FreeHGlobal(pBuffer1003);
					}
				}					
			}
		}

		/// <summary>
		/// Returns false when any of UF_ACCOUNTDISABLE, UF_LOCKOUT or UF_PASSWD_CANT_CHANGE is set,
		/// and copies the raw flags into AccountStatus. When the server string is empty, it returns
		/// true without reading the account and leaves AccountStatus unchanged.
		/// </summary>
		private bool CanUserResetPassword(string domainName, string userName, ref int AccountStatus)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				bool retVal = true;
				uint iRetVal = 0;
				IntPtr pInfo100 = System.IntPtr.Zero; //Must destroy with NetApiBufferFree()
			
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);	
				
				try
				{
					string domainController = GetServer(domainName);
					
					if (domainController.Length > 0)
					{
						iRetVal = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 1, out pInfo100);
						TraceVerbose(traceMethod, "NetUserGetInfo(1): " + iRetVal.ToString());
						if (iRetVal == 0)
						{
							//Check various bits in the flags UF_ACCOUNTDISABLE, UF_LOCKOUT, UF_PASSWD_CANT_CHANGE
							UserInfo1 ui = (UserInfo1)Marshal.PtrToStructure(pInfo100,typeof(UserInfo1));
							AccountStatus = ui.Flags;

							if ((ui.Flags & (int)(SDKNTAccountHelper.UserInfo1Flags.UF_ACCOUNTDISABLE | SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT | SDKNTAccountHelper.UserInfo1Flags.UF_PASSWD_CANT_CHANGE)) != 0)
							{
								retVal = false;
							}
						}
						else
						{
							AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserGetInfo);
							ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
							throw ex;
						}
					}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}
				finally
				{
					if (pInfo100!=System.IntPtr.Zero)
						SDKNTAccountHelper.NetApiBufferFree(pInfo100); //Must Do this, memory leak occurs otherwise
				}

				return retVal;
			}
			
		}

		/// <summary>
		/// Returns true only when the account is locked out and not disabled, and copies the raw
		/// flags into AccountStatus. For example, locked plus disabled gives false, and neither bit
		/// set also gives false. An empty server string returns true without a check.
		/// </summary>
		private bool CanUserUnlockAccount(string domainName, string userName, ref int AccountStatus)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				TraceVerbose(traceMethod, "Domain: " + domainName + " User: " + userName);	
			
				bool retVal = true;
				uint iRetVal = 0;
				IntPtr pInfo100 = System.IntPtr.Zero; //Must destroy with NetApiBufferFree()
			
				try
				{
					string domainController = GetServer(domainName);
					if (domainController.Length > 0)
					{
						iRetVal = SDKNTAccountHelper.NetUserGetInfo(domainController, userName, 1, out pInfo100);
						TraceVerbose(traceMethod, "NetUserGetInfo(1): " + iRetVal.ToString());
						if (iRetVal == 0)
						{
							UserInfo1 ui = (UserInfo1)Marshal.PtrToStructure(pInfo100,typeof(UserInfo1));
							AccountStatus = ui.Flags;
					
							//Check various bits in the flags UF_LOCKOUT, UF_ACCOUNTDISABLE
							if ( ((ui.Flags & (int)(SDKNTAccountHelper.UserInfo1Flags.UF_LOCKOUT)) == 0 ) ||
								((ui.Flags & (int)(SDKNTAccountHelper.UserInfo1Flags.UF_ACCOUNTDISABLE)) != 0 ) )
							{
								retVal = false;
							}
						}
						else
						{
							AccountManagementException ex = new AccountManagementException(ErrorCode.NetUserGetInfo);
							ex.NetApiErrorCode = (NetAPIErrorCode)iRetVal;
							throw ex;
						}
					}
				}
				catch(AccountManagementException ex)
				{
					TraceError(traceMethod, ex);
					throw ex;
				}
				catch(Exception e)
				{
					AccountManagementException ex = new AccountManagementException(ErrorCode.Unexpected, e);
					TraceError(traceMethod, ex);
					throw ex;
				}
				finally
				{
					if (pInfo100!=System.IntPtr.Zero)
						SDKNTAccountHelper.NetApiBufferFree(pInfo100); //Must Do this, memory leak occurs otherwise
				}

				return retVal;
			}
			
		}

		/// <summary>
		/// Reads the minimum password length from NetUserModalsGet level 0 and compares newPassword
		/// with it. ErrorCode stays Unknown unless the password is shorter, in which case it
		/// becomes PasswordTooShort: with a minimum of 7, "Pass1" (5 characters) is too short.
		/// Every failure is swallowed, leaving the defaults.
		/// </summary>
		public PasswordPolicyInfo GetPasswordPolicyInfo(string domainName, string userName, string newPassword)
		{
			using (MethodTracer traceMethod = (sm_TraceLevel.TraceError ? new MethodTracer(this.GetType(), new StackFrame()) : null))
			{
				PasswordPolicyInfo passwordPolicyInfo = new PasswordPolicyInfo();
				passwordPolicyInfo.ErrorCode = SecondaryErrorCode.Unknown;

				try
				{
					string server = GetServer(domainName);
					if (server.Length > 0)
					{
						IntPtr pInfo = IntPtr.Zero;
						if (SDKNTAccountHelper.NetUserModalsGet(server, 0, out pInfo) == 0)
						{
							UserModalsInfo0 userModalsInfo0 = (UserModalsInfo0)Marshal.PtrToStructure(pInfo, typeof(UserModalsInfo0));
							passwordPolicyInfo.MinPasswordLength = userModalsInfo0.MinPasswordLen;

							// Called with "" from ChangePasswordToRandom, where any positive
							// minimum marks PasswordTooShort; that caller uses only
							// MinPasswordLength.
							if (newPassword.Length < userModalsInfo0.MinPasswordLen)
							{
								passwordPolicyInfo.ErrorCode = SecondaryErrorCode.PasswordTooShort;
							}
						}
					}
				}
				catch
				{

				}
				return passwordPolicyInfo;
			}
		}
	}
}
