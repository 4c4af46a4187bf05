using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZalriDor.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallsTheDriverCountsItAndLaunchesMorphVOXPro()
        {
            using (InstallFolder folder = new InstallFolder())
            {
                string output = folder.Host("/InstallLaunch=1", "MorphDriverInstallClass.dll");

                Assert.Contains("installed the ZalriDor audio driver", output);
                Assert.Contains("MorphVOX Pro started", output);
                Assert.Equal("1", folder.GetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt"));
                // InstallHost writes the installers' state beside the assembly, with the
                // .InstallState extension.
                Assert.True(File.Exists(Path.Combine(folder.Dir, "MorphDriverInstallClass.InstallState")));
            }
        }

        [Theory]
        [InlineData(true, "3")]   // a product that shares the driver keeps its count
        [InlineData(false, "1")]  // a count left without one starts again at 1
        public void TheCountGoesUpOnlyWhenAProductSharesTheDriver(bool sharing, string count)
        {
            using (InstallFolder folder = new InstallFolder())
            {
                // Stored as an int. With the sharing key the count goes from 2 to 3; without it
                // the count starts again at 1.
                folder.SetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt", 2);
                if (sharing)
                    folder.CreateKey(InstallFolder.SharingProduct);

                folder.Host("MorphDriverInstallClass.dll");

                Assert.Equal(count, folder.GetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt"));
            }
        }

        [Theory]
        [InlineData(false, "Driver Installation Error")]  // the driver installer fails
        [InlineData(true, "Installation Error")]          // it cannot be started: it is missing
        public void AFailedDriverInstallWarnsAndLeavesTheCountUnset(bool missing, string box)
        {
            using (InstallFolder folder = new InstallFolder())
            {
                string driver = Path.Combine(folder.Dir, "Drivers/SBDriverInstaller.exe");
                // When missing is set, the driver installer is simply gone; otherwise a shell
                // script that prints and exits 3 takes its place.
                File.Delete(driver);
                if (!missing)
                {
                    File.WriteAllText(driver, "#!/bin/sh\necho driver failed\nexit 3\n");
                    Process.Start("chmod", "+x " + driver).WaitForExit();
                }

                // The box title differs between the two failures, and the host must still exit 0
                // after the box is answered.
                string output = folder.HostAnsweringBox(box, "MorphDriverInstallClass.dll");

                // The script's echo appears only when the script was started.
                Assert.Equal(!missing, output.Contains("driver failed"));
                Assert.Null(folder.GetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt"));
            }
        }

        [Theory]
        [InlineData("/InstallLaunch=1", true)]
        [InlineData("/InstallLaunch=", false)]
        [InlineData(null, false)]
        public void LaunchesLaunchExeNameOnlyWithInstallLaunch(string installLaunch, bool started)
        {
            using (InstallFolder folder = new InstallFolder())
            {
                // Only the program that LaunchExeName names is there to start.
                File.Move(Path.Combine(folder.Dir, "MorphVOXPro.exe"), Path.Combine(folder.Dir, "MorphVOXJr.exe"));

                // A null case becomes an empty argument, which only adds a space to the joined
                // command line, so the host gets no InstallLaunch at all. "/InstallLaunch=" gives
                // it an empty value.
                string output = folder.Host(installLaunch ?? "", "/LaunchExeName=MorphVOXJr.exe", "MorphDriverInstallClass.dll");

                Assert.Equal(started, output.Contains("MorphVOX Pro started"));
            }
        }
    }
}
