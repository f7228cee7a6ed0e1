using System;
using System.IO;
using System.Reflection;

namespace TelsaRio.Tests
{
	/// <summary>
	/// Runs a static test method in a new application domain of its own, as the entry point of a
	/// program with the given configuration file: Services, Log and Counter read their settings
	/// once per domain, and Log names its queue after the entry assembly.
	/// </summary>
	public static class Isolated
	{
		public static void Run(string configXml, Type type, string method, params string[] args)
		{
			string folder = Temp.Folder();
			string config = Path.Combine(folder, "TelsaRio.Tests.exe.config");
			File.WriteAllText(config, configXml);
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = config;
			AppDomain domain = AppDomain.CreateDomain(method, null, setup);
			try
			{
				string[] programArgs = new string[args.Length + 2];
				programArgs[0] = type.FullName;
				programArgs[1] = method;
				args.CopyTo(programArgs, 2);
				domain.ExecuteAssembly(typeof(Isolated).Assembly.Location, programArgs);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		public static string Config(string sections)
		{
			return "<?xml version=\"1.0\"?><configuration><configSections>"
				+ "<section name=\"mirotor.telsario.servicedirectory\" type=\"System.Configuration.IgnoreSection, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a\" />"
				+ "</configSections><appSettings><add key=\"applicationName\" value=\"TelsaRioTests\" /></appSettings>"
				+ sections + "</configuration>";
		}

		public static int Main(string[] args)
		{
			// Started with nothing to run, as the program of an installer's batch file is.
			if (args.Length == 0)
				return 0;
			MethodInfo method = Type.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			string[] rest = new string[args.Length - 2];
			Array.Copy(args, 2, rest, 0, rest.Length);
			try
			{
				method.Invoke(null, method.GetParameters().Length == 0 ? null : new object[] { rest });
			}
			catch (TargetInvocationException ex)
			{
				// Assertion failures are not serializable: their text crosses back to the runner.
				throw new Exception(ex.InnerException.ToString());
			}
			return 0;
		}
	}

	public static class Temp
	{
		public static string Folder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "telsario-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Reads a file that another thread may be appending to.
		/// </summary>
		public static string Read(string file)
		{
			if (!File.Exists(file))
				return "";
			using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}
	}
}
