/*
 * Loads the add-in through DevEnv.Host, then checks the captions and click handlers it recorded
 * per command bar, or clicks Item on preset files. Click tests register a command under the verb
 * key and wait for a file the started script writes. Dispose removes the key and temp folder after
 * each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace JsCssCompiler.Tests
{
	/// <summary>
	/// Drives the add-in through the stand-in Visual Studio; the tests of one class never run in parallel.
	/// </summary>
	public class ConnectTests : IDisposable
	{
		private const string Verb = @"*\Shell\CPYCompiler";
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "JsCssCompiler");
		private readonly DevEnv.Host _host = new DevEnv.Host();

		public void Dispose()
		{
			// Passing false lets a missing key go without an exception.
			Registry.ClassesRoot.DeleteSubKeyTree(Verb, false);
			if (Directory.Exists(_folder))
				Directory.Delete(_folder, true);
		}

		[Fact]
		public void LoadingAddsACompileButtonWithAHookedClickToEachMenu()
		{
			_host.Load();
			foreach (string bar in new[] { "Item", "Web Item", "Cross Project Multi Item" })
			{
				Assert.Equal("Compile", _host.Captions[bar]);
				Assert.True(_host.Clicks.ContainsKey(bar));
			}
		}

		[Theory]
		[InlineData("\"{0}\" \"%1\"", "a b/cpy")]
		[InlineData("{0} \"%1\" -q", "cpy")]
		[InlineData("\"{0} %1", "cpy")]
		public void ClickStartsTheRegisteredProgramOnTheSelectedFile(string command, string program)
		{
			program = Path.Combine(_folder, program);
			Directory.CreateDirectory(Path.GetDirectoryName(program));
			// The script writes its argument count and first argument to PROGRAM.out, for example
			// "1:/tmp/JsCssCompiler/a b/site.js" for one path.
			File.WriteAllText(program, "#!/bin/sh\necho \"$#:$1\" > \"$0.out\"\n");
			File.Delete(program + ".out");
			Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
			Registry.ClassesRoot.CreateSubKey(Verb + @"\command").SetValue("", string.Format(command, program));
			_host.Files = new[] { Path.Combine(_folder, "a b/site.js") };
			_host.Load();
			_host.Click("Item");
			string output = "";
			// Polls up to 100 times, 100 ms apart (about ten seconds), until the script's output
			// appears.
			for (int i = 0; i < 100 && output == ""; i++, Thread.Sleep(100))
				output = File.Exists(program + ".out") ? File.ReadAllText(program + ".out") : "";
			Assert.Equal("1:" + _host.Files[0] + "\n", output);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ClickWithoutARegisteredCommandDoesNothing(bool keyWithoutValue)
		{
			if (keyWithoutValue)
				Registry.ClassesRoot.CreateSubKey(Verb + @"\command").Close();
			_host.Load();
			// Passes if the click returns without throwing.
			_host.Click("Item");
		}
	}
}
