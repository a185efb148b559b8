/*
 * Drives the service's start, stop and custom-command handlers directly against an offline file,
 * and checks whether the service holds that file by trying to open it. Command 128 releases the
 * file and any other number takes it back. Stop rewrites the file to the bare root element only
 * while the service holds it.
 */
using System.IO;
using Xunit;

namespace SmxWinService.Tests
{
	public class ServiceTests
	{
		const string Root = "<authresource></authresource>";

		// Calls the handlers as the Service Control Manager does.
		class Svc : SmxWinServiceWinService
		{
			public void Start() { OnStart(new string[0]); }
			public void Halt() { OnStop(); }
			public void Command(int command) { OnCustomCommand(command); }
		}

		/// <summary>
		/// A null content leaves the path absent so that Start has to create the file;
		/// GetTempFileName itself creates an empty file, hence the delete.
		/// </summary>
		static Svc Make(string content)
		{
			string path = Path.GetTempFileName();
			if(content == null)
			{
				File.Delete(path);
			}
			else
			{
				File.WriteAllText(path, content);
			}
			return new Svc { offlineFileName = path };
		}

		/// <summary>
		/// Any IOException counts as held, FileNotFoundException included, so a missing file also
		/// reports true.
		/// </summary>
		static bool Held(string path)
		{
			try
			{
				File.OpenRead(path).Dispose();
				return false;
			}
			catch(IOException)
			{
				return true;
			}
		}

		[Fact]
		public void StartCreatesTheFileNamedInTheSettingAndHoldsIt()
		{
			var svc = new Svc();
			// The default name is relative, so the file lands in the test run's current directory;
			// deleting it first makes Start create it.
			Assert.Equal("offline.xml", svc.offlineFileName);
			File.Delete(svc.offlineFileName);
			svc.Start();
			Assert.True(Held(svc.offlineFileName));
			svc.Halt();
			Assert.Equal(Root, File.ReadAllText(svc.offlineFileName));
		}

		[Fact]
		public void StartOnExistingFileHoldsItAndKeepsItsContent()
		{
			var svc = Make("<authresource><a/></authresource>");
			svc.Start();
			Assert.True(Held(svc.offlineFileName));
			svc.Command(128);
			Assert.Equal("<authresource><a/></authresource>", File.ReadAllText(svc.offlineFileName));
		}

		[Fact]
		public void StartWhileTheFileIsHeldElsewhereTakesItOnTheNextCommand()
		{
			var svc = Make(Root);
			// FileShare.None keeps the service from opening the file during Start; disposing the
			// stream before command 129 lets that command take the lock.
			using(new FileStream(svc.offlineFileName, FileMode.Open, FileAccess.Read, FileShare.None))
			{
				svc.Start();
			}
			svc.Command(129);
			Assert.True(Held(svc.offlineFileName));
			svc.Halt();
		}

		[Fact]
		public void StopResetsTheFileToTheRootElement()
		{
			var svc = Make("<authresource><a/><b/></authresource>");
			svc.Start();
			svc.Halt();
			Assert.False(Held(svc.offlineFileName));
			Assert.Equal(Root, File.ReadAllText(svc.offlineFileName));
		}

		[Fact]
		public void Command128ReleasesTheLock()
		{
			var svc = Make(null);
			svc.Start();
			svc.Command(128);
			Assert.False(Held(svc.offlineFileName));
			Assert.Equal(Root, File.ReadAllText(svc.offlineFileName));
		}

		[Fact]
		public void OtherCommandTakesTheLockBack()
		{
			var svc = Make(Root);
			svc.Start();
			svc.Command(128);
			svc.Command(129);
			Assert.True(Held(svc.offlineFileName));
			svc.Halt();
		}

		[Fact]
		public void StopWhileReleasedLeavesTheFileAsItIs()
		{
			var svc = Make(Root);
			svc.Start();
			svc.Command(128);
			// This write can succeed only because 128 released the lock, and Halt must then leave
			// the content untouched.
			File.WriteAllText(svc.offlineFileName, "changed");
			svc.Halt();
			Assert.Equal("changed", File.ReadAllText(svc.offlineFileName));
		}

		[Fact]
		public void TakingBackAfterTheFileWasRemovedFailsQuietly()
		{
			var svc = Make(Root);
			svc.Start();
			svc.Command(128);
			File.Delete(svc.offlineFileName);
			// With the file gone, this 129 must neither throw nor recreate it; the later 129,
			// after the file is rewritten, shows that each command tries again.
			svc.Command(129);
			Assert.False(File.Exists(svc.offlineFileName));
			File.WriteAllText(svc.offlineFileName, Root);
			svc.Command(129);
			Assert.True(Held(svc.offlineFileName));
			svc.Halt();
		}
	}
}
