using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program's main window on a UI thread of its own, driven as a user drives it, and, when
    /// asked for, the device stand-in behind a socat pty pair.
    /// </summary>
    public sealed class App : IDisposable
    {
        public Form1 Window;
        public readonly string Port = "/tmp/test-port-" + Guid.NewGuid().ToString("N");
        private readonly Thread ui;
        private Process socat, device;
        private readonly BlockingCollection<string> deviceLines = new BlockingCollection<string>();
        private readonly List<IAsyncResult> clicks = new List<IAsyncResult>();

        public App()
        {
            ManualResetEventSlim shown = new ManualResetEventSlim();
            ui = new Thread(delegate ()
            {
                Window = new Form1();
                Window.Shown += delegate { shown.Set(); };
                Application.Run(Window);
            });
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(20000), "the main window did not show");
        }

        /// <summary>
        /// Starts a pty pair whose program end is Port; with the stand-in on the other end when
        /// withDevice, with nothing answering otherwise.
        /// </summary>
        public void StartPort(bool withDevice)
        {
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + Port + ".device");
            for (int i = 0; i < 100 && !File.Exists(Port + ".device"); i++) Thread.Sleep(50);
            if (!withDevice) return;
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe") + " " + Port + ".device");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            device = Process.Start(start);
            device.OutputDataReceived += (s, e) => { if (e.Data != null) deviceLines.Add(e.Data); };
            device.BeginOutputReadLine();
        }

        /// <summary>
        /// Returns the stand-in's next line that starts with prefix.
        /// </summary>
        public string DeviceSays(string prefix)
        {
            string line;
            while (deviceLines.TryTake(out line, 15000))
            {
                if (line.StartsWith(prefix)) return line;
            }
            throw new TimeoutException("the device stand-in did not print " + prefix);
        }

        /// <summary>
        /// Stops the stand-in, as a device does that goes quiet; the pty stays open.
        /// </summary>
        public void StopDevice()
        {
            device.Kill();
        }

        public void Do(Action action)
        {
            Window.Invoke(action);
        }

        /// <summary>
        /// Clicks without waiting, since a click may open a modal message box; Answer waits for it.
        /// </summary>
        public void Click(Action click)
        {
            clicks.Add(Window.BeginInvoke(click));
        }

        public Form2 COMWindow()
        {
            for (int i = 0; i < 100; i++)
            {
                Form2 form = openForms().OfType<Form2>().FirstOrDefault(f => f.Owner == Window);
                if (form != null) return form;
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// Opens the COM window with the toolbar button, types Port and presses "Połącz".
        /// </summary>
        public Form2 PressConnect()
        {
            Click(delegate { Window.toolStripButton1.PerformClick(); });
            Form2 COMWindow = this.COMWindow();
            clicks.Add(COMWindow.BeginInvoke((MethodInvoker)delegate
            {
                COMWindow.comboBox1.Text = Port;
                COMWindow.button1.PerformClick();
            }));
            return COMWindow;
        }

        /// <summary>
        /// Connects as a user does and answers the two boxes that follow: connected, then read.
        /// </summary>
        public void Connect()
        {
            PressConnect();
            Assert.Equal("Wykryto urzadzenie.", Answer());
            Assert.Equal("Odczytano dane z ukladu", Answer());
        }

        /// <summary>
        /// Waits for the message box, presses its OK button as a user does, waits for the clicks
        /// that may have shown it to return, and returns its text.
        /// </summary>
        public string Answer(int timeoutSeconds = 30)
        {
            for (int i = 0; i < timeoutSeconds * 20; i++)
            {
                Form box = openForms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box != null)
                {
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    box.Invoke((MethodInvoker)delegate { box.Controls.OfType<Button>().First().PerformClick(); });
                    while (openForms().Contains(box)) Thread.Sleep(20);
                    foreach (IAsyncResult click in clicks) click.AsyncWaitHandle.WaitOne(10000);
                    return text;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no message box");
        }

        private static Form[] openForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    // A form opened or closed on another thread meanwhile.
                }
            }
        }

        public void Dispose()
        {
            Do(delegate
            {
                Window.closeBlock = false;
                Window.Close();
            });
            Assert.True(ui.Join(20000), "the main window did not close");
            foreach (Process process in new[] { device, socat })
            {
                if (process != null && !process.HasExited) process.Kill();
            }
        }
    }
}
