using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Garsania.Setup;
using Garsania.Setup.Gui;
using Xunit;

namespace Garsania.Setup.Tests
{
    public class GuiTests
    {
        [Fact]
        public void ButtonRowsLineUpFromTheirEdgeWithOneGap()
        {
            // The result footer: Close (96) flush with 728, Try again (120) 12 to its left; Copy and Open folder from 32.
            Assert.Equal(new[] { 632, 500 }, ControlLayout.RightToLeft(728, 12, 96, 120));
            Assert.Equal(new[] { 32, 140 }, ControlLayout.LeftToRight(32, 12, 96, 150));
            // The Control card under Settings: a short note keeps the 104 floor, a long one grows the card.
            Assert.Equal(104, ControlLayout.CardHeight(70, 14, 0, 104, 16));
            Assert.Equal(120, ControlLayout.CardHeight(70, 14, 0, 104, 36));
            Assert.Equal(74, ControlLayout.CardHeight(10, 10, 4, 0, 20, 30));
        }

        [Fact]
        public void BannerKeepsItsButtonAndLinkInsideAtEverySize()
        {
            for (int button = 0; button <= 60; button += 6)
                for (int max = 0; max <= 160; max += 20)
                    for (int measured = 0; measured <= 90; measured += 15)
                    {
                        ControlLayout.BannerGeometry g = ControlLayout.Banner(12, 12, 56, max, 18, 15, measured, measured > 0, button, 26);
                        Assert.InRange(g.ButtonTop, 0, g.Height - button);
                        Assert.InRange(g.LinkTop, 0, g.Height - 26);
                        Assert.Equal(g.Height + 12, g.NextCardOffset);
                    }
            // A long note is held to two lines plus one pixel; a title alone is centred.
            ControlLayout.BannerGeometry two = ControlLayout.Banner(12, 12, 56, 120, 18, 15, 50, true, 36, 0);
            Assert.Equal(31, two.SubHeight);
            Assert.Equal(12 + 18 + 4, two.SubTop);
            ControlLayout.BannerGeometry alone = ControlLayout.Banner(12, 12, 56, 120, 18, 15, 0, false, 36, 0);
            Assert.Equal(60, alone.Height);
            Assert.Equal(21, alone.TitleTop);
        }

        [Fact]
        public void StepRowsFollowTheStateOfEachStep()
        {
            StepList steps = OfflineSteps.NewList();
            steps.Set(OfflineStep.Check, StepState.Done, "");
            steps.Set(OfflineStep.Docker, StepState.Skipped, "");
            steps.Set(OfflineStep.Images, StepState.Running, "");
            steps.Set(OfflineStep.Kit, StepState.Failed, "kit unreadable");
            var pull = new PullSnapshot { Headline = "download", Determinate = true, Fraction = 0.9 };
            var files = OfflineProgress.Bytes(3, 4, "Image 3 of 7");
            var rows = StepListControl.Rows(steps, null, null, true, false, pull, null, -1, 0, files);

            Assert.Equal(6, rows.Count);
            Assert.Equal("Checking the files", rows[0].Title);
            Assert.Equal("", rows[0].Note);
            Assert.Equal("skipped", rows[1].Note);
            Assert.Equal("kit unreadable", rows[3].Note);
            Assert.Equal(StepState.Pending, rows[4].State);
            // Only the running step has a detail; the offline install's byte step reads the files, not a download.
            Assert.Equal(new[] { false, false, true, false, false, false }, rows.ConvertAll(r => r.Active).ToArray());
            Assert.True(rows[2].Bar && rows[2].Determinate);
            Assert.Equal("Image 3 of 7", rows[2].Detail);
            Assert.Equal(0.75, rows[2].Fraction);
        }

