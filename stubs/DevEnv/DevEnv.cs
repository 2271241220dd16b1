// A plain stand-in for Visual Studio: it does VS's part for the JsCssCompiler add-in and no more.
// DevEnv.exe FILE... loads the add-in, prints each button that it adds and clicks Item's with the FILEs selected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Answer = System.Func<string, object[], object>;
using Handler = EnvDTE._dispCommandBarControlEvents_ClickEventHandler;

namespace DevEnv
{
	/// <summary>An object of an interop interface whose members an answer gives by name and arguments.</summary>
	public class Stub : RealProxy
	{
		private readonly Answer _answer;

		private Stub(Type type, Answer answer) : base(type)
		{
			_answer = answer;
		}

		/// <summary>Makes an object of the interface T.</summary>
		public static T Of<T>(Answer answer)
		{
			return (T)new Stub(typeof(T), answer).GetTransparentProxy();
		}

		/// <summary>Answers one call; a void member returns nothing.</summary>
		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage)message;
			object value = _answer(call.MethodName, call.Args);
			return new ReturnMessage(((MethodInfo)call.MethodBase).ReturnType == typeof(void) ? null : value, call.Args, call.ArgCount, call.LogicalCallContext, call);
		}
	}

	/// <summary>The host: the add-in's buttons and clicks by command bar, and the selected files.</summary>
	public class Host
	{
		public readonly Dictionary<string, string> Captions = new Dictionary<string, string>();
		public readonly Dictionary<string, Handler> Clicks = new Dictionary<string, Handler>();
		public string[] Files;

		/// <summary>Loads the add-in that JsCssCompiler.AddIn names and connects it at startup.</summary>
		public void Load()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			XmlDocument addIn = new XmlDocument();
			addIn.Load(Path.Combine(folder, "JsCssCompiler.AddIn"));
			Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.GetElementsByTagName("Assembly")[0].InnerText));
			IDTExtensibility2 connect = (IDTExtensibility2)assembly.CreateInstance(addIn.GetElementsByTagName("FullClassName")[0].InnerText);
			Array custom = new object[0];
			connect.OnConnection(Stub.Of<DTE2>(Dte), ext_ConnectMode.ext_cm_Startup, Stub.Of<AddIn>((member, args) => null), ref custom);
		}

		/// <summary>Answers CommandBars[bar].Controls.Add, the button's Caption and Tag (its bar), Events.get_CommandBarEvents(button).Click and SelectedItems.Item(n).ProjectItem.get_FileNames(1).</summary>
		private object Dte(string member, object[] args)
		{
			if (member == "get_CommandBars")
				return Stub.Of<CommandBars>((item, bar) => Stub.Of<CommandBar>((controls, none) => Stub.Of<CommandBarControls>((add, type) => Stub.Of<CommandBarControl>((caption, value) =>
				{
					if (caption == "set_Caption")
						Console.WriteLine(bar[0] + ": " + (Captions[(string)bar[0]] = (string)value[0]));
					return bar[0];
				}))));
			if (member == "get_Events")
				return Stub.Of<Events>((events, button) => Stub.Of<CommandBarEvents>((click, handler) => click == "add_Click" ? Clicks[((CommandBarControl)button[0]).Tag] = (Handler)handler[0] : null));
			return Stub.Of<SelectedItems>((item, n) => Stub.Of<SelectedItem>((projectItem, none) => Stub.Of<ProjectItem>((fileNames, one) => Path.GetFullPath(Files[(int)n[0] - 1]))));
		}

		/// <summary>Clicks the command bar's button, as a user who chooses it on the context menu.</summary>
		public void Click(string bar)
		{
			bool handled = false, cancelDefault = false;
			Clicks[bar](null, ref handled, ref cancelDefault);
		}

		/// <summary>Starts the add-in, then right-clicks the FILEs in Solution Explorer and chooses Compile.</summary>
		public static void Main(string[] files)
		{
			Host host = new Host { Files = files };
			host.Load();
			host.Click("Item");
		}
	}
}
