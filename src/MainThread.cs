/*
 * Runs a background loop that drives a serial-port session with an external device. The session
 * has three phases: a connect handshake, a field-by-field upload of configuration values with a
 * one-byte checksum, and a bulk download of 1686 bytes into Config.receive_buffer. The public
 * methods start a phase by setting flags and writing a command to the port. The loop, started by
 * the constructor, polls those flags every 100 ms and does the waiting, acknowledgements and
 * timeouts. The DataReceived handler incomingData stores the latest byte in connectionByte or,
 * during a read, copies 281-byte blocks into the buffer. The loop and the handler share these
 * fields without locking. Control changes go through small helpers that re-invoke themselves on
 * the window's thread.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using System.Drawing;



namespace WindowsApplication1
{
    /// <summary>
    /// One instance serves one main window. Its worker thread starts in the constructor and keeps
    /// looping until stopThread clears threadCond.
    /// </summary>
    public class MainThread
    {
        /// <summary>
        /// Delegate types that the UI helpers below use to call themselves again on the window's
        /// thread through Control.Invoke.
        /// </summary>
        delegate void AlwaysOnTopDelegate(bool val);
        delegate void IntParameterDelegate(int value);
        delegate void ButtonBlinkDelegate(bool val);
        delegate void ButtonEnableDelegate(bool val);
        delegate void StringParameterDelegate(string value);
        delegate void SetTextCallback(string text);
        delegate void NoParamDelegate();

        /// <summary>
        /// Milliseconds slept before writing the two-byte header of upload fields 1 to 10. Fields
        /// 11 to 14 sleep 500 ms instead.
        /// </summary>
        const int shortHeaderWait = 50;
             
        /// <summary>
        /// Set by the constructor. The worker thread uses it from its first pass, in the blink
        /// step.
        /// </summary>
        private Form1 MainWindow;
        /// <summary>
        /// Set only by setCOMWindowHandler. waitNowForConnection, the connect branches of run and
        /// changeButton12Enable dereference it, so it must be set before a connection is started.
        /// </summary>
        private Form2 COMWindow;
        private char[] inputData;
        private byte[] binaryInputData;
        private int inputData_ind;       

        private Thread runningThread;

        /// <summary>
        /// Created by openPort. Every path that writes to it, reads from it or closes it expects
        /// openPort to have run first.
        /// </summary>
        private SerialPort rs232;
        /// <summary>
        /// Loop condition of run. stopThread clears it, and run checks it at the top of each pass
        /// and before the blink step.
        /// </summary>
        private bool threadCond;
        /// <summary>
        /// Set by waitNowForConnection. While true, run counts passes and waits for CONNECTION_BYTE
        /// from the device.
        /// </summary>
        private bool waitForConnection = false;
        /// <summary>
        /// Counts 100 ms passes of the connect wait. At 200, about 20 s, the wait is abandoned.
        /// </summary>
        private int waitForConnectionCounter = 0;
        /// <summary>
        /// Latest byte from the device. incomingData writes it, and the upload wait in run also
        /// writes it directly. run compares it with 0x0A, 0x62 or 0x61 depending on the phase.
        /// </summary>
        private byte connectionByte = 0x00;

        
        /// <summary>
        /// 0 means not connected and 1 means the device answered the handshake with 0x62. Pilot
        /// commands, upload, download and disconnect act only when it is 1.
        /// </summary>
        public byte connectionStatus = 0x00;  
        /// <summary>
        /// The byte the device must send during the connect wait. The program then replies "a" and
        /// waits for 0x62.
        /// </summary>
        private byte CONNECTION_BYTE = 0x0A;
        public bool sendingData = false;
        /// <summary>
        /// Index of the upload field being sent, from 1 to 14. It becomes 15 once the checksum has
        /// gone out and the final acknowledgement is awaited. It is set to 0 when the connection is
        /// dropped, so that no field block matches.
        /// </summary>
        private int dataFieldNum;
        /// <summary>
        /// Set after a header is written, or after the checksum is written. The next pass of run
        /// then blocks until the device sends 0x61 or the wait times out.
        /// </summary>
        private bool waitForACK = false;
        private bool waitForConnectionACK = false;
        private int connectionACKTimeOut = 0;
        /// <summary>
        /// Upload step within a field. 1 means the header is written next, and 2 means the payload
        /// is written next. The acknowledgement wait switches it from 1 to 2.
        /// </summary>
        private int senderState = 0;
        private int timeOutCounter;
        /// <summary>
        /// One-element array holding the running byte sum of all upload payloads. updateCRC adds to
        /// it in place, and field 14 sends it.
        /// </summary>
        public byte[] HomeCRC; 
        /// <summary>
        /// Passed to parseDataToForm when a read completes, and reset to "" after a read or a read
        /// timeout.
        /// </summary>
        private string recString = "";
        public bool receivingData = false;
        /// <summary>
        /// Counts received bytes. incomingData advances it in 281-byte blocks, and the read counts
        /// as complete at 1686, which is six blocks.
        /// </summary>
        private int receivingDataCounter;
        /// <summary>
        /// Counts 100 ms passes during a read. Above 120, about 12 s, with fewer than 1686 bytes
        /// received, the read is aborted.
        /// </summary>
        private int receivingDataTimeOut=0;
        /// <summary>
        /// 0 or 1. Toggled every 10 passes (Button_Blink_Counter), so the connect button flashes
        /// about once per second while not connected.
        /// </summary>
        private int Button_blink_state = 0;
        private int Button_Blink_Counter = 0;
        
        /// <summary>
        /// When called from a thread other than the window's, wraps itself in a delegate and calls
        /// Invoke, which runs it on the window thread and waits for it. On the window thread it
        /// sets TopMost directly.
        /// </summary>
        private void alwaysOnTop(bool val)
        {
            if (MainWindow.InvokeRequired)
            {
                AlwaysOnTopDelegate d = new AlwaysOnTopDelegate(alwaysOnTop);
                MainWindow.Invoke(d, new object[] {val});
                return;          
            }

            MainWindow.TopMost = val;
        }

        /// <summary>
        /// Same self-invoke pattern, but it returns early if the window is disposing or disposed
        /// and ignores any exception from Invoke. The worker thread keeps looping while the main
        /// window shuts down. True paints the menu item and toolbar button red; false restores
        /// black text and a transparent background.
        /// </summary>
        private void changeBlink(bool val)
        {
            if (MainWindow.toolStrip1.InvokeRequired)
            {
                ButtonBlinkDelegate d = new ButtonBlinkDelegate(changeBlink);
                if (MainWindow.Disposing) { return; }
                if (MainWindow.IsDisposed) { return; }

                try
                { 
                MainWindow.Invoke(d, new object[] { val });
                }
                catch
                {

                }
                return;
            }
              if (val)
                {
                  
                    MainWindow.polaczZUklademToolStripMenuItem.ForeColor = Color.Red;
                    MainWindow.toolStripButton1.BackColor = Color.Red;
                }
                else
                {
                   
                    MainWindow.polaczZUklademToolStripMenuItem.ForeColor = Color.Black;
                    MainWindow.toolStripButton1.BackColor = Color.Transparent;
                }

                
        }

        /// <summary>
        /// Enables or disables button12 and button18 on the main window and button1 on the COM
        /// window together. It is false while a phase is running, and true again at each success,
        /// timeout or abort.
        /// </summary>
        private void changeButton12Enable(bool val)
        {
            if (MainWindow.button12.InvokeRequired)
            {
                ButtonEnableDelegate d = new ButtonEnableDelegate(changeButton12Enable);
                MainWindow.Invoke(d, new object[] { val });
                return;
            }
            MainWindow.button12.Enabled = val;

            MainWindow.button18.Enabled = val;

            COMWindow.button1.Enabled = val;
        }

        /// <summary>
        /// Returns at once when MainWindow.Form2Open is false, so nothing is invoked on a COM
        /// window that is not open. During the connect wait the value is waitForConnectionCounter /
        /// 2, which rises from 0 to 99.
        /// </summary>
        private void UpdateProgressBar(int value)
        {
            if (!MainWindow.Form2Open) return;
            if (COMWindow.progressBar1.InvokeRequired)
            {
                IntParameterDelegate d = new IntParameterDelegate(UpdateProgressBar);
                COMWindow.Invoke(d, new object[] { value });
                return;
            }


            COMWindow.toolStripProgressBar1.Value = value;
        }

        /// <summary>
        /// Sets the main window's progress bar on its thread. The upload passes fixed steps from 5
        /// to 100. The download passes the share of 1686 bytes received.
        /// </summary>
        private void UpdateMainWindowProgressBar(int value)
        {
            if (MainWindow.statusStrip1.InvokeRequired)
            {
                IntParameterDelegate d = new IntParameterDelegate(UpdateMainWindowProgressBar);
                MainWindow.Invoke(d, new object[] { value });
                return;
            }
            MainWindow.toolStripProgressBar1.Value = value;
        }

        /// <summary>
        /// Does nothing unless the COM window is open. Otherwise it shows the text on that window's
        /// thread.
        /// </summary>
        private void UpdateCOMWindowStatus(string val)
        {
            if (!MainWindow.Form2Open) return;
            if (COMWindow.InvokeRequired)
            {
                StringParameterDelegate d = new StringParameterDelegate(UpdateCOMWindowStatus);
                COMWindow.Invoke(d, new object[] { val });
                return;
            }


            COMWindow.toolStripStatusLabel2.Text = val;

            // The colour depends only on the first character: "Nie połączony" starts with 'N' and
            // turns red, "Połączony" turns green. An empty string would throw here, because val[0]
            // does not exist.
            if (val[0] == 'N')
            {
                COMWindow.toolStripStatusLabel2.ForeColor = Color.Red;
            }
            else
            {
                COMWindow.toolStripStatusLabel2.ForeColor = Color.Green;
            }         
        }

        /// <summary>
        /// Same as UpdateCOMWindowStatus for the main window, without the open check. "Zapis" and
        /// "Odczyt" also start with a letter other than 'N', so they show green.
        /// </summary>
        private void UpdateMainWindowStatus(string val)
        {
            if (MainWindow.InvokeRequired)
            {
                StringParameterDelegate d = new StringParameterDelegate(UpdateMainWindowStatus);
                MainWindow.Invoke(d, new object[] { val });
                return;
            }
            MainWindow.toolStripStatusLabel2.Text = val;

            if (val[0] == 'N')
            {
                MainWindow.toolStripStatusLabel2.ForeColor = Color.Red;
            }
            else
            {
                MainWindow.toolStripStatusLabel2.ForeColor = Color.Green;
            }         
        }

        /// <summary>
        /// Closes the COM window on the UI thread, re-invoking itself through MainWindow when
        /// needed. It is called once the handshake succeeds.
        /// </summary>
        private void CloseCOMWindow()
        {
            if (COMWindow.InvokeRequired)
            {
                NoParamDelegate d = new NoParamDelegate(CloseCOMWindow);
                MainWindow.Invoke(d, new object[] { });
                return;
            }   
            COMWindow.Close();
        }

        /// <summary>
        /// Allocates buffers and resets every flag before the thread starts. The thread is started
        /// last, so run never sees uninitialised fields or a null MainWindow.
        /// </summary>
        public MainThread(Form1 mainWindow)
        {                         
            inputData = new char[2048];
            binaryInputData = new byte[2048];       
            inputData_ind = 0;

            dataFieldNum = 1;


            MainWindow = mainWindow;
            waitForConnectionACK = false;
            connectionACKTimeOut = 0;

            waitForConnection = false;
            waitForConnectionCounter = 0;
            connectionByte = 0x00;


            connectionStatus = 0x00;
            // A single-element array, so that updateCRC and field 14 share one mutable byte.
            HomeCRC = new byte[1];
            HomeCRC[0] = 0x00;
            receivingData = false;
            receivingDataTimeOut = 0;

            threadCond = true;
            // A foreground thread by default, so it keeps the process alive until stopThread lets
            // run return.
            runningThread = new Thread(run);
            runningThread.Start();
        }
        /// <summary>
        /// Must be called before waitNowForConnection or any phase that touches the COM window.
        /// </summary>
        public void setCOMWindowHandler(Form2 comWindow)
        {
            COMWindow = comWindow;
        }

        /// <summary>
        /// Each pass sleeps 100 ms, then in order handles the connect wait, the connect
        /// acknowledgement, the blink, one upload step and the download progress. The
        /// acknowledgement and upload waits block inside the pass, so the later steps are delayed
        /// until they finish.
        /// </summary>
        public void run()
        {
            while (threadCond == true)
            {           
                Thread.Sleep(100);

                if (waitForConnection == true)
                {
                    waitForConnectionCounter++;
                    // Below 200 passes the wait continues. At pass 100, for example, the COM
                    // progress bar shows 50.
                    if (waitForConnectionCounter < 200)
                    {
                        UpdateProgressBar(waitForConnectionCounter / 2);

                        // The reply is sent once. waitForConnectionACK becomes true right after,
                        // so later passes skip it even though connectionByte is still 0x0A.
                        if ((connectionByte == CONNECTION_BYTE) && (waitForConnectionACK != true)) 
                        {
                            
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] replyBytes = characEncoder.GetBytes("a");

                         
                            // Writes the single ASCII byte through BaseStream and flushes it,
                            // rather than through SerialPort.Write.
                            rs232.BaseStream.Write(replyBytes, 0, 1);
                            rs232.BaseStream.Flush();
                            waitForConnectionACK = true;
                            connectionACKTimeOut = 0;
                        }
                    }
                    else
                    {
                        // About 20 s without CONNECTION_BYTE. Window closing is unblocked, the
                        // buttons are enabled again, a message is shown, the wait state and status
                        // labels are reset, and the port is closed.
                        COMWindow.COMcloseBlock = false;
                        MainWindow.closeBlock = false;
                        changeButton12Enable(true);
                        TopMostMessageBox.Show("Nie wykryto urządzenia. Powtórz procedurę podłączenia.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        UpdateProgressBar(0);
                        waitForConnectionCounter = 0;
                        waitForConnection = false;
                        connectionByte = 0x00;
                        UpdateCOMWindowStatus("Nie połączony");
                        UpdateMainWindowStatus("Nie połączony");
                        rs232.Close();
                    }
                }

                // Entered in the pass right after "a" is sent. The counter is incremented here
                // once, before the blocking loop.
                if (waitForConnectionACK == true)
                {
                    connectionACKTimeOut++;
                    // Blocks the loop, polling every 100 ms, until incomingData stores 0x62 or
                    // the counter passes 90, which is about 9 s. The blink and transfer steps do
                    // not run during this wait.
                    while (connectionByte != 0x62)
                    {
                        connectionACKTimeOut++;
                        Thread.Sleep(100);

                        // Over 90 means roughly 9 s of polling. The timeout clears the handshake
                        // flags and connectionByte, closes the port and leaves the loop.
                        if (connectionACKTimeOut > 90)
                        {
                            COMWindow.COMcloseBlock = false;
                            MainWindow.closeBlock = false;
                            changeButton12Enable(true);
                            TopMostMessageBox.Show("Nie wykryto urządzenia. Powtórz procedurę podłączenia.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            UpdateProgressBar(0);                           
                            waitForConnection = false;
                            waitForConnectionCounter = 0;
                            connectionByte = 0x00;
                            UpdateCOMWindowStatus("Nie połączony");
                            UpdateMainWindowStatus("Nie połączony");
                            rs232.Close();
                            waitForConnectionACK = false;
                            waitForConnection = false;
                            break;
                        }
                    }
                    
                    // After a timeout break connectionByte has been reset to 0, so this branch
                    // runs only when 0x62 actually arrived.
                    if (connectionByte == 0x62)
                    {
                        COMWindow.COMcloseBlock = false;
                        MainWindow.closeBlock = false;
                        changeButton12Enable(true);
                        TopMostMessageBox.Show("Wykryto urzadzenie.", "Sukces", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        UpdateProgressBar(0);
                        waitForConnection = false;
                        UpdateCOMWindowStatus("Połączony");
                        UpdateMainWindowStatus("Połączony");
                        CloseCOMWindow();
                        waitForConnectionACK = false;
                        // From here on, pilot commands, upload, download and disconnect are
                        // accepted.
                        connectionStatus = 1;
                        try
                        {
                            Thread.Sleep(100);
                            // A download starts on its own right after connecting, unless a
                            // transfer is already running. Any exception while starting it runs
                            // rs232CleanUpAll and shows an error box.
                            if ((receivingData != true) && (sendingData != true))
                            {
                                startReceivingData();
                            }
                        }
                        catch
                        {
                            rs232CleanUpAll();
                            MessageBox.Show("Wystąpił błąd związany z portem rs232.", "Błąd!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }                        
                    }

                }

                // The blink runs only while not connected and not stopping. With the counter reset
                // at 10, the state flips once every 10 passes.
                if ((connectionStatus == 0x00) && (threadCond == true))
                {
                    Button_Blink_Counter++;
                    if (Button_Blink_Counter >= 10)
                    {
                        if (Button_blink_state == 0)
                        {
                            changeBlink(true);
                            Button_blink_state = 1;
                        }
                        else
                        {
                            changeBlink(false);
                            Button_blink_state = 0;
                        }
                        Button_Blink_Counter = 0;
                    }
                }
                else
                {
                    // While connected, every pass forces the normal colours, so the button cannot
                    // stay red after a toggle.
                    changeBlink(false);
                }

                //WYSYLANIE DANYCH
                if (sendingData == true)
                {              
                    // Polls every 100 ms until the device answers this field with 0x61 or 40 tries
                    // pass. ReadByte runs only when a byte is waiting, since no read timeout is set
                    // in openPort and it would wait for ever.
                    if (waitForACK == true)
                    {           
                                            
                        // connectionByte is cleared first so that an earlier 0x61 does not count
                        // as this acknowledgement. Each poll adds 100 ms, so 40 tries is about 4
                        // s.
                        timeOutCounter = 0;
                        connectionByte = 0x00;
                        while (connectionByte != 0x61)
                        {
                            if (rs232.BytesToRead > 0) connectionByte = (byte)rs232.ReadByte();
                            timeOutCounter++;
                            Thread.Sleep(100);

                            
                            if (timeOutCounter >= 40)
                            {
                                // dataFieldNum 15 means only the checksum acknowledgement was
                                // missing, so a transmission-error message is shown. Otherwise the
                                // device is reported as not detected.
                                if (dataFieldNum != 15)
                                {
                                    MainWindow.closeBlock = false;
                                    TopMostMessageBox.Show("Nie wykryto urządzenia. Przerywam połączenie. Powtórz procedurę podłączenia.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                                else
                                {
                                    MainWindow.closeBlock = false;
                                    TopMostMessageBox.Show("Błąd transmisji. Przerywam polaczenie. Powtórz procedurę podłączenia.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                                MainWindow.closeBlock = false;
                                changeButton12Enable(true);
                                UpdateProgressBar(0);                                                              
                                waitForConnection = false;                                
                                UpdateCOMWindowStatus("Nie połączony");
                                UpdateMainWindowStatus("Nie połączony");
                                UpdateMainWindowProgressBar(0);
                                sendingData = false;
                                // Zeroing the field index makes every field block below miss. The
                                // pass then ends without writing to the port that was just closed.
                                dataFieldNum = 0;
                                connectionStatus = 0;
                                rs232.Close();
                                break;
                            }          
                        }

                        // After an acknowledgement senderState becomes 2. The block for the
                        // current dataFieldNum below then writes its payload in this same pass.
                        waitForACK = false;
                        senderState = 2;
                        // Field 15 has no block below. The upload ends here, but only when the
                        // checksum was acknowledged with 0x61.
                        if (dataFieldNum == 15)
                        {
                            if (connectionByte == 0x61)
                            {
                                changeButton12Enable(true);
                                MainWindow.closeBlock = false;
                                UpdateMainWindowStatus("Połączony");
                                UpdateMainWindowProgressBar(0);
                                TopMostMessageBox.Show("Transmisja OK.", "Sukcess", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                // Reattaches the handler that startSendingDataToSystem removed, so
                                // later bytes reach incomingData again.
                                rs232.DataReceived += new SerialDataReceivedEventHandler(incomingData);
                                connectionByte = 0x00;
                                sendingData = false; 
                            }
                        }


                    }

                    // Field blocks are tested in ascending order within one pass. A block that
                    // writes its payload and increments dataFieldNum lets the next block write its
                    // header in the same pass, after shortHeaderWait. The next pass then waits for
                    // 0x61 before that field's payload. The very first header, for field 1, goes
                    // out on the first pass after "z".
                    if (dataFieldNum == 1)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] numberBytes = characEncoder.GetBytes(MainWindow.Config.nr_centrum);
                            // The header is 0x0A followed by the payload length. The second byte
                            // is overwritten in both branches below.
                            byte[] dataToSend = { 0x0A, 0x0B };
                            // An empty string is announced as 11 bytes, because 11 zero bytes are
                            // sent in its place.
                            if (numberBytes.Length == 0)
                            {
                                dataToSend[1] = 0x0B;
                            }
                            else
                            {
                                // The (byte) cast keeps only the low 8 bits. "123456789", for
                                // example, gives the header 0x0A 0x09, but a length above 255
                                // would wrap.
                                dataToSend[1] = (byte)numberBytes.Length;

                            }
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {

                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            // The sum uses the ASCII bytes of the same string that is written
                            // next. For an empty string it adds nothing, which matches the 11 zero
                            // bytes sent.
                            updateCRC(characEncoder.GetBytes(MainWindow.Config.nr_centrum));
                            if (MainWindow.Config.nr_centrum != "")
                            {
                                // SerialPort.Write(string) encodes with the port's Encoding
                                // property, which openPort leaves at its ASCII default.
                                rs232.Write(MainWindow.Config.nr_centrum);
                            }
                            else
                            {
                                byte[] emptyArray = new byte[11];
                                rs232.Write(emptyArray, 0, 11);
                            }
                            senderState = 1;
                            dataFieldNum++;
                            // Progress values per field are fixed: 5, 10, none, 15, none, 20, 30,
                            // 40, 50, 55, 80, 90, 100. Fields 3 and 5 leave the bar as it was.
                            UpdateMainWindowProgressBar(5);
                        }
                    }
                    
                    // Fields 2 to 6 repeat field 1's header, empty-string and checksum rules with
                    // nr_1, nr_2, nr_3, nr_4 and nr_BadanieStanuKonta.
                    if (dataFieldNum == 2)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] numberBytes = characEncoder.GetBytes(MainWindow.Config.nr_1);
                            byte[] dataToSend = { 0x0A, 0x0B };
                            if (numberBytes.Length == 0)
                            {
                                dataToSend[1] = 0x0B;
                            }
                            else
                            {
                                dataToSend[1] = (byte)numberBytes.Length;
                            }
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            updateCRC(characEncoder.GetBytes(MainWindow.Config.nr_1));
                            if (MainWindow.Config.nr_1 != "")
                            {
                                rs232.Write(MainWindow.Config.nr_1);
                            }
                            else
                            {
                                byte[] emptyArray = new byte[11];
                                rs232.Write(emptyArray, 0, 11);
                            }
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(10);
                        }
                    }
                    
                    if (dataFieldNum == 3)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] numberBytes = characEncoder.GetBytes(MainWindow.Config.nr_2);
                            byte[] dataToSend = { 0x0A, 0x0B };
                            if (numberBytes.Length == 0)
                            {
                                dataToSend[1] = 0x0B;
                            }
                            else
                            {
                                dataToSend[1] = (byte)numberBytes.Length;

                            }
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            updateCRC(characEncoder.GetBytes(MainWindow.Config.nr_2));

                            if (MainWindow.Config.nr_2 != "")
                            {
                                rs232.Write(MainWindow.Config.nr_2);
                            }
                            else
                            {
                                byte[] emptyArray = new byte[11];
                                rs232.Write(emptyArray, 0, 11);
                            }
                            senderState = 1;
                            dataFieldNum++;
                        }
                    }
                    
                    if (dataFieldNum == 4)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] numberBytes = characEncoder.GetBytes(MainWindow.Config.nr_3);
                            byte[] dataToSend = { 0x0A, 0x0B };
                            if (numberBytes.Length == 0)
                            {
                                dataToSend[1] = 0x0B;
                            }
                            else
                            {
                                dataToSend[1] = (byte)numberBytes.Length;

                            }
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            updateCRC(characEncoder.GetBytes(MainWindow.Config.nr_3));
                            if (MainWindow.Config.nr_3 != "")
                            {
                                rs232.Write(MainWindow.Config.nr_3);
                            }
                            else
                            {
                                byte[] emptyArray = new byte[11];
                                rs232.Write(emptyArray, 0, 11);
                            }
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(15);
                        }
                    }
                    if (dataFieldNum == 5)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] numberBytes = characEncoder.GetBytes(MainWindow.Config.nr_4);
                            byte[] dataToSend = { 0x0A, 0x0B };
                            if (numberBytes.Length == 0)
                            {
                                dataToSend[1] = 0x0B;
                            }
                            else
                            {
                                dataToSend[1] = (byte)numberBytes.Length;

                            }
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            updateCRC(characEncoder.GetBytes(MainWindow.Config.nr_4));
                            if (MainWindow.Config.nr_4 != "")
                            {
                                rs232.Write(MainWindow.Config.nr_4);
                            }
                            else
                            {
                                byte[] emptyArray = new byte[11];
                                rs232.Write(emptyArray, 0, 11);
                            }
                            senderState = 1;
                            dataFieldNum++;
                        }
                    }
                    if (dataFieldNum == 6)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            byte[] numberBytes = characEncoder.GetBytes(MainWindow.Config.nr_BadanieStanuKonta);
                            byte[] dataToSend = { 0x0A, 0x0B };
                            if (numberBytes.Length == 0)
                            {
                                dataToSend[1] = 0x0B;
                            }
                            else
                            {
                                dataToSend[1] = (byte)numberBytes.Length;
                            }
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {

                            ASCIIEncoding characEncoder = new ASCIIEncoding();
                            updateCRC(characEncoder.GetBytes(MainWindow.Config.nr_BadanieStanuKonta));
                            
                            if (MainWindow.Config.nr_BadanieStanuKonta != "")
                            {
                                rs232.Write(MainWindow.Config.nr_BadanieStanuKonta);
                            }
                            else
                            {
                                byte[] emptyArray = new byte[11];
                                rs232.Write(emptyArray, 0, 11);
                            }
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(20);                        
                        }
                    }

                    // Field 7 sends exactly 4 bytes of maski_do_wyslania. Write throws if the
                    // array holds fewer than 4, and updateCRC sums the whole array.
                    if (dataFieldNum == 7)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            byte[] dataToSend = { 0x0A, 0x04 };

                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            updateCRC( MainWindow.Config.maski_do_wyslania);
                            rs232.Write(MainWindow.Config.maski_do_wyslania, 0, 4);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(30);
                        }
                    }
                    if (dataFieldNum == 8)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            byte[] dataToSend = { 0x0A, 0x08 };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            ushort[] limits = MainWindow.Config.limits_do_wyslania;
                            byte[] limitBytes = new byte [8];

                            // Each ushort is sent high byte first. Limit 0x1234, for example,
                            // becomes 0x12 then 0x34, so the four limits fill 8 bytes.
                            limitBytes[0] = (byte)(limits[0] >> 8);
                            limitBytes[1] = (byte)(limits[0]);
                            limitBytes[2] = (byte)(limits[1] >> 8);
                            limitBytes[3] = (byte)(limits[1]);
                            limitBytes[4] = (byte)(limits[2] >> 8);
                            limitBytes[5] = (byte)(limits[2]);
                            limitBytes[6] = (byte)(limits[3] >> 8);
                            limitBytes[7] = (byte)(limits[3]);

                            updateCRC(limitBytes);
                            rs232.Write(limitBytes,0,8);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(40);
                        }
                    }
                    // Field 9 sends 2 bytes of bajty_configu_do_wyslania, and field 10 sends 1
                    // byte of jezyk_do_wyslania, with headers 0x02 and 0x01.
                    if (dataFieldNum == 9)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            byte[] dataToSend = { 0x0A, 0x02 };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            updateCRC(MainWindow.Config.bajty_configu_do_wyslania);
                            rs232.Write(MainWindow.Config.bajty_configu_do_wyslania, 0, 2);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(50);
                        }
                    }
                    if (dataFieldNum == 10)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(shortHeaderWait);
                            byte[] dataToSend = { 0x0A, 0x01 };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            
                            updateCRC(MainWindow.Config.jezyk_do_wyslania);
                            rs232.Write(MainWindow.Config.jezyk_do_wyslania, 0, 1);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(55);
                        }
                    }
                    // Fields 11 to 13 send 512 bytes each from page0, page1 and page2. Each header
                    // uses the fixed second byte 0xFF and waits 500 ms before it.
                    if (dataFieldNum == 11)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(500);
                            byte[] dataToSend = { 0x0A, 0xFF };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            updateCRC(MainWindow.Config.page0);
                            rs232.Write(MainWindow.Config.page0, 0, 512);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(80);
                        }
                    }
                    if (dataFieldNum == 12)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(500);
                            byte[] dataToSend = { 0x0A, 0xFF };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            updateCRC( MainWindow.Config.page1);
                            rs232.Write(MainWindow.Config.page1, 0, 512);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(90);
                        }
                    }
                    if (dataFieldNum == 13)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(500);
                            byte[] dataToSend = { 0x0A, 0xFF };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            updateCRC(MainWindow.Config.page2);
                            rs232.Write(MainWindow.Config.page2, 0, 512);
                            senderState = 1;
                            dataFieldNum++;
                            UpdateMainWindowProgressBar(100);
                        }
                    }
                    // Field 14 sends the one-byte sum of all earlier payloads. The sum is not
                    // added to itself.
                    if (dataFieldNum == 14)
                    {
                        if (senderState == 1)
                        {
                            Thread.Sleep(500);
                            byte[] dataToSend = { 0x0A, 0x01 };
                            rs232.Write(dataToSend, 0, 2);
                            waitForACK = true;
                        }
                        if (senderState == 2)
                        {
                            rs232.Write(HomeCRC, 0, 1);
                            senderState = 1;
                            dataFieldNum++;
                            // Unlike the other fields, the payload here sets waitForACK. The next
                            // pass waits for 0x61 with dataFieldNum at 15 and ends the upload.
                            waitForACK = true;
                        }
                    }
                   
                }
                
                if (receivingData == true)
                {
                    receivingDataTimeOut++; 
                    // Sets the counter back to 1 when it equals exactly 50000.
                    if (receivingDataCounter == 50000)
                    {
                        receivingDataCounter = 1;
                    }
                    // Integer percentage of 1686 bytes. After three 281-byte blocks, 843 * 100 /
                    // 1686 gives 50.
                    UpdateMainWindowProgressBar(receivingDataCounter * 100 / 1686);

                    // The read is abandoned after about 12 s if it is short. Clearing
                    // receivingData stops this branch from running again, while connectionStatus 0
                    // and the closed port end the session.
                    if ((receivingDataTimeOut > 120) && (receivingDataCounter < 1686))
                    {
                        changeButton12Enable(true);
                        MainWindow.closeBlock = false;  
                        TopMostMessageBox.Show("Nie odczytano danych z układu. Przerywam połączenie.", "Bląd", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        UpdateProgressBar(0);
                        waitForConnection = false;
                        UpdateMainWindowStatus("Nie połączony");
                        UpdateMainWindowProgressBar(0);
                        sendingData = false;
                        receivingData = false;
                        recString = "";
                        dataFieldNum = 0;
                        connectionStatus = 0;
                        rs232.Close();
                    }

                    // The read is complete. The form is filled from the received data, the flags
                    // are reset and the buttons are enabled again. The port stays open and
                    // connectionStatus stays 1.
                    if (receivingDataCounter >= 1686)
                    {
                        //dane odebrane
                        MainWindow.Config.parseDataToForm(recString);
                        receivingData = false;
                        recString = "";
                        MainWindow.closeBlock = false;
                        changeButton12Enable(true);
                        UpdateMainWindowStatus("Połączony");
                        UpdateMainWindowProgressBar(0);
                        TopMostMessageBox.Show("Odczytano dane z ukladu", "Sukcess", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                    }                    
                }
            }
        } //run  
               

        //helper functions
        public void updateCRC(byte[] data)
        {
            // Adds each byte to a one-byte sum that wraps modulo 256: 0xF0 plus 0x20 gives 0x10. A
            // null array throws here.
            foreach (byte a in data)
            {
                HomeCRC[0] += a;
            }
        }

        /// <summary>
        /// Only clears the flag. run returns after its current pass, which can be delayed by a
        /// blocking wait. The port is left as it is.
        /// </summary>
        public void stopThread()
        {
            threadCond = false;
        }

        /// <summary>
        /// When connected, writes one ASCII digit matching nr for values 1 to 9. Any other nr
        /// writes nothing. When not connected, it only shows a warning.
        /// </summary>
        public void startPilotProg(int nr)
        {
            if (connectionStatus == 1)
            {
                if (nr == 1)
                {
                    rs232.Write("1");
                }
                if (nr == 2)
                {
                    rs232.Write("2");
                }
                if (nr == 3)
                {
                    rs232.Write("3");
                }
                if (nr == 4)
                {
                    rs232.Write("4");
                }
                if (nr == 5)
                {
                    rs232.Write("5");
                }
                if (nr == 6)
                {
                    rs232.Write("6");
                }
                if (nr == 7)
                {
                    rs232.Write("7");
                }
                if (nr == 8)
                {
                    rs232.Write("8");
                }
                if (nr == 9)
                {
                    rs232.Write("9");
                }
            }
            else
            {
                TopMostMessageBox.Show("Aplikacja nie jest połączona z urzadzeniem. W pierwszej kolejności wykonaj połączenie z systemem Albatross.", "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Arms the connect wait that run advances. Button presses and closing both windows are
        /// blocked until the wait ends. Requires openPort and setCOMWindowHandler to have run.
        /// </summary>
        public void waitNowForConnection()
        {
            changeButton12Enable(false);
            MainWindow.closeBlock = true;
            COMWindow.COMcloseBlock = true;
            waitForConnection = true;
            waitForConnectionCounter = 0;
            connectionACKTimeOut = 0;
        }

        public void openPort(string PortName)
        {
            // 19200 baud, 8 data bits, no parity, one stop bit.
            rs232 = new SerialPort(PortName, 19200, Parity.None, 8, StopBits.One);
            rs232.RtsEnable = true;
            rs232.DtrEnable = false;
            // A write that cannot finish within 300 ms throws TimeoutException to the caller.
            rs232.WriteTimeout = 300;
            // 4096 bytes of input buffer, enough for the 1686-byte download to wait while
            // incomingData takes 281-byte blocks.
            rs232.ReadBufferSize = 4096;
            rs232.Open();
            // The handler is attached after Open, so it starts receiving bytes from the moment the
            // port is ready.
            rs232.DataReceived += new SerialDataReceivedEventHandler(incomingData);
            SerialDataPoller.Start(rs232);
        }

        /// <summary>
        /// Acts only when connected and idle. It sends 0xFF to the device, resets the connection
        /// state and closes the port. Any exception from the port shows an error box and runs
        /// rs232CleanUpAll.
        /// </summary>
        public void breakConnectionWithSystem()
        {
            try
            {
                if ((connectionStatus == 1) && (sendingData != true) && (receivingData != true))
                {
                    byte[] dataToSend = { 0xFF };
                    rs232.Write(dataToSend, 0, 1);
                    dataFieldNum = 0;
                    connectionStatus = 0;
                    UpdateMainWindowStatus("Nie połączony");
                    TopMostMessageBox.Show("Rozłączenie z ukladem przebiegło poprawnie. Pamiętaj aby odłączyć kabel komunikacyjny.", "Sukcess", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    closePort();
                }
                else
                {
                    TopMostMessageBox.Show("Nie można teraz przerwać połączenia", "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            catch
            {
                TopMostMessageBox.Show("Wystapił problem z portem rs232. Zamknij aplikację.", "Bład", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                rs232CleanUpAll();
            }
        }
        /// <summary>
        /// Safe to call before openPort or after the port has already closed.
        /// </summary>
        public void closePort()
        {
            if (rs232 != null)
            {
                if (rs232.IsOpen)
                {
                    rs232.Close();
                }
            }
        }

        public void sendData(string data)
        {
            rs232.Write(data);
        }

        /// <summary>
        /// Encodes the first 2048 chars as UTF-16, then converts them to ASCII, so each char
        /// becomes one byte and a non-ASCII char becomes '?'. An array shorter than 2048 throws
        /// from GetBytes.
        /// </summary>
        public void sendData(char[] data)
        {
            Encoding utf_16 = Encoding.Unicode;
            Encoding ascii = Encoding.ASCII;
            byte[] utfBytes = utf_16.GetBytes(data, 0, 2048);  // I assume there are 2048 chars of input
            byte[] asciiBytes = Encoding.Convert(utf_16, ascii, utfBytes);
            sendData(asciiBytes);
        }

        /// <summary>
        /// Writes exactly the first 2048 bytes, so a shorter array throws ArgumentException.
        /// </summary>
        public void sendData(byte[] data)
        {
            rs232.Write(data, 0, 2048);
        }

        public void startSendingDataToSystem()
        {
            // closeBlock is set before the connection check and cleared again in the else branch.
            MainWindow.closeBlock = true;         
            if (connectionStatus == 1)
            {
                changeButton12Enable(false);
                waitForConnection = false;               
                sendingData = true;
                dataFieldNum = 1;
                senderState = 1;
                // The checksum restarts at 0 for each upload, before any field adds to it.
                HomeCRC[0] = 0x00;
                // Removing a new delegate with the same target and method detaches incomingData.
                // During the upload the ack loop in run reads the bytes itself, and the handler
                // cannot consume them first. The handler is reattached when field 15 is
                // acknowledged.
                rs232.DataReceived -= new SerialDataReceivedEventHandler(incomingData);
                UpdateMainWindowStatus("Zapis");
                // "z" starts the upload. The header of field 1 follows on the next pass of run.
                rs232.Write("z");
            }
            else
            {
                TopMostMessageBox.Show("Aplikacja nie jest połączona z układem. W pierwszej kolejności wykonaj połączenie.", "Uwaga!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                MainWindow.closeBlock = false;
            }
        }

        /// <summary>
        /// Prepares a 1686-byte download that incomingData fills and run watches for progress and
        /// timeout. Like the upload, it only starts when connected, and otherwise clears closeBlock
        /// again.
        /// </summary>
        public void startReceivingData()
        {              
            MainWindow.closeBlock = true;
            if (connectionStatus == 1)
            {
                changeButton12Enable(false);
                // Waits, then discards any pending input so that stale bytes do not count toward
                // the 1686 expected. "o" asks the device to send its data.
                // Mono's ReadExisting blocks while nothing is pending, so it runs only when
                // something is.
                Thread.Sleep(500);
                if (rs232.BytesToRead > 0) rs232.ReadExisting();
                receivingDataCounter = 0;

                // Zeroes the first 6000 entries of receive_buffer, which must therefore hold at
                // least 6000 elements.
                for (int i = 0; i < 6000; i++)
                {
                    MainWindow.Config.receive_buffer[i] = 0;
                }
                rs232.Write("o");
                receivingDataCounter = 0;
                // receivingData is set after "o" is written. incomingData copies blocks only while
                // it is true.
                receivingData = true;
                waitForConnection = false;
                waitForConnectionACK = false;
                sendingData = false;
                UpdateMainWindowStatus("Odczyt");
                receivingDataTimeOut = 0;
       
            }
            else
            {
                TopMostMessageBox.Show("Aplikacja nie jest połączona z układem. W pierwszej kolejności wykonaj połączenie.", "Uwaga!", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                MainWindow.closeBlock = false;
            }

        }

        public void sendConfigDataToSystem(ConfDataStorage data, int nrpola)
        {

        }

        /// <summary>
        /// Resets every handshake and transfer flag, zeroes the checksum and the receive buffer,
        /// and closes the port. connectionStatus goes back to 0.
        /// </summary>
        public void rs232CleanUpAll()
        {
            //metoda do czyszczenia danych wszytkich danych zwiazanych z rs232

            //variables
            waitForConnectionCounter = 0;
            waitForConnection = false;
            connectionByte = 0;
            sendingData = false;
            receivingData = false;
            waitForACK = false;
            waitForConnectionACK = false;
            waitForConnectionCounter = 0;
            waitForConnection = false;
            HomeCRC[0] = 0;
            connectionStatus = 0;
            UpdateMainWindowStatus("Nie połączony");
            receivingDataCounter = 0;
            // Clears the same 6000 entries as startReceivingData.
            for (int i = 0; i < 6000; i++)
            {
                MainWindow.Config.receive_buffer[i] = 0;
            }
            // The port is closed after all flags are reset. This throws if openPort never ran,
            // because rs232 is then null.
            rs232.Close();
            
        }

        /// <summary>
        /// Raised by SerialPort on a thread-pool thread. The three checks are independent, so each
        /// can act in one call.
        /// </summary>
        private void incomingData(object sender, SerialDataReceivedEventArgs e)
        {
            if (receivingData)
            {
                // Copies only whole 281-byte blocks. Each block lands at the current count, so the
                // third block fills offsets 562 to 842. A remainder under 281 stays in the port
                // buffer until more data arrive.
                while (rs232.BytesToRead >= 281) { 
                    rs232.Read(MainWindow.Config.receive_buffer, receivingDataCounter, 281);                    
                    receivingDataCounter = receivingDataCounter + 281; 
                }
            }
            if (waitForConnection || waitForConnectionACK)
            {
                // Reads one byte per event and leaves any others in the buffer. run polls
                // connectionByte for 0x0A or 0x62.
                connectionByte = (byte)rs232.ReadByte();                     
                addTextToRichBox(Convert.ToString(connectionByte));
                addTextToRichBox("\n");
            }
            if (sendingData)
            {
                connectionByte = (byte)rs232.ReadByte();
                addTextToRichBox(Convert.ToString(connectionByte));
                addTextToRichBox("\n");
            }
        }

        

        /// <summary>
        /// Returns 0 when not connected and 1 after a successful handshake.
        /// </summary>
        public byte getConnectionStatus()
        {
            return connectionStatus;
        }

        private void addTextToRichBox(string data)
        {
            
        }

        


    }

}
