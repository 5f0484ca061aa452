/*
 * Drives the main window and its settings store through an App fixture with no device attached,
 * each test opening its own App and disposing of it at the end. The first test fills the receive
 * buffer by hand, parses it and checks both the store's fields and the window's editors. The
 * second checks that a refused write still copies the editors into the store. The third opens the
 * COM window and checks its open flag and the message for a port that cannot be opened.
 */
using System;
using System.Text;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The windows and the settings store without a device.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void The_image_read_reaches_the_fields_and_the_editors()
        {
            using (App app = new App())
            {
                ConfDataStorage config = app.Window.Config;
                byte[] image = config.receive_buffer;
                // Numbers sit in 16-byte slots from offset 0, so the untouched slots from 16 to 79
                // are expected to give the four empty middle numbers.
                Encoding.ASCII.GetBytes("112").CopyTo(image, 0);
                // A number that fills its 16 bytes runs into the masks with no zero after it.
                Encoding.ASCII.GetBytes("0123456789012345").CopyTo(image, 80);
                // From offset 96 come four masks, then four limits read high byte first (0x12,
                // 0x34 gives 0x1234), then two config bytes, the language at 110 and page0[0] at
                // 111.
                byte[] settings = { 1, 2, 3, 0xA5, 0x12, 0x34, 0, 0, 0, 0, 0xFF, 0xFE, 6, 7, 2, 9 };
                settings.CopyTo(image, 96);
                // The last byte of page2 is expected here, which matches 512-byte pages laid end
                // to end from 111: 111 + 2 × 512 + 511 = 1646.
                image[1646] = 4;

                // The worker thread calls it, off the window's thread.
                config.parseDataToForm("");

                Assert.Equal(new[] { "112", "", "", "", "", "0123456789012345" },
                    new[] { config.nr_centrum, config.nr_1, config.nr_2, config.nr_3, config.nr_4, config.nr_BadanieStanuKonta });
                Assert.Equal(new byte[] { 1, 2, 3, 0xA5 }, config.maski_do_wyslania);
                Assert.Equal(new ushort[] { 0x1234, 0, 0, 0xFFFE }, config.limits_do_wyslania);
                Assert.Equal(new byte[] { 6, 7 }, config.bajty_configu_do_wyslania);
                Assert.Equal(2, config.jezyk_do_wyslania[0]);
                Assert.Equal(9, config.page0[0]);
                Assert.Equal(4, config.page2[511]);
                // The delegate fills shown, and the check runs only after app.Do returns.
                object[] shown = null;
                app.Do(delegate
                {
                    Form1 w = app.Window;
                    shown = new object[] { w.numberEditors[0].Text, w.numberEditors[5].Text, w.maskEditors[3].Value,
                        w.limitEditors[3].Value, w.configEditors[1].Value, w.languageEditor.Value };
                });
                // The editors hold decimals, so mask 0xA5 shows as 165 and limit 0xFFFE as 65534.
                Assert.Equal(new object[] { "112", "0123456789012345", 165m, 65534m, 7m, 2m }, shown);
            }
        }

        [Fact]
        public void Each_button_refuses_while_not_connected_and_the_write_takes_the_editors_first()
        {
            using (App app = new App())
            {
                Form1 w = app.Window;
                app.Do(delegate
                {
                    w.numberEditors[2].Text = "600700800";
                    w.maskEditors[2].Value = 200;
                    w.limitEditors[1].Value = 40000;
                    w.configEditors[0].Value = 5;
                    w.languageEditor.Value = 3;
                });
                // Though the write is refused, the store must already hold the values set above;
                // 40000 fits a 16-bit limit.
                app.Click(delegate { w.button12.PerformClick(); });
                Assert.Contains("nie jest połączona", app.Answer());
                Assert.Equal("600700800", w.Config.nr_2);
                Assert.Equal(200, w.Config.maski_do_wyslania[2]);
                Assert.Equal(40000, w.Config.limits_do_wyslania[1]);
                Assert.Equal(5, w.Config.bajty_configu_do_wyslania[0]);
                Assert.Equal(3, w.Config.jezyk_do_wyslania[0]);

                app.Click(delegate { w.button18.PerformClick(); });
                Assert.Contains("nie jest połączona", app.Answer());
                app.Click(delegate { w.buttonPilot.PerformClick(); });
                Assert.Contains("nie jest połączona", app.Answer());
                // Disconnect answers with its own message and must leave closeBlock unset.
                app.Click(delegate { w.buttonDisconnect.PerformClick(); });
                Assert.Equal("Nie można teraz przerwać połączenia", app.Answer());
                Assert.False(w.closeBlock);
            }
        }

        [Fact]
        public void The_menu_item_and_the_toolbar_button_open_the_COM_window_which_tells_a_port_it_cannot_open()
        {
            using (App app = new App())
            {
                Form1 w = app.Window;
                app.Click(delegate { w.polaczZUklademToolStripMenuItem.PerformClick(); });
                Form2 COMWindow = app.COMWindow();
                Assert.True(w.Form2Open);
                // The form is closed through Invoke on its own thread, and closing it must clear
                // Form2Open.
                COMWindow.Invoke((MethodInvoker)delegate { COMWindow.Close(); });
                Assert.False(w.Form2Open);

                COMWindow = app.PressConnect();
                Assert.True(w.Form2Open);
                // The message must name the fixture's port, and the failed open must leave
                // COMcloseBlock unset.
                Assert.StartsWith("Nie można otworzyć portu " + app.Port, app.Answer());
                Assert.False(COMWindow.COMcloseBlock);
            }
        }
    }
}
