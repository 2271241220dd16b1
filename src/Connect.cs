using System;
using System.Diagnostics;
using Microsoft.Win32;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using Process = System.Diagnostics.Process;

namespace JsCssCompiler
{
	public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private DTE2 _applicationObject;
		private AddIn _addInInstance;
		private CommandBarEvents itemMenuHandler;
		private CommandBarEvents webItemMenuHandler;
		private CommandBarEvents crossProjectMenuHandler;

		/// <summary>
		///		Implements the constructor for the Add-in object
		/// </summary>
		public Connect()
		{
		}

		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;
			itemMenuHandler = AddCompileButton("Item");
			webItemMenuHandler = AddCompileButton("Web Item");
			crossProjectMenuHandler = AddCompileButton("Cross Project Multi Item");
		}

		/// <summary>
		/// Adds a temporary Compile button to a Solution Explorer context menu and hooks its click.
		/// </summary>
		private CommandBarEvents AddCompileButton(string commandBarName)
		{
			CommandBar commandBar = ((CommandBars)_applicationObject.CommandBars)[commandBarName];
			CommandBarControl button = commandBar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
			button.Caption = "Compile";
			CommandBarEvents events = _applicationObject.Events.get_CommandBarEvents(button);
			events.Click += new _dispCommandBarControlEvents_ClickEventHandler(MenuItem_Click);
			return events;
		}

		/// <summary>
		/// Runs the registered compiler on the file selected in the solution.
		/// </summary>
		private void MenuItem_Click(object commandBarControl, ref bool handled, ref bool cancelDefault) 
		{
			// The compiler's location comes from the "all files" shell verb registration; when it
			// is absent the click does nothing.
			RegistryKey cpyKey = Registry.ClassesRoot.OpenSubKey(@"*\Shell\CPYCompiler\command");
			
			if (cpyKey != null && cpyKey.GetValue("") != null)
			{
				// Reads the key's default value, the command line registered for the Explorer
				// context menu; a key without one registers no compiler and is passed over above.
				string cpyValue = cpyKey.GetValue("").ToString();

				// get the first main argument in the command
				string cpy;
				// A quoted command such as "C:\Tools\cpy.exe" "%1" yields C:\Tools\cpy.exe, so
				// paths containing spaces survive; an unquoted value falls back to the text before
				// the first space.
				int closingQuote = cpyValue.StartsWith("\"") ? cpyValue.IndexOf('"', 1) : -1;
				// A value that opens with a quote but has no closing one gives -1 here and drops
				// to the split branch, which strips the stray quote.
				if (closingQuote > 0)
					cpy = cpyValue.Substring(1, closingQuote - 1).Trim();
				else
					cpy = cpyValue.Split(' ')[0].Replace("\"", "").Trim();

				Process process = new Process();
				process.StartInfo.FileName					= cpy;
				// Item(1) takes only the first selected entry, and the path is wrapped in quotes
				// so spaces in it stay one argument.
				process.StartInfo.Arguments					= "\"" + _applicationObject.SelectedItems.Item(1).ProjectItem.get_FileNames(1) + "\"";
				process.StartInfo.ErrorDialog				= false;
				// Shell execution is required because output is not redirected and a window is
				// shown to the user.
				process.StartInfo.UseShellExecute			= true;
				process.StartInfo.RedirectStandardOutput	= false;
				process.StartInfo.WindowStyle				= ProcessWindowStyle.Normal;
				process.Start();
				// Close releases only this Process handle; the compiler keeps running and the
				// add-in does not wait for it.
				process.Close();
			}
			if (cpyKey != null)
				cpyKey.Close();
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref System.Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref System.Array custom)
		{
		}
		
		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref System.Array custom)
		{
		}
		
		/// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText) {
		}

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
		/// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled) {
		}
	}
}
