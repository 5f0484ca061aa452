// Stand-in for the SerialPort.DataReceived event, which Mono's SerialPort declares but never
// raises. While the port is open, a background thread calls Mono's internal OnDataReceived
// whenever bytes wait in the input, so the handlers attached to DataReceived run as they do on
// .NET. Does nothing outside Mono.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace WindowsApplication1
{
    public static class SerialDataPoller
    {
        public static void Start(SerialPort port)
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            Thread poller = new Thread(delegate ()
            {
                try
                {
                    while (port.IsOpen)
                    {
                        if (port.BytesToRead > 0)
                        {
                            raise.Invoke(port, new object[] { null });
                        }
                        Thread.Sleep(10);
                    }
                }
                catch
                {
                    // The port was closed while it was being read.
                }
            });
            poller.IsBackground = true;
            poller.Start();
        }
    }
}
