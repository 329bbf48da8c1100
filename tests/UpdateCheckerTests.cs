extern alias UpdateCheckerApp;
using System.IO;
using UpdateCheckerApp::UpdateChecker;
using Xunit;

namespace Tests
{
    public class UpdateCheckerTests
    {
        static bool Init(params string[] lines)
        {
            var ini = Riff.Temp("UpdateChecker.ini");
            File.WriteAllLines(ini, lines);
            return new UpdateCheckerCore().Init(ini);
        }

        [Fact]
        public void InitRefusesAMissingOrIncompleteIniAndAMissingTarget()
        {
            var dir = Path.GetDirectoryName(Riff.Temp("x"));
            // The target exists, so an ini that passed the field checks would go on to read its
            // version through version.dll, which is not here, and throw.
            File.WriteAllText(Path.Combine(dir, "App.exe"), "");
            string target = "Target=" + Path.Combine(dir, "App.exe"), store = "StorePath=" + Path.Combine(dir, "latest.txt");

            Assert.False(new UpdateCheckerCore().Init(Path.Combine(dir, "none.ini")));
            Assert.False(Init("UpdaterName=Up", "URL=http://127.0.0.1/info.txt", store, target));
            Assert.False(Init("AppName=App", "URL=http://127.0.0.1/info.txt", store, target));
            Assert.False(Init("AppName=App", "UpdaterName=Up", store, target));
            Assert.False(Init("AppName=App", "UpdaterName=Up", "URL=http://127.0.0.1/info.txt", store, "Target=" + Path.Combine(dir, "Missing.exe")));
        }
    }
}
