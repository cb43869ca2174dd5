/*
 * Tracks running operations and opened devices in static lists shared across threads, locked on
 * the list itself wherever this code touches it. An ActionsApplication joins the running list when
 * created and leaves it through End, which both Stop and StopSilent call; Current is the newest
 * one still running. CommonDevice and ConnectionManager keep what was opened, so that exit code
 * can dispose all of it at once.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Warehouse
{
    public enum ApplicationState
    {
        Finished,
        Error
    }

    public class ActionEventArgs : EventArgs
    {
        public ActionEventArgs(string message, ApplicationState state)
        {
            State = state;
        }

        public ApplicationState State { get; private set; }
    }

    /// <summary>
    /// An operation that is running; Current is the innermost one.
    /// </summary>
    public class ActionsApplication
    {
        private static readonly List<ActionsApplication> running = new List<ActionsApplication>();

        public ActionsApplication(Operation operation)
        {
            Operation = operation;
            Working = true;
            lock (running)
            {
                running.Add(this);
            }
        }

        public static ActionsApplication Current
        {
            get
            {
                lock (running)
                {
                    // The last element is the newest application, because the constructor appends
                    // and End removes.
                    return running.Count == 0 ? null : running[running.Count - 1];
                }
            }
        }

        public Operation Operation { get; private set; }
        public bool Working { get; private set; }

        public event EventHandler<ActionEventArgs> Stopped;

        /// <summary>
        /// Ends the application and raises Stopped; it may come from any thread.
        /// </summary>
        public void Stop(ActionEventArgs e)
        {
            // End reports whether this call did the ending, so Stopped is raised at most once even
            // when Stop runs on several threads.
            var stopped = Stopped;
            if (End() && stopped != null)
            {
                stopped(this, e);
            }
        }

        public void StopSilent()
        {
            End();
        }

        /// <summary>
        /// False when it had already ended.
        /// </summary>
        private bool End()
        {
            lock (running)
            {
                // Reading and clearing Working under the same lock means exactly one caller sees
                // true.
                bool wasWorking = Working;
                Working = false;
                running.Remove(this);
                return wasWorking;
            }
        }
    }

    /// <summary>
    /// A device that the client opened; every one created is disposed at exit.
    /// </summary>
    public class CommonDevice : IDisposable
    {
        private static readonly List<CommonDevice> devices = new List<CommonDevice>();

        public CommonDevice()
        {
            lock (devices)
            {
                devices.Add(this);
            }
        }

        /// <summary>
        /// The base class holds nothing to release; derived devices override this.
        /// </summary>
        public virtual void Dispose()
        {
        }

        public static void DisposeAll()
        {
            lock (devices)
            {
                // Devices are disposed in creation order. The list is then cleared, so a second
                // call disposes nothing again.
                foreach (CommonDevice device in devices)
                {
                    device.Dispose();
                }
                devices.Clear();
            }
        }
    }
}

namespace Alnotor.Warehouse.Logistic
{
    /// <summary>
    /// The open connections to servers, closed at exit.
    /// </summary>
    public static class ConnectionManager
    {
        internal static readonly List<IDisposable> Connections = new List<IDisposable>();

        public static void Dispose()
        {
            lock (Connections)
            {
                foreach (IDisposable connection in Connections)
                {
                    connection.Dispose();
                }
                Connections.Clear();
            }
        }
    }
}
