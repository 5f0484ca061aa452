using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Connect, read, write, remote learning and disconnect, run from the windows over a pty, with
    /// the device stand-in on its other end.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Reads the controls on the UI thread through Do; index 7 holds the status label's text.
        /// </summary>
        private static object[] editors(App app)
        {
            object[] values = null;
            app.Do(delegate
            {
                Form1 w = app.Window;
                values = new object[] { w.numberEditors[0].Text, w.numberEditors[1].Text, w.numberEditors[3].Text,
                    w.maskEditors[0].Value, w.limitEditors[1].Value, w.configEditors[1].Value, w.languageEditor.Value,
                    w.toolStripStatusLabel2.Text };
            });
            return values;
        }

        [Fact]
        public void Connect_finds_the_device_and_reads_its_settings()
        {
            using (App app = new App())
            {
                app.StartPort(true);
                app.Connect();
                Assert.Equal("connected", app.DeviceSays("connected"));
                Assert.False(app.Window.Form2Open);
                Assert.Equal(new object[] { "112", "601234567", "", 15m, 1000m, 52m, 1m, "Połączony" }, editors(app));
            }
        }

        [Fact]
        public void Connect_with_nothing_answering_gives_up()
        {
            using (App app = new App())
            {
                app.StartPort(false);
                Form2 COMWindow = app.PressConnect();
                // Allows 40 seconds for the box that reports no device.
                Assert.StartsWith("Nie wykryto urządzenia.", app.Answer(40));
                Assert.Equal("Nie połączony", editors(app)[7]);
                Assert.False(COMWindow.COMcloseBlock);
                Assert.False(app.Window.closeBlock);
            }
        }

        [Fact]
        public void Write_stores_the_editors_in_the_device_and_the_next_read_shows_them()
        {
            using (App app = new App())
            {
                app.StartPort(true);
                app.Connect();
                Form1 w = app.Window;
                app.Do(delegate
                {
                    w.numberEditors[1].Text = "";
                    w.numberEditors[3].Text = "603111222";
                    w.maskEditors[0].Value = 129;
                    // 513 is 0x0201 and goes out high byte first; the limits left untouched keep
                    // the read's 100, 30000 and 65535.
                    w.limitEditors[1].Value = 513;
                    w.configEditors[1].Value = 200;
                    w.languageEditor.Value = 2;
                });
                app.Click(delegate { w.button12.PerformClick(); });
                Assert.Equal("Transmisja OK.", app.Answer());
                Assert.Equal("stored numbers: 112||602345678|603111222||*101#", app.DeviceSays("stored numbers"));
                Assert.Equal("stored masks: 129 3 255 0", app.DeviceSays("stored masks"));
                Assert.Equal("stored limits: 100 513 30000 65535", app.DeviceSays("stored limits"));
                Assert.Equal("stored config: 18 200, language: 2", app.DeviceSays("stored config"));

                // Blanked so that the read below has to put 603111222 back.
                app.Do(delegate { w.numberEditors[3].Text = ""; });
                app.Click(delegate { w.button18.PerformClick(); });
                Assert.Equal("Odczytano dane z ukladu", app.Answer());
                Assert.Equal(new object[] { "112", "", "603111222", 129m, 513m, 200m, 2m, "Połączony" }, editors(app));

                // The device goes quiet after the first field: the write waits for the next
                // acknowledgement, gives up and says so.
                app.Click(delegate { w.button12.PerformClick(); });
                app.DeviceSays("received field 1");
                app.StopDevice();
                Assert.StartsWith("Nie wykryto urządzenia.", app.Answer());
            }
        }

        [Fact]
        public void Remote_learning_starts_in_the_chosen_slot()
        {
            using (App app = new App())
            {
                app.StartPort(true);
                app.Connect();
                app.Do(delegate { app.Window.pilotSlot.Value = 7; });
                app.Click(delegate { app.Window.buttonPilot.PerformClick(); });
                Assert.Equal("learning remote in slot 7", app.DeviceSays("learning"));
            }
        }

        [Fact]
        public void Disconnect_leaves_the_device_ready_to_connect_again()
        {
            using (App app = new App())
            {
                app.StartPort(true);
                app.Connect();
                app.Click(delegate { app.Window.buttonDisconnect.PerformClick(); });
                Assert.StartsWith("Rozłączenie z ukladem przebiegło poprawnie.", app.Answer());
                Assert.Equal("disconnected", app.DeviceSays("disconnected"));
                Assert.Equal("Nie połączony", editors(app)[7]);
                app.Connect();
                Assert.Equal("Połączony", editors(app)[7]);
            }
        }
    }
}