        [Fact]
        public void RunningStepShowsTheDetailOfItsKind()
        {
            StepKind[] kinds = { StepKind.Plain, StepKind.Plain, StepKind.Bytes, StepKind.Services, StepKind.Verify };
            string[] plain = { null, "Saving the compose file and .env" };
            var pull = new PullSnapshot { Headline = "1.4 GB of 3.4 GB so far", Determinate = true, Fraction = 0.41 };
            var svc = new ServicesSnapshot { Headline = "3 of 8 services started", Fraction = 2.0 };
            StepListControl.Row Running(int i, int vr, int ve)
            {
                StepList steps = UpdateSteps.NewList(false);
                steps.Set(i, StepState.Running, "");
                return StepListControl.Rows(steps, kinds, plain, false, false, pull, svc, vr, ve, null)[i];
            }

            Assert.False(Running(0, -1, 0).Bar);
            Assert.Equal("Saving the compose file and .env", Running(1, -1, 0).Headline);
            Assert.Equal(0.41, Running(2, -1, 0).Fraction);
            Assert.Equal(1.0, Running(3, -1, 0).Fraction);
            StepListControl.Row verify = Running(4, 3, 8);
            Assert.Equal("3 of 8 services running", verify.Headline);
            Assert.Equal(0.375, verify.Fraction);
            // Before the first count the bar runs without a value.
            Assert.False(Running(4, -1, 0).Determinate);
        }
    }

    /// <summary>The windows as their programs build them, shown and pumped until their first work has reported.</summary>
    [Collection("Globals")]
    public class WindowGuiTests : IDisposable
    {
        readonly TestMachine _m = new TestMachine();

        public void Dispose() { _m.Dispose(); }

        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>The text of every visible control of the form, one a line, once the condition on it holds or 15 s have passed.</summary>
        static string ShownText(Form form, Func<string, bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            string text;
            while (!done(text = string.Join("\n", All(form).Where(c => c.Visible && c.Text.Length > 0).Select(c => c.Text))) && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return text;
        }

        [Fact]
        public void ControlWindowShowsTheRunningStackWithItsServiceCount()
        {
            string folder = Path.Combine(_m.Root, "garsania"), hub = Path.Combine(_m.Root, "hub");
            StandIn.Write(folder, "docker-compose.yml", "services:\n  core-hub:\n    image: calvebex/garsania-core-hub:2.3.0.1\n  db:\n    image: postgres:16\n");
            StandIn.Write(hub, "calvebex/garsania-core-hub.json", "[{\"name\":\"2.3.0.1\",\"full_size\":2900}]");
            StandIn.Write(hub, "library/postgres.json", "[{\"name\":\"16\",\"full_size\":100}]");
            _m.Set("GARSANIA_DOCKER_STUB_REGISTRY", hub);
            Assert.Equal(0, StandIn.Docker("compose", "-f", Path.Combine(folder, "docker-compose.yml"), "up", "-d").ExitCode);
            // Updating Control automatically is off here, so the window's own update check asks no server.
            new ControlSettings { AutoUpdateControl = false }.Save(SelfUpdatePaths.SettingsFile);

            var ctx = new ControlContext { ExeFolder = folder };
            if (Platform.IsLinux) new LinuxHost().Use(ctx);
            using (var form = new ControlForm(false, null, ControlCli.ResolveFolder("", ctx), ctx.Host))
            {
                form.Show();
                string text = ShownText(form, t => t.Contains("Garsania is running"));
                form.Close();
                Assert.Contains("Garsania is running", text);
                Assert.Contains("All 2 services are running.", text);
                Assert.Contains("2 of 2 running", text);
                Assert.Contains(folder, text);
            }
        }

        [Fact]
        public void LaunchWindowEndsAnInstallOfACorruptPackageInItsFailureView()
        {
            string kit, package = TestPackage.Corrupt(_m.Root, out kit);
            // The setup recorded the install folder before the window opens.
            Status.SaveState("installFolder", Path.Combine(_m.Root, "inst"));

            OfflineOptions offline = new OfflineOptions { Gui = true, PackagePath = package, KitFile = kit };
            using (var form = new LaunchForm(false, null, offline))
            {
                form.AdminNeeded = !ControlElevation.IsElevated();
                form.Show();
                string chosen = ShownText(form, t => t.Contains("kit.zip"));
                Button install = All(form).OfType<Button>().Single(b => b.Text == "Install" && b.Visible);
                Assert.True(install.Enabled, chosen);
                install.PerformClick();
                string text = ShownText(form, t => t.Contains("GS-RUN-101"));
                form.Close();
                Assert.Contains("GS-RUN-101 OFFLINE_PACKAGE_CORRUPT", text);
                Assert.Contains("Choose files again", text);
                Assert.Equal(OfflineErrors.PackageCorrupt.Exit, form.ExitCode);
                Assert.Equal("GS-RUN-101", Status.ReadStatus().Str("errorCode"));
            }
        }
    }
}
