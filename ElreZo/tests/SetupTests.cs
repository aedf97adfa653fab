/*
 * Tests of the setup's command line, language, installed.json, uninstall and payload, through the
 * setup's own classes. They share Localization's language, so they run one after the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreZo.Tests
{
    public class SetupTests
    {
        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "elrezo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CommandLineSwitches()
        {
            List<string> unknown;
            var o = Options.Parse(new[] { "/update", "/noautostart", "/autostart", "/wait=x", "/bogus=1", "/dir=rel" }, out unknown);
            Assert.True(o.Update);
            Assert.True(o.Silent);
            Assert.True(o.Autostart);
            Assert.True(o.AutostartGiven);
            Assert.Equal(0, o.WaitSeconds);
            Assert.Equal(new[] { "/bogus=1" }, unknown);
            Assert.True(Path.IsPathRooted(o.Dir));
            Assert.Equal("rel", Path.GetFileName(o.Dir));

            o = Options.Parse(new[] { "/autostart", "/noautostart" }, out unknown);
            Assert.False(o.Autostart);
            Assert.True(o.AutostartGiven);
            Assert.Empty(unknown);
            Assert.False(Options.Parse(new string[0], out unknown).AutostartGiven);
        }

        [Fact]
        public void EnglishTextsAndSingular()
        {
            try
            {
                Localization.Init(new[] { "/lang=en" });
                Assert.Equal("Extracting 1 of 1 file …", Localization.F("Entpacke {0} von {1} Dateien …", 1, 1));
                Assert.Equal("Extracting 11 of 11 files …", Localization.F("Entpacke {0} von {1} Dateien …", 11, 11));
                Assert.Equal("Ganz neuer Text", Localization.T("Ganz neuer Text"));
            }
            finally { Localization.Init(new[] { "/lang=de" }); }
        }

        [Fact]
        public void UninstallRemovesFilesAndEntry()
        {
            Environment.SetEnvironmentVariable("DKGTEXTTYPER_SETUP_TEST", "1");
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "installed.json"), "{\"Version\":\"1.0.0\"}");
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            File.WriteAllText(Path.Combine(dir, "app", "ALNOLIATextTyper.dll"), "x");
            using (var k = Registry.CurrentUser.CreateSubKey(SetupCore.RegKey)) k.SetValue("DisplayName", "IT SB TextTyper");

            SetupCore.Uninstall(new Options { Dir = dir, Silent = true, ShortcutDir = dir + ".links" }, (p, t) => { });

            Assert.False(Directory.Exists(dir));
            using (var k = Registry.CurrentUser.OpenSubKey(SetupCore.RegKey)) Assert.Null(k);
        }

        [Fact]
        public void UninstallWithoutInstallationRefuses()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "keep.txt"), "x");
            var ex = Assert.Throws<InvalidOperationException>(() => SetupCore.Uninstall(new Options { Dir = dir }, (p, t) => { }));
            Assert.Contains("installed.json", ex.Message);
            Assert.True(File.Exists(Path.Combine(dir, "keep.txt")));
        }

        [Fact]
        public void InstalledJsonAndCopyrightLines()
        {
            var dir = NewDir();
            Assert.Null(SetupCore.ReadInstalled(dir));
            File.WriteAllText(Path.Combine(dir, "installed.json"), "{ kaputt");
            Assert.Empty(SetupCore.ReadInstalled(dir));
            File.WriteAllText(Path.Combine(dir, "installed.json"), "{\"Version\":\"1.0.0\",\"UpdateSource\":\"x\"}");
            Assert.Equal("1.0.0", SetupCore.ReadInstalled(dir)["Version"]);
            Assert.Equal("A\nB\nC", SetupCore.CopyrightLines("A, B · C"));
            Assert.Equal(", A, B\nC", SetupCore.CopyrightLines(", A, B · C"));
        }

        [Fact]
        public void SetupCarriesTheApp()
        {
            Assert.True(SetupCore.HasPayload);
            using (var s = typeof(SetupCore).Assembly.GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                Assert.Contains("app/ALNOLIATextTyper.exe", names);
                Assert.Contains("app/ALNOLIATextTyper.dll", names);
                Assert.Contains("alvarel_texttyper.ico", names);
            }
        }
    }
}
