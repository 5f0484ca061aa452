using System;
using System.Text;

namespace WindowsApplication1
{
    /// <summary>
    /// The device's settings as the write sequence sends them, and the buffer the read fills.
    /// The device sends 1686 bytes: the six phone numbers in 16 bytes each (ASCII, padded with
    /// zero bytes) at 0, the masks at 96, the four limits high byte first at 100, the config
    /// bytes at 108, the language byte at 110 and the three 512-byte pages at 111, 623 and 1135.
    /// </summary>
    public class ConfDataStorage
    {
        delegate void NoParamDelegate();

        private Form1 MainWindow;

        public string nr_centrum = "";
        public string nr_1 = "";
        public string nr_2 = "";
        public string nr_3 = "";
        public string nr_4 = "";
        public string nr_BadanieStanuKonta = "";
        public byte[] maski_do_wyslania = new byte[4];
        public ushort[] limits_do_wyslania = new ushort[4];
        public byte[] bajty_configu_do_wyslania = new byte[2];
        public byte[] jezyk_do_wyslania = new byte[1];
        public byte[] page0 = new byte[512];
        public byte[] page1 = new byte[512];
        public byte[] page2 = new byte[512];
        public byte[] receive_buffer = new byte[6000];

        public ConfDataStorage(Form1 mainWindow)
        {
            MainWindow = mainWindow;
        }

        /// <summary>
        /// Runs on the worker thread once the read has filled receive_buffer. MainThread passes
        /// its recString, which carries nothing: the data is taken from receive_buffer.
        /// </summary>
        public void parseDataToForm(string data)
        {
            nr_centrum = readNumber(0);
            nr_1 = readNumber(16);
            nr_2 = readNumber(32);
            nr_3 = readNumber(48);
            nr_4 = readNumber(64);
            nr_BadanieStanuKonta = readNumber(80);
            Array.Copy(receive_buffer, 96, maski_do_wyslania, 0, 4);
            for (int i = 0; i < 4; i++)
            {
                limits_do_wyslania[i] = (ushort)((receive_buffer[100 + 2 * i] << 8) | receive_buffer[101 + 2 * i]);
            }
            Array.Copy(receive_buffer, 108, bajty_configu_do_wyslania, 0, 2);
            jezyk_do_wyslania[0] = receive_buffer[110];
            Array.Copy(receive_buffer, 111, page0, 0, 512);
            Array.Copy(receive_buffer, 623, page1, 0, 512);
            Array.Copy(receive_buffer, 1135, page2, 0, 512);
            showDataInForm();
        }

        private string readNumber(int start)
        {
            int end = Array.IndexOf(receive_buffer, (byte)0, start, 16);
            if (end < 0) end = start + 16;
            return Encoding.ASCII.GetString(receive_buffer, start, end - start);
        }

        private void showDataInForm()
        {
            if (MainWindow.InvokeRequired)
            {
                NoParamDelegate d = new NoParamDelegate(showDataInForm);
                MainWindow.Invoke(d, new object[] { });
                return;
            }
            string[] numbers = { nr_centrum, nr_1, nr_2, nr_3, nr_4, nr_BadanieStanuKonta };
            for (int i = 0; i < 6; i++)
            {
                MainWindow.numberEditors[i].Text = numbers[i];
            }
            for (int i = 0; i < 4; i++)
            {
                MainWindow.maskEditors[i].Value = maski_do_wyslania[i];
                MainWindow.limitEditors[i].Value = limits_do_wyslania[i];
            }
            MainWindow.configEditors[0].Value = bajty_configu_do_wyslania[0];
            MainWindow.configEditors[1].Value = bajty_configu_do_wyslania[1];
            MainWindow.languageEditor.Value = jezyk_do_wyslania[0];
        }

        /// <summary>
        /// Takes the editors' values into the fields that the write sends. The pages keep what
        /// was read.
        /// </summary>
        public void getDataFromForm()
        {
            nr_centrum = MainWindow.numberEditors[0].Text;
            nr_1 = MainWindow.numberEditors[1].Text;
            nr_2 = MainWindow.numberEditors[2].Text;
            nr_3 = MainWindow.numberEditors[3].Text;
            nr_4 = MainWindow.numberEditors[4].Text;
            nr_BadanieStanuKonta = MainWindow.numberEditors[5].Text;
            for (int i = 0; i < 4; i++)
            {
                maski_do_wyslania[i] = (byte)MainWindow.maskEditors[i].Value;
                limits_do_wyslania[i] = (ushort)MainWindow.limitEditors[i].Value;
            }
            bajty_configu_do_wyslania[0] = (byte)MainWindow.configEditors[0].Value;
            bajty_configu_do_wyslania[1] = (byte)MainWindow.configEditors[1].Value;
            jezyk_do_wyslania[0] = (byte)MainWindow.languageEditor.Value;
        }
    }
}
