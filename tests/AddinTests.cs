using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using EnvDTE;
using SsmsHost;
using Torritix.Toad.Interprocess;
using Torritix.Toad.SSMSAddin;
using Torritix.Toad.SSMSAddin.Enums;
using Torritix.Toad.SSMSAddin.Menus;
using Torritix.Toad.SSMSAddin35;
using Xunit;

// One class: the add-in keeps static state. Each test loads it into a new SSMS stand-in.
public class AddinTests : IDisposable
{
	const string LaunchToad = "Torritix.Toad.SSMSAddin35.Connect.LaunchToad35";
	readonly Ssms _ssms = new Ssms();
	readonly IDTCommandTarget _addin;

	public AddinTests()
	{
		_ssms.Start();
		_addin = (IDTCommandTarget)_ssms.Addin;
	}

	public void Dispose()
	{
		_ssms.Stop();
	}

	[Fact]
	public void Startup_registers_the_command_and_both_menus_for_the_configured_Toad()
	{
		// Exactly one command, so startup registered no duplicate.
		Assert.Equal(new[] { LaunchToad }, _ssms.Commands);
		Assert.Contains("Toad > Launch Toad", Ssms.Menu(_ssms.MenuBar.Items).Keys);
		Assert.Contains("Toad > Launch Toad", Ssms.Menu(_ssms.ObjectExplorer.ContextMenuStrip.Items).Keys);
		var id = ToadStarter.ToadAppId;
		// String.Join formats each value with ToString, so the edition appears trimmed. The
		// expected text depends on the add-in's config file.
		Assert.Equal("TSS Professional 1.0", String.Join(" ", id.App, id.Identity, id.Version));
	}

	[Fact]
	public void QueryStatus_enables_only_the_launch_command_when_no_text_is_wanted()
	{
		var status = vsCommandStatus.vsCommandStatusUnsupported;
		object text = null;
		_addin.QueryStatus("Other", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
		_addin.QueryStatus(LaunchToad, vsCommandStatusTextWanted.vsCommandStatusTextWantedName, ref status, ref text);
		// Neither call changed status: not the query for another command, nor the query that asks
		// for text.
		Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, status);
		_addin.QueryStatus(LaunchToad, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
		Assert.Equal(vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported, status);
	}

	[Fact]
	public void Launch_Toad_starts_it_only_for_its_command_by_default_and_while_allowed()
	{
		string log = Path.Combine(AddinEnvironment.AddinInstallPath, "Toad.log");
		File.Delete(log);
		object none = null;
		// Starts as true, so the False assertions prove that Exec set it to false.
		bool handled = true;
		_addin.Exec("Other", vsCommandExecOption.vsCommandExecOptionDoDefault, ref none, ref none, ref handled);
		Assert.False(handled);
		_addin.Exec(LaunchToad, vsCommandExecOption.vsCommandExecOptionShowHelp, ref none, ref none, ref handled);
		Assert.False(handled);
		// The call made while the flag is false must launch nothing; the single-line log asserted
		// below proves it.
		ToadSingletonServicesHelper.AllowedToStartToadProcess = false;
		ToadStarter.StartToad();
		ToadSingletonServicesHelper.AllowedToStartToadProcess = true;

		Ssms.Menu(_ssms.ObjectExplorer.ContextMenuStrip.Items)["Toad > Launch Toad"].PerformClick();
		// Toad runs in its own process, so the test polls for the log for up to 10 seconds, then
		// waits another 500 ms so that a second, unexpected launch would also show up in the line
		// count.
		for (int i = 0; i < 100 && !File.Exists(log); i++)
			System.Threading.Thread.Sleep(100);
		System.Threading.Thread.Sleep(500);
		Assert.Equal(new[] { "/app TSS /edition Professional /version 1.0" }, File.ReadAllLines(log));
	}

	[Fact]
	public void Unload_removes_the_command()
	{
		_ssms.Stop();
		// An empty list means the shutdown calls deleted the command that startup added.
		Assert.Empty(_ssms.Commands);
	}

	[Fact]
	public void Menu_and_config_faults_fail_loading_but_not_startup_complete()
	{
		Assert.ThrowsAny<IOException>(() => TorritixSubmenuItem.PrepareXaml(EnumTorritixMenus.MainMenu, "NoMenus"));
		// A one-byte stream is not a complete XAML document, so loading the menu must throw.
		var malformed = new Dictionary<EnumTorritixMenus, Stream> { { EnumTorritixMenus.MainMenu, new MemoryStream(new byte[] { 60 }) } };
		Assert.ThrowsAny<Exception>(() => new AddinObjectExplorer35(EnumSSMSAddinEdition.Monolite35).Initialize(malformed));
		Array custom = null;
		_ssms.Addin.OnStartupComplete(ref custom); // the host refuses the command twice
		Assert.Throws<ArgumentException>(() => AppIdentity.ConvertToAppIdentity(" "));
	}

	[Fact]
	public void Assemblies_that_only_the_install_path_holds_are_resolved_from_it()
	{
		string installPath = AddinEnvironment.AddinInstallPath, probe = Path.GetTempPath();
		// Saved only in the temp folder, outside the test's probing path, so Assembly.Load can
		// find it only through the install-path resolver.
		var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("OnlyInstalled"), AssemblyBuilderAccess.Save, probe);
		assembly.DefineDynamicModule("OnlyInstalled.dll", "OnlyInstalled.dll");
		assembly.Save("OnlyInstalled.dll");
		AddinEnvironment.AddinInstallPath = probe;
		try
		{
			Assert.Equal(Path.Combine(probe, "OnlyInstalled.dll"), Assembly.Load("OnlyInstalled").Location);
		}
		finally
		{
			AddinEnvironment.AddinInstallPath = installPath;
		}
	}
}
