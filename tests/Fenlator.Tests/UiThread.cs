using System;
using System.Threading;
using System.Windows.Forms;
using Fenlator;

// One UI thread for every test, as the program has one: Mono's X11 driver delivers clipboard
// and window events to the thread that first used WinForms.
static class UiThread
{
    static Control invoker;
    static readonly object gate = new object();

    static Control Invoker
    {
        get
        {
            lock (gate)
            {
                if (invoker != null) return invoker;
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread t = new Thread(() =>
                {
                    Native.FindWindow(null, "-"); // as Main does first: loads the desktop stand-in
                    invoker = new Control();
                    invoker.CreateControl();
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.WaitOne();
                return invoker;
            }
        }
    }

    public static T Do<T>(Func<T> f) { return (T)Invoker.Invoke(f); }
    public static void Do(Action a) { Invoker.Invoke(a); }
}
