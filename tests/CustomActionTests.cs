/*
 * Tests the script migration custom action on a real folder tree under a random temp root. Each
 * test writes an old install with Events and Modules folders, runs MigrateScriptsAndModules with a
 * session naming the old and target folders, and then checks where the files ended up and which
 * session properties were set. xUnit creates a new instance for each test, so the constructor and
 * Dispose wrap every test.
 */
using System;
using System.IO;
using Setup.CustomActions;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace Tests
{
    public class CustomActionTests : IDisposable
    {
        /// <summary>
        /// A random name per instance keeps the tests' folders apart.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _oldDir;
        private readonly string _targetDir;
        private readonly Session _session = new Session();

        public CustomActionTests()
        {
            _oldDir = Path.Combine(_root, "powerEvents");
            _targetDir = Path.Combine(_root, "Client Customizations");
            _session["CURRENT_POWEREVENTS_INSTALLDIR"] = _oldDir;
            _session["CLIENT_CUSTOMIZATIONS"] = _targetDir;
        }

        public void Dispose()
        {
            // Deletes recursively. Every test writes under the root, so it exists by now.
            Directory.Delete(_root, true);
        }

        private static void Write(string file, string text)
        {
            // Creates any missing parent folders, so nested paths such as Events\Samples can be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        [Fact]
        public void MovesEventsAndModulesAndSetsTheInstallDirOfDefaultScripts()
        {
            Write(Path.Combine(_oldDir, "Events", "Own.ps1"), "own");
            Write(Path.Combine(_oldDir, "Events", "Samples", "Sample.ValidateProperties.ps1"), "sample");
            Write(Path.Combine(_oldDir, "Modules", "Common.psm1"), "module");

            Assert.Equal(ActionResult.Success, CustomAction.MigrateScriptsAndModules(_session));

            // The contents of Events land directly in the target folder, without an Events level.
            Assert.Equal("own", File.ReadAllText(Path.Combine(_targetDir, "Own.ps1")));
            Assert.Equal("sample", File.ReadAllText(Path.Combine(_targetDir, "Samples", "Sample.ValidateProperties.ps1")));
            // Modules, unlike Events, keeps its own folder name in the target.
            Assert.Equal("module", File.ReadAllText(Path.Combine(_targetDir, "Modules", "Common.psm1")));
            Assert.False(Directory.Exists(_oldDir));
            // Set to the folder holding Sample.ValidateProperties.ps1.
            Assert.Equal(Path.Combine(_targetDir, "Samples"), _session["CURRENT_VALIDATEPROPERTIES_INSTALLDIR"]);
            // An empty string means the property was never set, because no script of that kind was
            // present.
            Assert.Equal("", _session["CURRENT_RESTRICTDISTURBINGSUBMITTEDJOBS_INSTALLDIR"]);
        }

        [Fact]
        public void KeepsAFileThatIsAlreadyInTheTargetAndLeavesItsSourceBehind()
        {
            Write(Path.Combine(_oldDir, "Events", "Own.ps1"), "old");
            Write(Path.Combine(_oldDir, "Modules", "Common.psm1"), "module");
            Write(Path.Combine(_targetDir, "Own.ps1"), "new");

            Assert.Equal(ActionResult.Success, CustomAction.MigrateScriptsAndModules(_session));

            // The existing target file wins, and the old copy is not deleted.
            Assert.Equal("new", File.ReadAllText(Path.Combine(_targetDir, "Own.ps1")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_oldDir, "Events", "Own.ps1")));
            // The Modules folder is still moved and removed even though one event file stayed
            // behind.
            Assert.False(Directory.Exists(Path.Combine(_oldDir, "Modules")));
        }

        [Fact]
        public void MovesEventsWithoutAModulesFolder()
        {
            Write(Path.Combine(_oldDir, "Events", "Own.ps1"), "own");

            // A missing Modules folder does not make the action fail.
            Assert.Equal(ActionResult.Success, CustomAction.MigrateScriptsAndModules(_session));

            Assert.Equal("own", File.ReadAllText(Path.Combine(_targetDir, "Own.ps1")));
            Assert.False(Directory.Exists(_oldDir));
        }
    }
}
