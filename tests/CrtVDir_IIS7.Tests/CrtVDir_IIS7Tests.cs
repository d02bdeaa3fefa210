/*
 * Each test runs the CrtVDir_IIS7 assembly's entry point in this process against a fresh temporary
 * copy of applicationHost.config, then reloads that copy with XPath to check what the command left
 * behind. The constructor copies the file and points APPHOST_CONFIG at it, and Dispose deletes
 * both the copy and the log. Run swaps Console.Out around each call so the printed text lands in
 * output for later assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

// Every test points APPHOST_CONFIG at its own file, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrtVDir_IIS7.Tests
{
	/// <summary>
	/// Runs the program's own Main on a copy of stubs/applicationHost.config and reads it back.
	/// </summary>
	public class CrtVDir_IIS7Tests : IDisposable
	{
		#region Class Member Declarations

		/// <summary>
		/// GetTempFileName creates an empty file, so the constructor's copy passes true to
		/// overwrite it.
		/// </summary>
		private String configPath = Path.GetTempFileName();
		/// <summary>
		/// The log path is only named, never created here, so a test can check whether a command
		/// wrote a log at all.
		/// </summary>
		private String logPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
		private String output;

		#endregion

		#region Constructors

		public CrtVDir_IIS7Tests()
		{
			File.Copy(Path.Combine(AppContext.BaseDirectory, "applicationHost.config"), configPath, true);
			Environment.SetEnvironmentVariable("APPHOST_CONFIG", configPath);
		}
		#endregion

		public void Dispose()
		{
			File.Delete(configPath);
			File.Delete(logPath);
		}

		#region Jobs

		[Fact]
		public void NoOrWrongArgumentsPrintTheUsage()
		{
			Assert.Equal(0, Run());
			Assert.Contains("CrtVDir_IIS7.exe RD <alias>", output);

			Assert.Equal(0, Run("RD"));
			Assert.Contains("CrtVDir_IIS7.exe RD <alias>", output);
		}

		[Fact]
		public void CreateAddsTheVirtualDirectoryWithItsAccessPolicy()
		{
			Assert.Equal(0, Run("CD", "/srv/app", "app", "517"));

			Assert.Equal("/srv/app", VirtualDirectory("/app").Attribute("physicalPath").Value);
			Assert.Equal("Read, Execute, Script", AccessPolicy("app"));
		}

		[Fact]
		public void RemoveDeletesTheVirtualDirectoryAndItsLocation()
		{
			Run("CD", "/srv/app", "app");

			Assert.Equal(0, Run("RD", "app"));

			Assert.Null(VirtualDirectory("/app"));
			Assert.Null(Select("/configuration/location"));
		}

		[Fact]
		public void CreateIsapiCgiAddsTheRestriction()
		{
			Assert.Equal(0, Run("CRISAPICGI", "/bin/app.dll", "App", "true"));

			XElement add = Select("//isapiCgiRestriction/add[@path='/bin/app.dll']");
			Assert.Equal("App", add.Attribute("description").Value);
			Assert.Equal("true", add.Attribute("allowed").Value);
		}

		[Fact]
		public void RemoveIsapiCgiDeletesTheRestriction()
		{
			Run("CRISAPICGI", "/bin/app.dll", "App", "true");

			Assert.Equal(0, Run("RMISAPICGI", "/bin/app.dll"));

			Assert.Null(Select("//isapiCgiRestriction/add"));
		}

		[Fact]
		public void ValidateReturns888AndAppendsEachConflictToTheLogInUtf16()
		{
			Run("CD", "/srv/old", "app");

			Assert.Equal(-888, Run("VD", "app", "/srv/new", logPath));
			// Validating twice appends rather than overwrites, so the expected log text holds the
			// same conflict twice, each ending in '*'.
			Assert.Equal(-888, Run("VD", "app", "/srv/new", logPath));

			// FF FE is the UTF-16 little-endian byte order mark, matching Encoding.Unicode used to
			// read the text back.
			Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(logPath).Take(2));
			Assert.Equal("app -> /srv/old*app -> /srv/old*", File.ReadAllText(logPath, Encoding.Unicode));
		}

		#endregion

		#region Rules

		[Fact]
		public void CreateOnAnAliasInAnotherCaseRepointsItWithReadByDefault()
		{
			Run("CD", "/srv/app", "app", "517");

			Assert.Equal(0, Run("CD", "/srv/other", "APP"));

			// The filter path!='/' skips the site's root virtual directory, so Single proves the
			// second CD repointed the alias instead of adding another.
			XElement virDir = Assert.Single(Document().XPathSelectElements("//virtualDirectory[@path!='/']"));
			Assert.Equal("/srv/other", virDir.Attribute("physicalPath").Value);
			Assert.Single(Document().XPathSelectElements("/configuration/location"));
			Assert.Equal("Read", AccessPolicy("app"));
		}

		[Fact]
		public void CreateIsapiCgiOnAnExistingPathUpdatesIt()
		{
			Run("CRISAPICGI", "/bin/app.dll", "App", "true");

			Assert.Equal(0, Run("CRISAPICGI", "/bin/app.dll", "Other"));

			XElement add = Assert.Single(Document().XPathSelectElements("//isapiCgiRestriction/add"));
			Assert.Equal("Other", add.Attribute("description").Value);
			// Because the allowed argument is left out, the expected value is "false" and not the
			// earlier "true".
			Assert.Equal("false", add.Attribute("allowed").Value);
		}

		[Fact]
		public void ValidateRejectsForbiddenCharactersAndAcceptsTheSameFolderOrANewAlias()
		{
			Run("CD", "/srv/app", "app");

			Assert.Equal(-999, Run("VD", "a*b", "/srv/app", logPath));
			Assert.Equal(0, Run("VD", "APP", "/SRV/APP", logPath));
			Assert.Equal(0, Run("VD", "new", "/srv/new", logPath));
			// None of the three calls may create the log, including the rejected one.
			Assert.False(File.Exists(logPath));
		}

		[Fact]
		public void NonNumericPermissionsFailAndChangeNothing()
		{
			byte[] before = File.ReadAllBytes(configPath);

			Assert.Equal(1, Run("CD", "/srv/app", "app", "abc"));

			Assert.Contains("'abc'", output);
			// Comparing raw bytes proves the file was not even rewritten, not just left with the
			// same content.
			Assert.Equal(before, File.ReadAllBytes(configPath));
		}

		#endregion

		#region Helpers

		// runs Main as the program starts it, capturing what it prints
		private int Run(params String[] args)
		{
			TextWriter console = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			try
			{
				// The arguments are wrapped in a one-element object array because EntryPoint takes
				// a single string[] parameter, and the int cast requires Main to return int.
				return (int)Assembly.Load("CrtVDir_IIS7").EntryPoint.Invoke(null, new Object[] { args });
			}
			finally
			{
				// The finally block restores the console and still keeps the captured text even
				// when Main throws.
				Console.SetOut(console);
				output = writer.ToString();
			}
		}

		private XDocument Document()
		{
			return XDocument.Load(configPath);
		}

		private XElement Select(String xpath)
		{
			return Document().XPathSelectElement(xpath);
		}

		private XElement VirtualDirectory(String path)
		{
			// The path is pasted into the XPath as is, so it must not contain a single quote.
			return Select("//site[@name='Default Web Site']/application/virtualDirectory[@path='" + path + "']");
		}

		private String AccessPolicy(String alias)
		{
			// When no location matches, Select returns null and the Attribute call throws, so the
			// test fails rather than returning null.
			return Select("/configuration/location[@path='Default Web Site/" + alias + "']/system.webServer/handlers")
				.Attribute("accessPolicy").Value;
		}

		#endregion
	}
}
