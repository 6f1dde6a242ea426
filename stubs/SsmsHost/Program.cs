// Stand-in for SQL Server Management Studio (SSMS), the host that loads the add-in: not SSMS, only the
// host calls that the add-in makes. HostObject answers those EnvDTE members by name; any other throws.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using System.Windows.Threading;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace SsmsHost
{
	class HostObject : RealProxy, IRemotingTypeInfo
	{
		private readonly Func<string, object[], object> _answer;

		public HostObject(Type type, Func<string, object[], object> answer) : base(type)
		{
			_answer = answer;
		}

		public string TypeName { get; set; }

		// The DTE2 is the DTE too.
		public bool CanCastTo(Type type, object o)
		{
			return type.IsAssignableFrom(GetProxiedType()) || type == typeof(DTE) && GetProxiedType() == typeof(DTE2);
		}

		public override IMessage Invoke(IMessage message)
		{
			var call = (IMethodCallMessage)message;
			object[] args = call.Args;
			try
			{
				return new ReturnMessage(_answer(call.MethodName, args), args, args.Length, call.LogicalCallContext, call);
			}
			catch (Exception exception)
			{
				return new ReturnMessage(exception, call);
			}
		}
	}

	public class Ssms
	{
		public const string ProgID = "Torritix.Toad.SSMSAddin35.Connect";
		public readonly IDTExtensibility2 Addin = (IDTExtensibility2)Activator.CreateInstance(Type.GetType(ProgID + ", Torritix.Toad.SSMSAddin35", true));
		public readonly List<string> Commands = new List<string>();
		public readonly MenuStrip MenuBar = new MenuStrip();
		public readonly TreeView ObjectExplorer = new TreeView { ContextMenuStrip = new ContextMenuStrip() };
		private readonly object _dte, _addIn, _commands;

		public Ssms()
		{
			_dte = new HostObject(typeof(DTE2), AnswerDte).GetTransparentProxy();
			_addIn = new HostObject(typeof(AddIn), AnswerAddIn).GetTransparentProxy();
			_commands = new HostObject(typeof(EnvDTE.Commands), AnswerCommands).GetTransparentProxy();
		}

		public void Start()
		{
			Array custom = new object[0];
			Addin.OnConnection(_dte, ext_ConnectMode.ext_cm_Startup, _addIn, ref custom);
			Addin.OnStartupComplete(ref custom);
		}

		public void Stop()
		{
			Array custom = new object[0];
			Addin.OnBeginShutdown(ref custom);
			Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		// Every item of a menu, submenus included, by its path, such as "Toad > Launch Toad".
		public static Dictionary<string, ToolStripItem> Menu(ToolStripItemCollection items, string path = "")
		{
			var menu = new Dictionary<string, ToolStripItem>();
			foreach (ToolStripMenuItem item in items)
			{
				menu[path + item.Text] = item;
				foreach (var subitem in Menu(item.DropDownItems, path + item.Text + " > "))
					menu[subitem.Key] = subitem.Value;
			}
			return menu;
		}

		private object AnswerAddIn(string member, object[] args)
		{
			switch (member)
			{
				case "get_ProgID": return ProgID;
				case "get_DTE": return _dte;
				case "get_Object": return Addin;
				default: throw new NotImplementedException(member);
			}
		}

		private object AnswerDte(string member, object[] args)
		{
			switch (member)
			{
				case "ToString": return "SSMS stand-in";
				case "get_Commands": return _commands;
				case "GetObject" when (string)args[0] == "MenuBar": return MenuBar;
				case "GetObject" when (string)args[0] == "ObjectExplorer": return ObjectExplorer;
				// The stub ignores ExecuteCommand's second argument; the real DTE hands these
				// command arguments to the command.
				case "ExecuteCommand": return ExecuteCommand((string)args[0]);
				default: throw new NotImplementedException(member);
			}
		}

		// As SSMS runs a command: only when the add-in says it is enabled.
		private object ExecuteCommand(string name)
		{
			// An unknown command throws an ArgumentException in this stub, where the real
			// DTE.ExecuteCommand throws a COMException.
			if (!Commands.Contains(name))
				throw new ArgumentException("There is no command " + name);
			var target = (IDTCommandTarget)((AddIn)_addIn).Object;
			var status = vsCommandStatus.vsCommandStatusUnsupported;
			object text = null, varIn = null, varOut = null;
			bool handled = false;
			target.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
				target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			return null;
		}

		private object AnswerCommands(string member, object[] args)
		{
			if (member != "AddNamedCommand")
				throw new NotImplementedException(member);
			string name = ((AddIn)args[0]).ProgID + "." + args[1];
			if (Commands.Contains(name))
				throw new ArgumentException("The command is there already: " + name);
			Commands.Add(name);
			return new HostObject(typeof(Command), (commandMember, commandArgs) =>
			{
				if (commandMember == "get_Name")
					return name;
				if (commandMember != "Delete")
					throw new NotImplementedException(commandMember);
				Commands.Remove(name);
				return null;
			}).GetTransparentProxy();
		}
	}

	static class Program
	{
		// Loads the add-in, clicks each menu item named here (on the menu bar first) and shuts down.
		static void Main(string[] menuItems)
		{
			var ssms = new Ssms();
			ssms.Start();
			// As SSMS's message loop would, run what the add-in queued on the main dispatcher.
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action<DispatcherFrame>(f => f.Continue = false), frame);
			Dispatcher.PushFrame(frame);

			Console.WriteLine("Commands: " + String.Join(", ", ssms.Commands));
			var menus = Ssms.Menu(ssms.MenuBar.Items, "Menu bar: ").Concat(Ssms.Menu(ssms.ObjectExplorer.ContextMenuStrip.Items, "Object Explorer context menu: ")).ToList();
			foreach (var item in menus)
				Console.WriteLine(item.Key);
			foreach (string text in menuItems)
			{
				var item = menus.FirstOrDefault(i => i.Key.EndsWith(": " + text) || i.Key.EndsWith(" > " + text)).Value;
				Console.WriteLine((item == null ? "No menu item " : "Click ") + text);
				item?.PerformClick();
			}
			ssms.Stop();
			Console.WriteLine("Commands left: " + String.Join(", ", ssms.Commands));
		}
	}
}
