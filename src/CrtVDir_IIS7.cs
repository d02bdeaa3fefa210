/*
 * Command-line tool that turns a verb and its arguments into one IIS configuration change or alias
 * check, carried out through WebManager. Main creates an instance, and ParseParms stores the
 * arguments in fields and picks the operation. When there are no arguments, or parsing fails, Main
 * prints the usage text. Otherwise DoAction builds a WebManager and calls the method that matches
 * the operation. Main maps the outcome to an exit code: -999 or -888 for alias validation
 * failures, 1 for any other exception, and 0 otherwise.
 */
using System;

namespace CrtVDir_IIS7
{
	/// <summary>
	/// InvalidAliasNameException.
	/// </summary>
	public class InvalidAliasNameException : System.Exception
	{
		public InvalidAliasNameException(string message)
			: base(message)
		{
		}
	}

	public class AliasExistWithDifferentName : System.Exception
	{
		public AliasExistWithDifferentName(string message)
			: base(message)
		{
		}
	}

	class CrtVDir_IIS7
	{
		#region Constants

		/// <summary>
		/// Exit codes of VD, also returned by WebManager.ValidateAliasName.
		/// </summary>
		internal const int ERROR_INVALID_ALIASNAME = -999;
		/// <summary>
		/// ValidateAliasName returns 0 when the alias is free or already maps to the same folder,
		/// so these codes must stay nonzero and distinct from each other and from 1.
		/// </summary>
		internal const int ERROR_ALIAS_EXIST_DIFF_NAME = -888;

		#endregion

		#region Types

		/// <summary>
		/// Supported operations.
		/// </summary>
		private enum opType
		{
			CREATE_VIR_DIR,
			DELETE_VIR_DIR,
			ADD_ISAPI_CGI_PERMISSION,
			REMOVE_ISAPI_CGI_PERMISSION,
			VALIDATE_ALIAS_NAME
		}
		#endregion

		#region Class Member Declarations

		private opType operation;
		private String virDirAlias;
		private String virDirPath;
		/// <summary>
		/// Used when CD gets only three arguments. BuildAccessPolicyStr turns the bits into a
		/// policy string: 1 gives Read, 4 gives Execute and 512 gives Script, so 5 becomes "Read,
		/// Execute".
		/// </summary>
		private int permissions = 1;
		private String isapiCgiPath;
		private String isapiCgiDesc;
		/// <summary>
		/// Stays false when CRISAPICGI gets only three arguments.
		/// </summary>
		private bool isapiCgiAllowed;
		private String AliasName;
		private String VirtualDirectoryPath;
		private String LogFilePath;

		#endregion

		// main entry
		static int Main(string[] args)
		{
			CrtVDir_IIS7 thisApp = new CrtVDir_IIS7();

			try
			{
				// The length test must come first, because ParseParms reads args[0] without
				// checking it.
				if (args.Length == 0 || !thisApp.ParseParms(args))
				{
					thisApp.ShowBanner();
				}
				else
				{
					thisApp.DoAction();
				}
			}
			catch (InvalidAliasNameException error)
			{
				System.Console.WriteLine(error.Message);
				return ERROR_INVALID_ALIASNAME;
			}
			catch (AliasExistWithDifferentName error)
			{
				System.Console.WriteLine(error.Message);
				return ERROR_ALIAS_EXIST_DIFF_NAME;
			}
			catch (ApplicationException error)
			{
				// Specific catches must precede this one. Failures to reach the server manager,
				// the configuration or the site arrive here and exit with 1.
				System.Console.WriteLine(error.Message);
				return 1;
			}
			catch (System.Exception error)
			{
				System.Console.WriteLine(error.Message);
				return 1;
			}

			// Also returned after the usage banner is shown.
			return 0;
		}

		// Executes the requested command.
		private void DoAction()
		{
			// get instance of WebManager
			WebManager webManager = new WebManager();
			int retValue = 0;

			switch (operation)
			{
				case opType.CREATE_VIR_DIR:
					webManager.CreateVirtualRoot(virDirAlias, virDirPath, permissions);
					break;
				case opType.DELETE_VIR_DIR:
					webManager.DeleteVirtualRoot(virDirAlias);
					break;
				case opType.ADD_ISAPI_CGI_PERMISSION:
					webManager.CreateIsapiCGIRestrictions(isapiCgiPath, isapiCgiDesc, isapiCgiAllowed);
					break;
				case opType.REMOVE_ISAPI_CGI_PERMISSION:
					webManager.DeleteIsapiCGIRestrictions(isapiCgiPath);
					break;
				case opType.VALIDATE_ALIAS_NAME:
					// These catches only rethrow, so the two exceptions reach Main, which turns
					// them back into exit codes. Other exceptions, such as from a null alias, end
					// up as exit code 1.
					try
					{
						retValue = webManager.ValidateAliasName(AliasName, VirtualDirectoryPath, LogFilePath);

						// Before returning -888, ValidateAliasName has already appended "alias ->
						// existingPath*" to the log file.
						if (retValue == ERROR_INVALID_ALIASNAME)
							throw new InvalidAliasNameException("There are invalid characters in the alias name");
						
						if (retValue == ERROR_ALIAS_EXIST_DIFF_NAME)
							throw new AliasExistWithDifferentName("Alias already exist with different folder");
					}
					catch (InvalidAliasNameException ex)
					{
						throw ex;
					}
					catch (AliasExistWithDifferentName exx)
					{
						throw exx;
					}
					break;
			}
		}

