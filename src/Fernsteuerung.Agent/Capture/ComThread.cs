/*
 * Runs delegates on one background thread that joins the multithreaded COM apartment at start.
 * Other threads queue a wrapper and block until it has run there, getting back its result or
 * exception; calls from the worker itself run inline. Dispose closes the queue, and the worker
 * ends after the queued items.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fernsteuerung.Agent.Capture;

// Eigener Thread mit COM-Initialisierung (Multithreaded-Apartment). Aufrufe aus diesem
// Thread selbst laufen direkt, alle anderen warten auf die Ausführung dort.
internal sealed class ComThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public ComThread(string name)
    {
        _thread = new Thread(() =>
        {
            // Flag 0 selects the multithreaded apartment; the return code is not checked.
            CoInitializeEx(IntPtr.Zero, 0);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        })
        { IsBackground = true, Name = name };
        _thread.Start();
    }

    public T Run<T>(Func<T> work)
    {
        // Running inline is required here, because a queued item could only be processed by this
        // same thread, which would then wait on it forever.
        if (Thread.CurrentThread == _thread)
        {
            return work();
        }

        T result = default!;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        _queue.Add(() =>
        {
            try
            {
                result = work();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (error != null)
        {
            // Rethrows on the caller's thread and keeps the stack trace from the worker.
            ExceptionDispatchInfo.Throw(error);
        }

        return result;
    }

    public void Run(Action work) => Run(() =>
    {
        work();
        return true;
    });

    public void Dispose()
    {
        _queue.CompleteAdding();
        // A thread joining itself would never return; other callers wait at most 3000 ms.
        if (Thread.CurrentThread != _thread)
        {
            _thread.Join(3000);
        }
    }

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr reserved, uint flags);
}
