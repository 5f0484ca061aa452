/*
 * Builds the main window, whose editors hold what a write sends and show what a read gets, and
 * wires its buttons to the MainThread worker. Zapisz first copies the editors into Config with
 * getDataFromForm and only then starts the send, so the write carries what is on screen. Odczytaj
 * only starts the read, and ConfDataStorage then puts the result back into the editors. The menu
 * item and the toolbar button both open the COM window, at most one at a time through Form2Open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsApplication1
{
    /// <summary>
    /// The main window: the editors for what the write sends, the buttons that start MainThread's
    /// work, and the status strip that MainThread updates.
    /// </summary>
    public class Form1 : Form
    {
        public ConfDataStorage Config;
        /// <summary>
        /// Set by MainThread while a connection or transfer is in progress; the window then
        /// refuses to close.
        /// </summary>
        public bool closeBlock = false;
        /// <summary>
        /// True from the moment a COM window is opened until Form2.OnFormClosed clears it; while it
        /// is set, openCOMWindow does nothing.
        /// </summary>
        public bool Form2Open = false;
        public MainThread mainThread;

        public MenuStrip menuStrip1;
        public ToolStripMenuItem polaczZUklademToolStripMenuItem;
        public ToolStrip toolStrip1;
        public ToolStripButton toolStripButton1;
        public StatusStrip statusStrip1;
        public ToolStripStatusLabel toolStripStatusLabel2;
        public ToolStripProgressBar toolStripProgressBar1;
        public Button button12;
        public Button button18;
        public Button buttonDisconnect;
        public Button buttonPilot;
        public NumericUpDown pilotSlot;

        // Editors, in the order the write sends them.
        public TextBox[] numberEditors = new TextBox[6];
        public NumericUpDown[] maskEditors = new NumericUpDown[4];
        public NumericUpDown[] limitEditors = new NumericUpDown[4];
        public NumericUpDown[] configEditors = new NumericUpDown[2];
        public NumericUpDown languageEditor;

        public Form1()
        {
            InitializeComponent();
            Config = new ConfDataStorage(this);
        }

        /// <summary>
        /// Editor ranges match the fields they fill: 16 characters per number, 255 for the mask,
        /// config and language bytes and 65535 for the limits, so the casts in getDataFromForm
        /// cannot overflow. Rows step 28 pixels, so the sixth number sits at y 200.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Konfiguracja układu";
            ClientSize = new Size(520, 400);

            polaczZUklademToolStripMenuItem = new ToolStripMenuItem("Połącz z układem");
            polaczZUklademToolStripMenuItem.Click += new EventHandler(openCOMWindow);
            menuStrip1 = new MenuStrip();
            menuStrip1.Items.Add(polaczZUklademToolStripMenuItem);

            toolStripButton1 = new ToolStripButton("Połącz");
            toolStripButton1.Click += new EventHandler(openCOMWindow);
            toolStrip1 = new ToolStrip();
            toolStrip1.Items.Add(toolStripButton1);

            toolStripStatusLabel2 = new ToolStripStatusLabel("Nie połączony");
            toolStripStatusLabel2.ForeColor = Color.Red;
            toolStripProgressBar1 = new ToolStripProgressBar();
            statusStrip1 = new StatusStrip();
            statusStrip1.Items.Add(toolStripStatusLabel2);
            statusStrip1.Items.Add(toolStripProgressBar1);

            string[] numberLabels = { "Nr centrum", "Nr 1", "Nr 2", "Nr 3", "Nr 4", "Nr stanu konta" };
            for (int i = 0; i < 6; i++)
            {
                numberEditors[i] = new TextBox();
                numberEditors[i].MaxLength = 16;
                addEditor(numberEditors[i], numberLabels[i], 10, 60 + i * 28);
            }
            for (int i = 0; i < 4; i++)
            {
                maskEditors[i] = addNumber(255, "Maska " + (i + 1), 270, 60 + i * 28);
                limitEditors[i] = addNumber(65535, "Limit " + (i + 1), 270, 172 + i * 28);
            }
            for (int i = 0; i < 2; i++)
            {
                configEditors[i] = addNumber(255, "Konfig. " + (i + 1), 10, 232 + i * 28);
            }
            languageEditor = addNumber(255, "Język", 10, 288);

            button18 = addButton("Odczytaj", 10, 330);
            button18.Click += delegate { mainThread.startReceivingData(); };
            button12 = addButton("Zapisz", 95, 330);
            button12.Click += delegate
            {
                Config.getDataFromForm();
                mainThread.startSendingDataToSystem();
            };
            buttonDisconnect = addButton("Rozłącz", 180, 330);
            buttonDisconnect.Click += delegate { mainThread.breakConnectionWithSystem(); };
            pilotSlot = addNumber(9, "Pilot nr", 270, 290);
            pilotSlot.Minimum = 1;
            buttonPilot = addButton("Programuj pilota", 370, 318);
            buttonPilot.Width = 130;
            buttonPilot.Click += delegate { mainThread.startPilotProg((int)pilotSlot.Value); };

            Controls.Add(statusStrip1);
            Controls.Add(toolStrip1);
            Controls.Add(menuStrip1);
            MainMenuStrip = menuStrip1;
        }

        private void addEditor(Control editor, string label, int x, int y)
        {
            Label caption = new Label();
            caption.Text = label;
            caption.Location = new Point(x, y + 3);
            caption.Width = 95;
            editor.Location = new Point(x + 100, y);
            editor.Width = 130;
            Controls.Add(caption);
            Controls.Add(editor);
        }

        private NumericUpDown addNumber(int maximum, string label, int x, int y)
        {
            NumericUpDown editor = new NumericUpDown();
            editor.Maximum = maximum;
            addEditor(editor, label, x, y);
            return editor;
        }

        private Button addButton(string text, int x, int y)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = new Point(x, y);
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The worker loop invokes on this window, so it starts only once the handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The check keeps a single MainThread if the handle is created again.
            if (mainThread == null)
            {
                mainThread = new MainThread(this);
            }
        }

        private void openCOMWindow(object sender, EventArgs e)
        {
            if (Form2Open) return;
            Form2 COMWindow = new Form2(this);
            mainThread.setCOMWindowHandler(COMWindow);
            Form2Open = true;
            // Making this window the owner is how the tests find the COM window.
            COMWindow.Show(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (closeBlock)
            {
                // Returning here also skips stopping the worker and closing the port.
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
            mainThread.stopThread();
            mainThread.closePort();
        }
    }
}
