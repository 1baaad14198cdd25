/*
 * Gives each equipment component a name and its own command chain. EnqueueCommand wraps a command
 * in a proxy and appends it to a task chain, so commands run one at a time on pool threads, in
 * queue order, while the caller gets the proxy back at once to wait on. Initialize registers
 * notification services once, then queues PerformInitialize like any other command. ServiceState
 * runs after every command.
 */
using System;
using System.Threading.Tasks;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Equipment.Components;
using TALTALOR.Common.Logging;

namespace TALTALOR.Common.BaseComponents
{
    public enum CustomModuleState
    {
        Idle,
        Executing,
    }

    /// <summary>
    /// Base class of the equipment components: a name, notification services and a command queue
    /// that runs the component's commands one at a time, in order.
    /// </summary>
    public abstract class BaseComponent : IComponent
    {
        private readonly object mQueueLock = new object();
        /// <summary>
        /// Tail of the chain; it starts completed so the first queued command runs at once.
        /// </summary>
        private Task mQueueTail = Task.CompletedTask;
        private bool mServicesRegistered;

        protected BaseComponent(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public CustomModuleState ModuleState { get; private set; }

        /// <summary>
        /// Registers the component's notification services on the first call, then runs PerformInitialize.
        /// </summary>
        public ICommandProxy Initialize()
        {
            // Registration runs on the caller's thread, before anything is queued, and only on an
            // instance's first Initialize; later calls just queue PerformInitialize again.
            if (!mServicesRegistered)
            {
                mServicesRegistered = true;
                RegisterNotificationServiceServices();
            }
            return EnqueueCommand(() => PerformInitialize(), "Initialize");
        }

        protected virtual void RegisterNotificationServiceServices()
        {
        }

        protected virtual ICommandResult PerformInitialize()
        {
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Called after each command.
        /// </summary>
        protected virtual void ServiceState()
        {
        }

        protected ICommandProxy EnqueueCommand(Func<ICommandResult> command, string name)
        {
            CommandProxy proxy = new CommandProxy(command);
            // Reading and replacing the tail under the lock keeps two callers from chaining onto
            // the same tail, which would let their commands run side by side.
            lock (mQueueLock)
            {
                mQueueTail = mQueueTail.ContinueWith(_ =>
                {
                    Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Command {0}", name);
                    proxy.Execute();
                    ServiceState();
                }, TaskScheduler.Default);
            }
            return proxy;
        }

        protected void SetModuleState(CustomModuleState state)
        {
            ModuleState = state;
        }

        protected ICommandResult LogError(LogCategory category, string source, string errorCode)
        {
            Log.Write(category, source, errorCode);
            return CommandResults.Failed(errorCode);
        }
    }
}
