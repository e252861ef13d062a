/*
 * Tests three InstallFolderHelper behaviours: picking a free default install folder on the system
 * drive, choosing a default install path from query results, and comparing the roots of paths. The
 * first test changes the process-wide current directory into a fresh temporary folder. It restores
 * the old directory and deletes the temporary one in finally, whatever the assertions do.
 */
using System.IO;
using UpdateExec;
using UpdateLib;
using Xunit;

namespace UpdateExec.Tests
{
    public class InstallFolderHelperTests
    {
        [Fact]
        public void SystemDriveDefaultPathMovesToNextNumberedFolderWhenInUse()
        {
            // Under Mono the Program Files folder is empty, so the path is relative to the current
            // directory.
            string oldDir = Directory.GetCurrentDirectory();
            // A random name gives a new, empty folder, so no leftover MELTEVAN folder from an
            // earlier run can turn the first answer into a numbered path.
            string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDir);
            try
            {
                Directory.SetCurrentDirectory(tempDir);
                string folder = Path.Combine("MELTEVAN", "超字幕");
                Assert.Equal(folder, InstallFolderHelper.GetSystemDriveDefaultInstallPath());

                // An empty folder is still free; one with a file or a subfolder is in use.
                Directory.CreateDirectory(folder);
                Assert.Equal(folder, InstallFolderHelper.GetSystemDriveDefaultInstallPath());
                File.WriteAllText(Path.Combine(folder, "a.txt"), "");
                Assert.Equal(folder + "1", InstallFolderHelper.GetSystemDriveDefaultInstallPath());
                // Trace: folder holds a.txt, so it is taken and folder1 is returned; once folder1
                // gets a subfolder, both are taken and folder2 follows.
                Directory.CreateDirectory(Path.Combine(folder + "1", "sub"));
                Assert.Equal(folder + "2", InstallFolderHelper.GetSystemDriveDefaultInstallPath());
            }
            finally
            {
                // The old directory comes back before the delete, so the temporary folder is no
                // longer the current directory when it is removed.
                Directory.SetCurrentDirectory(oldDir);
                Directory.Delete(tempDir, true);
            }
        }

        [Fact]
        public void DefaultInstallPathSkipsContentsWithoutReadableInstallDate()
        {
            // msi.dll is missing here, so no install date can be read.
            var results = new[]
            {
                new QueryUpdateResult { Param = new UpdateParam { PackageType = UpdateParam.PackageTypeName.Application, InstallFolder = "/opt/app" } },
                new QueryUpdateResult { Param = new ContentsUpdateParam { PackageType = UpdateParam.PackageTypeName.Contents, InstallFolder = "/opt/contents", ContentsID = "{00000000-0000-0000-0000-000000000001}" } },
            };
            // Null is expected even though the application entry has an install folder.
            Assert.Null(InstallFolderHelper.GetDefaultInstallPath(results));
        }

        [Fact]
        public void SameDrivePathComparesRoots()
        {
            // Both paths start at the root "/"; a relative path has no such root, and an empty
            // list counts as one drive.
            Assert.True(InstallFolderHelper.AreSameDrivePath(new[] { "/opt/a", "/usr/b" }));
            Assert.False(InstallFolderHelper.AreSameDrivePath(new[] { "/opt/a", "relative/b" }));
            Assert.True(InstallFolderHelper.AreSameDrivePath(new string[0]));
        }
    }
}
