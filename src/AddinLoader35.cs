using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xaml;
using EnvDTE;
using Torritix.Toad.SSMSAddin;
using Torritix.Toad.SSMSAddin.Addin;
using Torritix.Toad.SSMSAddin.Enums;
using Torritix.Toad.SSMSAddin.Menus;

namespace Torritix.Toad.SSMSAddin35
{
	public class AddinLoader35 : IAddinLoader
	{
		private DTE _dte;
		private AddIn _addIn;
		private object[] _contextUIGuids;
		private Command _commandLaunchToad;

		public void InitSessionUI(DTE dte, AddIn addIn, object[] contextUIGuids)
		{
			AddinEnvironment.Application = dte;
			_dte = dte;
			_addIn = addIn;
			_contextUIGuids = contextUIGuids ?? new object[0];
		}

		// The host names it ProgID + ".LaunchToad35", the name that Connect's QueryStatus and Exec match.
		public void LoadSessionUI()
		{
			_commandLaunchToad = _dte.Commands.AddNamedCommand(_addIn, "LaunchToad35", "Launch Toad", "Launch Toad", true, 0, ref _contextUIGuids,
				(int)(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled));
		}

		public void UnloadSessionUI()
		{
			_commandLaunchToad.Delete();
		}
	}

	public class AddinObjectExplorer35 : IAddinObjectExplorer
	{
		public AddinObjectExplorer35(EnumSSMSAddinEdition edition)
		{
		}

		public void Initialize(Dictionary<EnumTorritixMenus, Stream> menuXamls)
		{
			var menuBar = (MenuStrip)AddinEnvironment.Application.GetObject("MenuBar");
			menuBar.Items.Add(LoadMenu(menuXamls[EnumTorritixMenus.MainMenu]));
			var objectExplorer = (TreeView)AddinEnvironment.Application.GetObject("ObjectExplorer");
			objectExplorer.ContextMenuStrip.Items.Add(LoadMenu(menuXamls[EnumTorritixMenus.ObjectExplorerContextMenu]));
		}

		// Mono's default schema context fails on WindowsBase (loaded for the dispatcher), which maps one
		// CLR namespace to several XAML namespaces; one of the add-in's assembly, told the menu type, does not.
		private static TorritixSubmenuItem LoadMenu(Stream xaml)
		{
			var context = new XamlSchemaContext(new[] { typeof(TorritixSubmenuItem).Assembly });
			context.GetXamlType(typeof(TorritixSubmenuItem));
			return (TorritixSubmenuItem)XamlServices.Load(new XamlXmlReader(xaml, context));
		}
	}
}
