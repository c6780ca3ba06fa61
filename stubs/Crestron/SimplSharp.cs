// Stand-in for Crestron's SIMPL# SDK, which exists only on Crestron control processors: the
// members that the module calls, handed on to .NET's own text, console and threading classes.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public enum CrestronStringEncoding
    {
        eStringEncodingUTF8
    }

    /// <summary>
    /// Text for a serial join, carrying the encoding that the panel should use.
    /// </summary>
    public class SimplSharpString
    {
        private readonly string _text;

        public SimplSharpString(string text)
        {
            _text = text;
        }

        public CrestronStringEncoding StringEncoding { get; set; }

        public static implicit operator SimplSharpString(string text)
        {
            return new SimplSharpString(text);
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void Notice(string message)
        {
            Console.Error.WriteLine("Notice: " + message);
        }
    }

    public static class CrestronEnvironment
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }

    /// <summary>
    /// Each callback gets a thread of its own, as the module's callbacks block while they wait
    /// for replies.
    /// </summary>
    public static class CrestronInvoke
    {
        public static void BeginInvoke(Action<object> callback)
        {
            new Thread(() => callback(null)) { IsBackground = true }.Start();
        }
    }

    public static class Interlocked
    {
        public static int Increment(ref int location)
        {
            return System.Threading.Interlocked.Increment(ref location);
        }

        public static int Exchange(ref int location, int value)
        {
            return System.Threading.Interlocked.Exchange(ref location, value);
        }
    }

    /// <summary>
    /// A lock that any thread may take and release; it is not re-entrant.
    /// </summary>
    public class CMutex
    {
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public bool WaitForMutex()
        {
            _lock.Wait();
            return true;
        }

        public bool WaitForMutex(int timeout)
        {
            return _lock.Wait(timeout);
        }

        public void ReleaseMutex()
        {
            _lock.Release();
        }
    }

    public class CEvent : IDisposable
    {
        private readonly EventWaitHandle _event;

        public CEvent(bool autoReset, bool initialState)
        {
            _event = new EventWaitHandle(initialState, autoReset ? EventResetMode.AutoReset : EventResetMode.ManualReset);
        }

        public bool Wait(int timeout)
        {
            return _event.WaitOne(timeout);
        }

        public bool Set()
        {
            return _event.Set();
        }

        public void Dispose()
        {
            _event.Dispose();
        }
    }

    /// <summary>
    /// Calls back after dueTime milliseconds, then every repeatPeriod, each time on a thread of
    /// its own through CrestronInvoke.
    /// </summary>
    public class CTimer : IDisposable
    {
        private readonly Timer _timer;

        public CTimer(Action<object> callback, object userObject, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(o => CrestronInvoke.BeginInvoke(unused => callback(o)), userObject, dueTime, repeatPeriod);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
