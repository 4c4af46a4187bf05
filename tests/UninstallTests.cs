/*
 * Runs the uninstall through InstallHost with /u and MorphDriverUninstall3.dll, starting from a
 * faked installed state. The tests check which of the driver, its count, the recording-device
 * settings, state files, shortcuts, install-file entries and landing page go and which stay. Each
 * test seeds its own InstallFolder through Installed and disposes it at the end.
 */
using System.IO;
using Xunit;

namespace ZalriDor.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// The device name that the sound mapper values point at before the uninstall.
        /// </summary>
        const string Driver = "ZalriDor Audio Driver";

        /// <summary>
        /// Fakes an install: the count, both recording-device values under HKCU, and empty state
        /// files and shortcuts. None of these files is the host's own
        /// MorphDriverUninstall3.InstallState, so the host passes the uninstaller an empty state.
        /// </summary>
        static InstallFolder Installed(int count)
        {
            InstallFolder folder = new InstallFolder();
            folder.SetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt", count);
            folder.SetValue("HKCU:" + InstallFolder.SoundMapper, "Record", Driver);
            folder.SetValue("HKCU:" + InstallFolder.SoundMapper, "ConsoleVoiceComRecord", Driver);
            foreach (string file in new[] { "MorphDriverInstallClass.InstallState", "MorphJRDriverInstallClass.InstallState",
                                            "MorphVOXPro.lnk", "MorphVOXJr.lnk" })
                File.WriteAllText(Path.Combine(folder.Dir, file), string.Empty);
            return folder;
        }

        [Fact]
        public void RemovesTheDriverItsDeviceTheStateAndTheShortcutAndOpensTheLandingPage()
        {
            using (InstallFolder folder = Installed(1))
            {
                folder.Run("browser.exe");

                // IsJr=1 marks the Jr product, whose shortcut goes while the Pro one stays;
                // ProgID=2 reappears as I=2 in the landing page address.
                string output = folder.Host("/u", "/IsJr=1", "/ProgID=2", "MorphDriverUninstall3.dll");

                Assert.Contains("uninstalled the ZalriDor audio driver", output);
                Assert.Matches(@"browser: opened https?://\S+/support/UninstallLanding\?I=2\s", output);
                Assert.Null(folder.GetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt"));
                Assert.Null(folder.GetValue("HKCU:" + InstallFolder.SoundMapper, "Record"));
                Assert.Null(folder.GetValue("HKCU:" + InstallFolder.SoundMapper, "ConsoleVoiceComRecord"));
                Assert.False(File.Exists(Path.Combine(folder.Dir, "MorphDriverInstallClass.InstallState")));
                Assert.False(File.Exists(Path.Combine(folder.Dir, "MorphJRDriverInstallClass.InstallState")));
                Assert.False(File.Exists(Path.Combine(folder.Dir, "MorphVOXJr.lnk")));
                Assert.True(File.Exists(Path.Combine(folder.Dir, "MorphVOXPro.lnk")));
            }
        }

        /// <summary>
        /// A count of 2 drops to 1. A count of 1 with the sharing key present has its value
        /// removed, yet the driver stays.
        /// </summary>
        [Theory]
        [InlineData(2, false, "1")]   // another install still counts on the driver
        [InlineData(1, true, null)]   // a product that shares the driver is installed
        public void TheDriverStaysWhileItIsShared(int count, bool sharing, string countAfter)
        {
            using (InstallFolder folder = Installed(count))
            {
                if (sharing)
                    folder.CreateKey(InstallFolder.SharingProduct);

                // Without IsJr, it is the Pro shortcut that goes, as checked below.
                string output = folder.Host("/u", "/ProgID=2", "MorphDriverUninstall3.dll");

                Assert.DoesNotContain("uninstalled the ZalriDor audio driver", output);
                Assert.Equal(countAfter, folder.GetValue(InstallFolder.InstallInfo, "AudioDriverRefCnt"));
                // The recording device stays set because the driver does.
                Assert.Equal(Driver, folder.GetValue("HKCU:" + InstallFolder.SoundMapper, "Record"));
                Assert.False(File.Exists(Path.Combine(folder.Dir, "MorphVOXPro.lnk")));
            }
        }

        [Fact]
        public void RemovesOnlyTheInstallFileCrumbsOfItsOwnProduct()
        {
            using (InstallFolder folder = Installed(1))
            {
                // Only the MorphVOXPro_ entry goes; the MorphVOXPro4_ and ScriptVOXStudio entries
                // stay.
                folder.SetValue(InstallFolder.InstallInfo, "InstallFile1", "Downloads/MorphVOXPro_4.5.exe");
                folder.SetValue(InstallFolder.InstallInfo, "InstallFile2", "Downloads/MorphVOXPro4_1.0.exe");
                folder.SetValue(InstallFolder.InstallInfo, "InstallFile3", "Downloads/ScriptVOXStudio_1.0.exe");

                folder.Host("/u", "/ProgID=2", "MorphDriverUninstall3.dll");

                Assert.Null(folder.GetValue(InstallFolder.InstallInfo, "InstallFile1"));
                Assert.Equal("Downloads/MorphVOXPro4_1.0.exe", folder.GetValue(InstallFolder.InstallInfo, "InstallFile2"));
                Assert.Equal("Downloads/ScriptVOXStudio_1.0.exe", folder.GetValue(InstallFolder.InstallInfo, "InstallFile3"));
            }
        }

        [Fact]
        public void OpensNoLandingPageWhileTheProductsInstallFileIsStillRecorded()
        {
            using (InstallFolder folder = Installed(1))
            {
                folder.Run("browser.exe");
                // This is the HKCU copy of InstallInfo, not the HKLM one that Installed seeds. An
                // entry here keeps the landing page from opening even though the browser is set as
                // default.
                folder.SetValue(@"HKCU:SOFTWARE\ZalriDor\InstallInfo", "InstallFile1", "Downloads/MorphVOXPro_4.5.exe");

                string output = folder.Host("/u", "/ProgID=2", "MorphDriverUninstall3.dll");

                Assert.DoesNotContain("browser: opened", output);
            }
        }
    }
}
