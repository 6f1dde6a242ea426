/*
 * Shared support for the add-in: static host state, Toad launching, assembly resolution, config
 * reading and the menu items. AddinEnvironment holds the install path and the host DTE; the
 * launcher, the menu files and the install-path resolver read them, so they must be set first, or
 * Path.Combine throws on a null path. A menu item's click runs its Command through the host DTE.
 * ToadStarter starts Toad.exe from the install path, with arguments formatted from ToadAppId, and
 * only while AllowedToStartToadProcess is true.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using EnvDTE;
using Torritix.Common.Enums;
using Torritix.Toad.SSMSAddin;
using Torritix.Toad.SSMSAddin.Enums;

namespace Torritix.Common.Threading
{
	public static class MainThreadHelper
	{
		/// <summary>
		/// Null until InitMainDispatcherFromCurrentThread runs, so BeginInvoke before that throws
		/// NullReferenceException.
		/// </summary>
		private static Dispatcher _mainDispatcher;

		public static void InitMainDispatcherFromCurrentThread()
		{
			// CurrentDispatcher creates a dispatcher for the calling thread if it has none, so
			// this must be called on the thread that is meant to run the queued work, and that
			// thread must pump messages for anything to run.
			_mainDispatcher = Dispatcher.CurrentDispatcher;
		}

		public static void BeginInvoke(Delegate method, DispatcherPriority priority, object arg)
		{
			// Mono implements this overload, not (Delegate, DispatcherPriority, object[]).
			_mainDispatcher.BeginInvoke(priority, method, arg);
		}
	}
}

namespace Torritix.Common.Enums
{
	public enum EnumToadShortAppName { TSS }
}

namespace Torritix.Toad.Interprocess
{
	public static class ToadSingletonServicesHelper
	{
		/// <summary>
		/// Defaults to false, so StartToad does nothing until something sets this.
		/// </summary>
		public static bool AllowedToStartToadProcess { get; set; }
	}

	public static class ToadStarter
	{
		public static ToadAppId ToadAppId { get; set; }

		/// <summary>
		/// ToadAppId must be set first, or the format line throws. With App TSS, an edition of
		/// "Professional" and Version "1.0", the arguments are "/app TSS /edition Professional
		/// /version 1.0". Process.Start does not wait for Toad to exit.
		/// </summary>
		public static void StartToad()
		{
			if (!ToadSingletonServicesHelper.AllowedToStartToadProcess)
				return;
			System.Diagnostics.Process.Start(Path.Combine(AddinEnvironment.AddinInstallPath, "Toad.exe"),
				String.Format("/app {0} /edition {1} /version {2}", ToadAppId.App, ToadAppId.Identity, ToadAppId.Version));
		}
	}

	public class ToadAppId
	{
		public EnumToadShortAppName App { get; set; }
		public AppIdentity Identity { get; set; }
		public string Version { get; set; }
	}

	public class AppIdentity
	{
		private string _edition;

		/// <summary>
		/// Null, empty and whitespace-only editions throw. Any other value is trimmed, so "
		/// Professional " is stored as "Professional".
		/// </summary>
		public static AppIdentity ConvertToAppIdentity(string toadEdition)
		{
			if (String.IsNullOrWhiteSpace(toadEdition))
				throw new ArgumentException("The config names no Toad edition", "toadEdition");
			return new AppIdentity { _edition = toadEdition.Trim() };
		}

		/// <summary>
		/// The identity's only output; StartToad formats it into the /edition argument.
		/// </summary>
		public override string ToString()
		{
			return _edition;
		}
	}
}

namespace Torritix.Toad.SSMSAddin
{
	public static class AddinEnvironment
	{
		public static string AddinMainAssemblyName { get; set; }
		public static string AddinInstallPath { get; set; }
		/// <summary>
		/// Recomputed on each read from AddinInstallPath, so it follows later changes to that path.
		/// </summary>
		public static string AddinMenusPath { get { return Path.Combine(AddinInstallPath, "Menus"); } }
		// The host, set by the loader; the menus run their commands through it.
		public static DTE Application { get; set; }
	}

	public static class SSMSAddinCoreAssemblyLoader
	{
		// The host loads the add-in by path; the config's section type and the XAML ask for it by name.
		public static void AttachToDomain_AssemblyResolve()
		{
			// Matches on the simple name only, ignoring version, culture and key, and answers with
			// the add-in assembly that is already loaded. For any other name it returns null,
			// which leaves the request to other handlers or lets it fail.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
				new AssemblyName(args.Name).Name == AddinEnvironment.AddinMainAssemblyName ? typeof(AddinEnvironment).Assembly : null;
		}
	}
}

namespace Torritix.Toad.SSMSAddin.Communication
{
	public static class CommunicationAssemblyLoader
	{
		// The host does not probe the add-in's folder.
		public static void AttachToDomain_AssemblyResolve()
		{
			// For each unresolved name it tries the install path with ".dll", then ".exe". The
			// first file that exists is loaded with LoadFrom; if neither exists it returns null.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				string path = Path.Combine(AddinEnvironment.AddinInstallPath, new AssemblyName(args.Name).Name);
				foreach (string extension in new[] { ".dll", ".exe" })
					if (File.Exists(path + extension))
						return Assembly.LoadFrom(path + extension);
				return null;
			};
		}
	}
}

namespace Torritix.Toad.SSMSAddin.Config
{
	public class SSMSAddinConfigurationSection : ConfigurationSection
	{
		// The section of the add-in's own config file, assemblyPath + ".config".
		public static SSMSAddinConfigurationSection Load(string assemblyPath)
		{
			// OpenExeConfiguration opens assemblyPath + ".config". GetSection gives null when that
			// file has no ssmsAddin section, so Load can return null.
			return (SSMSAddinConfigurationSection)System.Configuration.ConfigurationManager.OpenExeConfiguration(assemblyPath).GetSection("ssmsAddin");
		}

		[ConfigurationProperty("toadEdition")]
		public string ToadEdition { get { return (string)this["toadEdition"]; } }

		[ConfigurationProperty("toadShortVersion")]
		public string ToadShortVersion { get { return (string)this["toadShortVersion"]; } }
	}
}

namespace Torritix.Toad.SSMSAddin.Enums
{
	public enum EnumSSMSAddinEdition { None, Monolite35 }

	/// <summary>
	/// PrepareXaml builds the file name from the member name, such as "MainMenu.xaml", so renaming
	/// a member changes the file it expects.
	/// </summary>
	public enum EnumTorritixMenus { MainMenu, ObjectExplorerContextMenu }
}

namespace Torritix.Toad.SSMSAddin.Addin
{
	/// <summary>
	/// AddinLoader35 depends on this order: InitSessionUI stores the DTE that LoadSessionUI uses,
	/// and UnloadSessionUI deletes the command that LoadSessionUI created.
	/// </summary>
	public interface IAddinLoader
	{
		void InitSessionUI(DTE dte, AddIn addIn, object[] contextUIGuids);
		void LoadSessionUI();
		void UnloadSessionUI();
	}

	public interface IAddinObjectExplorer
	{
		void Initialize(Dictionary<EnumTorritixMenus, Stream> menuXamls);
	}
}

namespace Torritix.Toad.SSMSAddin.Menus
{
	public class TorritixSubmenuItem : ToolStripMenuItem
	{
		public string Command { get; set; }

		protected override void OnClick(EventArgs e)
		{
			// Click handlers run before the command. An item with no Command only raises Click.
			// The empty second argument passes no arguments to the command.
			base.OnClick(e);
			if (Command != null)
				AddinEnvironment.Application.ExecuteCommand(Command, "");
		}

		// Reads the whole file now, so that a missing menu fails while the add-in loads.
		public static Stream PrepareXaml(EnumTorritixMenus menu, string menusPath)
		{
			// A missing file or folder throws an IOException here rather than during XAML loading.
			// The caller owns the returned MemoryStream.
			return new MemoryStream(File.ReadAllBytes(Path.Combine(menusPath, menu + ".xaml")));
		}
	}
}

namespace Torritix.Toad.SSMSAddin.Notification
{
	public static class ExceptionNotifier
	{
		public static void ShowMessage(Exception exception)
		{
			// Only the message text is shown; the exception type, stack trace and inner exceptions
			// are not.
			MessageBox.Show(exception.Message);
		}
	}
}
