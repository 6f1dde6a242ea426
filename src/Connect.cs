using System.Windows.Threading;
using Torritix.Common.Threading;
using Torritix.Toad.Interprocess;
using Torritix.Toad.SSMSAddin;
using Torritix.Toad.SSMSAddin.Addin;
using Torritix.Toad.SSMSAddin.Config;
using Torritix.Toad.SSMSAddin.Enums;
using Torritix.Toad.SSMSAddin.Menus;
using Torritix.Toad.SSMSAddin.Notification;
using Torritix.Toad.SSMSAddin.Communication;
using Torritix.Common.Enums;

using EnvDTE;
using EnvDTE80;
using Extensibility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;

using System.Runtime.InteropServices;

namespace Torritix.Toad.SSMSAddin35
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	[ComVisible(true)]
    public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>
		/// QueryStatus and Exec compare against this exact string, which is the full type name plus
		/// ".LaunchToad35", so renaming the class or namespace changes the command name they match.
		/// </summary>
		private static string FullCommandName_LaunchToad = typeof(Connect) + ".LaunchToad35";

        private DTE dte;
		private AddIn addInInstance;
        private DTE2 _applicationObject;
        private EnumSSMSAddinEdition _enumSSMSAddinEdition = EnumSSMSAddinEdition.None;
        private IAddinLoader _iaddinLoader;

        private readonly Dictionary<EnumTorritixMenus, Stream> _dicenumStreamMenuXamls;

		/// <summary>Initializes a new instance of the <see cref="Connect">Connect</see> class.</summary>
		public Connect()
		{
            // Capacity equals the number of EnumTorritixMenus values, though only the two menus
            // prepared below are stored.
            _dicenumStreamMenuXamls = new Dictionary<EnumTorritixMenus, Stream>(Enum.GetValues(typeof (EnumTorritixMenus)).Length);
		}

        /// <summary>
        /// Runs once, on the thread that first touches Connect, so that thread becomes the one
        /// MainThreadHelper dispatches to. The error message posted in OnStartupComplete relies on
        /// this.
        /// </summary>
        static Connect()
        {
            // Привязать диспетчер метода безопасного потока исполнения к главному потоку исполнения.
            MainThreadHelper.InitMainDispatcherFromCurrentThread();

            // Разрешить запуск Тоада.
            ToadSingletonServicesHelper.AllowedToStartToadProcess = true;
        }

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
            debug_message(String.Format("OnConnection::application {0}", application));

			addInInstance = (AddIn)addInInst;
			dte = addInInstance.DTE;
            _applicationObject = (DTE2)addInInstance.DTE;

            // Only the first OnConnection on this instance creates the loader and sets up the
            // session UI. Later calls reuse the existing loader.
            if (_enumSSMSAddinEdition == EnumSSMSAddinEdition.None)
            {
                _enumSSMSAddinEdition = EnumSSMSAddinEdition.Monolite35;

                _iaddinLoader = new AddinLoader35();
                _iaddinLoader.InitSessionUI(dte, addInInstance, null);
            }

            CommunicationAssemblyLoader.AttachToDomain_AssemblyResolve();
            SSMSAddinCoreAssemblyLoader.AttachToDomain_AssemblyResolve();


            //Include SSMSAddin*.config into the loading flow.
            Module module = Assembly.GetExecutingAssembly().GetModules()[0];
            // The configuration is loaded from this module file, and its directory becomes the
            // add-in install path.
            string strMainPath = module.FullyQualifiedName;
            AddinEnvironment.AddinMainAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            AddinEnvironment.AddinInstallPath = Path.GetDirectoryName(strMainPath);


            SSMSAddinConfigurationSection ssmsAddinConfiguration = SSMSAddinConfigurationSection.Load(strMainPath);
            // StartToad in Exec launches the process described here, so this must be set before
            // the command can run.
            ToadStarter.ToadAppId = new ToadAppId
                                        {
                                            App = EnumToadShortAppName.TSS,
                                            Identity = AppIdentity.ConvertToAppIdentity(ssmsAddinConfiguration.ToadEdition),
                                            Version = ssmsAddinConfiguration.ToadShortVersion
                                        };
            
            // Any failure while preparing the menus propagates out of OnConnection to the host.
            // Nothing here catches it.
            InitializeAndThrowIfCant();
        }

        /// <summary>
        /// The indexer overwrites entries, so calling this again replaces both streams instead of
        /// throwing on duplicate keys.
        /// </summary>
        private void InitializeAndThrowIfCant()
        {
            _dicenumStreamMenuXamls[EnumTorritixMenus.MainMenu] = TorritixSubmenuItem.PrepareXaml(EnumTorritixMenus.MainMenu, AddinEnvironment.AddinMenusPath);
            _dicenumStreamMenuXamls[EnumTorritixMenus.ObjectExplorerContextMenu] = TorritixSubmenuItem.PrepareXaml(EnumTorritixMenus.ObjectExplorerContextMenu, AddinEnvironment.AddinMenusPath);
        }
        

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
            // The loader is created only in OnConnection, so this assumes OnConnection ran first.
            _iaddinLoader.UnloadSessionUI();
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{                        
			// Failures are shown through the main dispatcher instead of being rethrown. If
			// LoadSessionUI throws, the object explorer menus are not initialized.
			try
            {
                _iaddinLoader.LoadSessionUI();

                IAddinObjectExplorer addinObjectExplorer = new AddinObjectExplorer35(_enumSSMSAddinEdition);

                // Depends on the menu streams prepared during OnConnection.
                addinObjectExplorer.Initialize(_dicenumStreamMenuXamls);                
			}
			catch (Exception exception)
			{
				// BeginInvoke queues the message, so it appears after this method has already
				// returned.
				MainThreadHelper.BeginInvoke(new Action<Exception>(ExceptionNotifier.ShowMessage), DispatcherPriority.Normal, exception);
			}
		}
  

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{            
		}

		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Status is set only when no text is requested. Other commands and text queries leave
			// status as the caller passed it.
			if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
                if (commandName == FullCommandName_LaunchToad)
				{
                    status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
			}
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Stays false for other commands and for any execute option other than DoDefault.
			handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                if (commandName == FullCommandName_LaunchToad)
                {
                    ToadStarter.StartToad();

                    handled = true;
                }
            }
		}        

		private void debug_message(string debug_string)
		{
		}
	}
}