		// Determines the requested action and sets up the corresponding operation.
		// Parms must be in the form of:
		//   CD <path> <alias> [<permissions>] Where [<path>] is fully qualified.
		//   RD <alias>                        Where [<alias>] is alias to remove.
		private bool ParseParms(string[] args)
		{
			bool bretVal = false;
			int parmCount = args.Length;

			// Verbs are matched case-sensitively. An unknown verb leaves bretVal false, so the
			// banner is shown.
			if (args[0].Equals("CD"))
			{
				operation = opType.CREATE_VIR_DIR;
				switch (parmCount)
				{
					// Four arguments parse the permissions (a non-number throws and exits with 1)
					// and then fall through to case 3. Note that the path comes before the alias.
					// Any other count returns false.
					case 4:
						permissions = Int32.Parse(args[3]);
						goto case 3;
					case 3:
						virDirAlias = args[2];
						virDirPath = args[1];
						bretVal = true;
						break;
				}   // switch

			}
			else
			{
				if (args[0].Equals("RD"))
				{
					operation = opType.DELETE_VIR_DIR;
					if (parmCount == 2)
					{
						virDirAlias = args[1];
						bretVal = true;
					}

				}
				else
				{
					if (args[0].Equals("CRISAPICGI"))
					{
						operation = opType.ADD_ISAPI_CGI_PERMISSION;
						switch (parmCount)
						{
							case 4:
								// Boolean.Parse accepts only "true" or "false" in any letter case;
								// other text throws and the program exits with 1.
								isapiCgiAllowed = Boolean.Parse(args[3]);
								goto case 3;
							case 3:
								isapiCgiDesc = args[2];
								isapiCgiPath = args[1];
								bretVal = true;
								break;
						}   // switch

					}
					else
					{
						if (args[0].Equals("RMISAPICGI"))
						{
							operation = opType.REMOVE_ISAPI_CGI_PERMISSION;
							if (parmCount == 2)
							{
								isapiCgiPath = args[1];
								bretVal = true;
							}
						}
						else
						{
							if (args[0].Equals("VD"))
							{
								operation = opType.VALIDATE_ALIAS_NAME;
								switch (parmCount)
								{
									// VD needs exactly the alias, the physical path to compare
									// against, and the log file path; other counts show the
									// banner.
									case 4:
										AliasName = args[1];
										VirtualDirectoryPath = args[2];
										LogFilePath = args[3];										
										bretVal = true;
										break;
								}
							}
						}
					}
				}
			}

			return bretVal;
		}

		// manages the banner to the user.
		private void ShowBanner()
		{
			System.Console.WriteLine("CrtVDir_IIS7.exe CD <path> <alias> [<permissions>]");
			System.Console.WriteLine("CrtVDir_IIS7.exe RD <alias>");
			System.Console.WriteLine("CrtVDir_IIS7.exe CRISAPICGI <isapiCgiPath> <isapiCgiDesc> [<isapiCgiAllowed>]");
			System.Console.WriteLine("CrtVDir_IIS7.exe RMISAPICGI <isapiCgiPath>");
			System.Console.WriteLine("");
			System.Console.WriteLine("path - physical path to which Virtual Directory will refer to");
			System.Console.WriteLine("alias - name for the virtual directory");
			System.Console.WriteLine("permissions (default value is 1) - add desired constants below together");
			System.Console.WriteLine("\t1 = Read Access");
			System.Console.WriteLine("\t4 = Execute Access (including Script)");
			System.Console.WriteLine("\t512 = Script Access");
			System.Console.WriteLine("");
			System.Console.WriteLine("isapiCgiPath - physical path to isapi/cgi extention");
			System.Console.WriteLine("isapiCgiDesc - description for the isapi/cgi extention");
			System.Console.WriteLine("isapiCgiAllowed (default value is false) - true for Execute right");
		}
	}
}
