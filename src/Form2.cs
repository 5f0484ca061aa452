/*
 * Lets the user pick a serial port, opens it through MainThread and, only when that succeeds,
 * starts waiting for the device; a failure shows a message and leaves the window open for another
 * try. The status strip starts as a copy of the main window's label, and progressBar1 and
 * toolStripProgressBar1 are the same bar. Closing is refused while COMcloseBlock is set, and a
 * finished close lets the main window open a new one.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace WindowsApplication1
{
    /// <summary>
    /// The COM window: picks the serial port, opens it and starts MainThread's connect handshake.
    /// </summary>
    public class Form2 : Form
    {
        /// <summary>
        /// Set by MainThread while it waits for the device; the window then refuses to close.
        /// </summary>
        public bool COMcloseBlock = false;
        public Button button1;
        /// <summary>
        /// The progress bar control hosted by toolStripProgressBar1.
        /// </summary>
        public ProgressBar progressBar1;
        public StatusStrip statusStrip1;
        public ToolStripStatusLabel toolStripStatusLabel2;
        public ToolStripProgressBar toolStripProgressBar1;
        public ComboBox comboBox1;
        private Form1 MainWindow;

        public Form2(Form1 mainWindow)
        {
            MainWindow = mainWindow;
            Text = "Połączenie z układem";
            ClientSize = new Size(300, 110);

            Label caption = new Label();
            caption.Text = "Port COM";
            caption.Location = new Point(10, 13);
            comboBox1 = new ComboBox();
            comboBox1.Location = new Point(110, 10);
            comboBox1.Items.AddRange(SerialPort.GetPortNames());
            // With no ports found nothing is selected, and the typed text is used as the port
            // name, as the tests do with a pty path.
            if (comboBox1.Items.Count > 0) comboBox1.SelectedIndex = 0;

            button1 = new Button();
            button1.Text = "Połącz";
            button1.Location = new Point(110, 45);
            button1.Click += new EventHandler(button1_Click);

            // Copied once here, so later changes to the main window's label don't show in this
            // one.
            toolStripStatusLabel2 = new ToolStripStatusLabel(mainWindow.toolStripStatusLabel2.Text);
            toolStripStatusLabel2.ForeColor = mainWindow.toolStripStatusLabel2.ForeColor;
            toolStripProgressBar1 = new ToolStripProgressBar();
            progressBar1 = toolStripProgressBar1.ProgressBar;
            statusStrip1 = new StatusStrip();
            statusStrip1.Items.Add(toolStripStatusLabel2);
            statusStrip1.Items.Add(toolStripProgressBar1);

            Controls.Add(caption);
            Controls.Add(comboBox1);
            Controls.Add(button1);
            Controls.Add(statusStrip1);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                MainWindow.mainThread.openPort(comboBox1.Text);
            }
            catch (Exception ex)
            {
                TopMostMessageBox.Show("Nie można otworzyć portu " + comboBox1.Text + ": " + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Stops here so that waitNowForConnection never runs for a port that did not open.
                return;
            }
            MainWindow.mainThread.waitNowForConnection();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (COMcloseBlock)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Runs however the window closed, so openCOMWindow can make a new one.
            MainWindow.Form2Open = false;
            base.OnFormClosed(e);
        }
    }
}
