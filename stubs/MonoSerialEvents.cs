// Stand-in for the serial port events that Mono does not raise on Linux: Mono's SerialPort never
// raises DataReceived there, so on Mono a background loop raises it, through Mono's own internal
// OnDataReceived, whenever the shared port GlobalData.comPort is open and has bytes to read.
// On Windows (.NET Framework) it does nothing.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace DataServer
{
    static class MonoSerialEvents
    {
        public static void Start()
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            ConstructorInfo args = typeof(SerialDataReceivedEventArgs).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SerialData) }, null);
            if (raise == null || args == null) return;
            Thread loop = new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        SerialPort port = GlobalData.comPort;
                        if (port.IsOpen && port.BytesToRead > 0)
                        {
                            raise.Invoke(port, new object[] { args.Invoke(new object[] { SerialData.Chars }) });
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.Make_Log("MonoSerialEvents: " + (ex.InnerException ?? ex).Message);
                    }
                    Thread.Sleep(20);
                }
            });
            loop.IsBackground = true;
            loop.Start();
        }
    }
}
