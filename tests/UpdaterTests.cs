using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LANTETIA.PrimaUpdater.Tests
{
    /// <summary>
    /// A serial port for the updater: a socat pty linked as /dev/ttyUSB7, which SerialPort.GetPortNames lists.
    /// </summary>
    public sealed class SocatPort : IDisposable
    {
        public const string Name = "/dev/ttyUSB7";
        /// <summary>
        /// The field initializer starts socat before the constructor body runs, so the constructor
        /// only has to wait for the link; raw with echo off keeps the pty from altering or echoing
        /// bytes.
        /// </summary>
        readonly Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Name + " pty,raw,echo=0") { UseShellExecute = false });

        public SocatPort()
        {
            // Waits at most 100 × 50 ms = 5 s for the link to appear and then carries on
            // regardless, so a missing link shows up later as a failed port lookup.
            for (int i = 0; i < 100 && !File.Exists(Name); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            // The process is waited on before the link is deleted; File.Delete does not throw when
            // the link is already gone.
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Name);
        }
    }

    /// <summary>
    /// xUnit shares one SocatPort across every test in this class but builds a new instance for
    /// each test, so the constructor and Dispose run once per test and each test gets its own flash
    /// path.
    /// </summary>
    public class UpdaterTests : IClassFixture<SocatPort>, IDisposable
    {
        /// <summary>
        /// Covers private instance and static members, so the same flags find fields, SetBusy and
        /// the static helpers.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// GetRawConstantValue only works because ReleaseVersion is a literal constant; a non-const
        /// field would throw.
        /// </summary>
        static readonly string ReleaseVersion = (string)typeof(MainForm).GetField("ReleaseVersion", Private).GetRawConstantValue();
        /// <summary>
        /// The N format gives 32 hex digits without dashes, so no two tests share a flash file.
        /// </summary>
        readonly string flash = Path.Combine(Path.GetTempPath(), "esp32-flash-" + Guid.NewGuid().ToString("N") + ".bin");

        public UpdaterTests()
        {
            Environment.SetEnvironmentVariable("ESP32_FLASH", flash);
        }

        public void Dispose()
        {
            // Tests that never start a write leave no file behind, and File.Delete ignores a
            // missing one.
            File.Delete(flash);
        }

        static T Get<T>(MainForm form, string field)
        {
            return (T)typeof(MainForm).GetField(field, Private).GetValue(form);
        }

        static object Call(object target, string method, params object[] args)
        {
            // Pass a null target for the static helpers; an exception thrown inside arrives
            // wrapped in a TargetInvocationException.
            return typeof(MainForm).GetMethod(method, Private).Invoke(target, args);
        }

        /// <summary>
        /// One UI thread serves every test: Mono's WindowsFormsSynchronizationContext posts to the
        /// thread that first used it.
        /// </summary>
        static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once per process: the thread installs the WinForms context and then executes queued
        /// work forever, and being a background thread it does not keep the test run alive.
        /// </summary>
        static UpdaterTests()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in uiWork.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            // WinForms expects its controls and message boxes on a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Shows a MainForm on the UI thread and runs the body there. Each message box is answered
        /// by a timer: the confirmation with the given button, any other with OK. Returns the
        /// captions of the message boxes seen.
        /// </summary>
        static List<string> WithForm(string confirmAnswer, Action<MainForm> body)
        {
            // Both values are written on the UI thread and read only after done.Wait, which the
            // event's Set orders after those writes.
            var captions = new List<string>();
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try
                    {
                        using (var form = new MainForm())
                        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                        {
                            timer.Tick += (_, __) =>
                            {
                                // ToList snapshots the open forms before any click, because
                                // closing a box changes Application.OpenForms during enumeration;
                                // any other visible form counts as a message box.
                                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                                {
                                    captions.Add(box.Text);
                                    // For example, with confirmAnswer "Cancel" the confirmation is
                                    // declined and every later box, if any, gets OK.
                                    string answer = box.Text == "Confirm complete factory flash" ? confirmAnswer : "OK";
                                    box.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick();
                                }
                            };
                            timer.Start();
                            form.Show();
                            // Pumps messages until the form has filled its port list, so the body
                            // never sees an empty list.
                            PumpUntil(() => Get<ComboBox>(form, "ports").Items.Count > 0);
                            body(form);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching here guarantees done.Set runs; otherwise the test thread would
                        // block forever on Wait.
                        failure = ex;
                    }
                    done.Set();
                });
                done.Wait();
            }
            // Rethrows on the test thread so xUnit reports the UI thread's failure against the
            // right test.
            if (failure != null) throw new Exception("UI thread failed", failure);
            return captions;
        }

        static void PumpUntil(Func<bool> done)
        {
            // A failed Assert here throws on the UI thread and is caught and rethrown by WithForm.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                // DoEvents runs pending messages, including the form's updates and the timer
                // ticks, and the sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static void Install(MainForm form, string port)
        {
            var ports = Get<ComboBox>(form, "ports");
            // First throws if the port is not listed, which surfaces as a test failure.
            ports.SelectedItem = ports.Items.Cast<PortChoice>().First(p => p.Port == port);
            // Both boxes must be ticked before the install button is enabled, as the first test
            // shows.
            Get<CheckBox>(form, "safetyCheck").Checked = true;
            Get<CheckBox>(form, "resetCheck").Checked = true;
            Get<Button>(form, "flashButton").PerformClick();
            // The condition is checked before any pumping, so if busy is already false it returns
            // at once.
            PumpUntil(() => !Get<bool>(form, "busy"));
        }

        [Fact]
        public void WindowListsPortsAndEnablesInstallOnlyWhenReady()
        {
            // No message box is expected here, so the answer given does not matter.
            WithForm("Cancel", form =>
            {
                var ports = Get<ComboBox>(form, "ports");
                var install = Get<Button>(form, "flashButton");
                Assert.Contains(SocatPort.Name, ports.Items.Cast<PortChoice>().Select(p => p.Port));
                Assert.NotNull(ports.SelectedItem);
                // Each step changes one condition: install is enabled only with a port selected,
                // both boxes ticked and busy false.
                Assert.False(install.Enabled);
                Get<CheckBox>(form, "safetyCheck").Checked = true;
                Assert.False(install.Enabled);
                Get<CheckBox>(form, "resetCheck").Checked = true;
                Assert.True(install.Enabled);
                Call(form, "SetBusy", true);
                Assert.False(install.Enabled);
                Call(form, "SetBusy", false);
                Assert.True(install.Enabled);
                ports.SelectedIndex = -1;
                Assert.False(install.Enabled);
            });
        }

        [Fact]
        public void PortNumberSortsNumericallyWithNamesWithoutDigitsLast()
        {
            // Sorting by the returned number puts COM2 before COM10, which ordinal string sorting
            // would not, and a name without digits, such as USB, must sort after all numbered
            // ports.
            var sorted = new[] { "COM10", "USB", "COM2", "COM1" }.OrderBy(p => (int)Call(null, "PortNumber", p));
            Assert.Equal(new[] { "COM1", "COM2", "COM10", "USB" }, sorted);
        }

        [Fact]
        public void LooksLikeEspAdapterAcceptsListedAdaptersInAnyCase()
        {
            foreach (string label in new[] { "Silicon Labs CP2102 USB to UART (COM3)", "USB-SERIAL CH340 (COM4)", "wch ch9102", "USB Serial Device (COM5)", "ESPRESSIF JTAG" })
                Assert.True((bool)Call(null, "LooksLikeEspAdapter", label), label);
            // A plain serial port, a Linux device path and null must all be rejected.
            foreach (string label in new[] { "Communications Port (COM1)", "/dev/ttyS0", null })
                Assert.False((bool)Call(null, "LooksLikeEspAdapter", label), label);
        }

        [Fact]
        public void SelfTestPrintsSixFilesWithSizesAndHashes()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            int code;
            try
            {
                // EntryPoint is Program.Main, so --self-test reaches MainForm.SelfTest without
                // starting a message loop.
                code = (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--self-test" } });
            }
            finally
            {
                // Console.Out is restored even when Main throws, since it is shared by the whole
                // test run.
                Console.SetOut(console);
            }
            // RemoveEmptyEntries drops the empty piece after the final newline, so exactly seven
            // lines remain: six files in name order and the verdict.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(0, code);
            Assert.Equal(7, lines.Length);
            Assert.Equal(new[] { "boot_app0.bin", "bootloader.bin", "esptool.exe", "firmware.bin", "littlefs.bin", "partitions.bin" }, lines.Take(6).Select(l => l.Split(' ')[0]));
            // Each line is the name, two spaces, a decimal size followed by "bytes", two spaces,
            // then 64 lowercase hex digits.
            Assert.All(lines.Take(6), l => Assert.Matches(@"^\S+  \d+ bytes  [0-9a-f]{64}$", l));
            Assert.StartsWith("SELF-TEST PASSED", lines[6]);
        }

        [Fact]
        public void InstallWritesEachImageAtItsOffset()
        {
            // Snapshot of the work folders before the install, compared afterwards to show that
            // the install removes its own folder.
            string[] workFolders = Directory.GetDirectories(Path.GetTempPath(), "LANTETIA-Prima-Updater-*");
            string log = null, status = null;
            var captions = WithForm("OK", form =>
            {
                Install(form, SocatPort.Name);
                log = Get<TextBox>(form, "log").Text;
                status = Get<Label>(form, "status").Text;
            });

            // Exactly two boxes appear, in order: the confirmation, answered OK, and the success
            // notice.
            Assert.Equal(new[] { "Confirm complete factory flash", "Update complete" }, captions);
            Assert.Contains(" chip_id", log);
            Assert.Contains(" erase_flash", log);
            Assert.Contains(" write_flash ", log);
            Assert.Contains("SUCCESS:", log);
            Assert.Equal("Firmware " + ReleaseVersion + " installed successfully.", status);
            Assert.Equal(workFolders, Directory.GetDirectories(Path.GetTempPath(), "LANTETIA-Prima-Updater-*"));

            // The expected image starts as a blank 4 MB of 0xFF, like erase_flash; each embedded
            // image is then copied to its offset, for example the firmware at 0x10000, and every
            // other byte must stay 0xFF.
            byte[] expected = Enumerable.Repeat((byte)0xFF, 0x400000).ToArray();
            var images = new Dictionary<string, int> { { "Prima.Bootloader", 0x1000 }, { "Prima.Partitions", 0x8000 }, { "Prima.BootApp", 0xe000 }, { "Prima.Firmware", 0x10000 }, { "Prima.LittleFs", 0x290000 } };
            foreach (var image in images)
                using (Stream input = typeof(MainForm).Assembly.GetManifestResourceStream(image.Key))
                    input.Read(expected, image.Value, (int)input.Length);
            Assert.True(expected.SequenceEqual(File.ReadAllBytes(flash)), "flash differs from the images at their offsets");
        }

        [Fact]
        public void InstallStopsWhenThePortDoesNotAnswer()
        {
            string log = null;
            var captions = WithForm("OK", form =>
            {
                Get<ComboBox>(form, "ports").Items.Add(new PortChoice("/dev/ttyUSB-missing", "unplugged"));
                Install(form, "/dev/ttyUSB-missing");
                log = Get<TextBox>(form, "log").Text;
            });
            Assert.Contains("ERROR: The ESP32 did not respond.", log);
            Assert.DoesNotContain("erase_flash", log);
            Assert.Equal("Update failed", captions.Last());
            // No flash file shows that no command after the failed one ran.
            Assert.False(File.Exists(flash));
        }

        [Fact]
        public void CancelledConfirmationRunsNothing()
        {
            string log = null;
            var captions = WithForm("Cancel", form =>
            {
                Install(form, SocatPort.Name);
                log = Get<TextBox>(form, "log").Text;
            });
            // Cancelling leaves one box, an empty log and no flash file, so nothing was started.
            Assert.Equal(new[] { "Confirm complete factory flash" }, captions);
            Assert.Equal("", log);
            Assert.False(File.Exists(flash));
        }

        [Fact]
        public void ManualShipsUnderTheNameOpenManualLooksFor()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The PDF must be copied into the test output folder under this versioned name.
            Assert.True(File.Exists(Path.Combine(folder, "LANTETIA-Prima-Complete-Manual-" + ReleaseVersion + ".pdf")));
        }
    }
}
