// Stand-in for the Cimetrix host (CIMControlFramework): command results and the proxy that runs a command.
using System;
using System.Threading;

namespace Cimetrix.CimControlFramework.Common.Commands
{
    public interface ICommandResult
    {
        bool Succeeded { get; }
        bool Failed { get; }
        string ErrorCode { get; }
    }

    public interface ICommandProxy
    {
        ICommandResult WaitForCompletion();
    }

    public static class CommandResults
    {
        private class Result : ICommandResult
        {
            public bool Succeeded { get; init; }
            public bool Failed => !Succeeded;
            public string ErrorCode { get; init; }
        }

        public static ICommandResult Succeeded { get; } = new Result { Succeeded = true, ErrorCode = string.Empty };

        public static ICommandResult Failed(string errorCode) => new Result { ErrorCode = errorCode };
    }

    /// <summary>
    /// Runs a command once and holds its result; an exception of the command becomes a Failed result.
    /// </summary>
    public class CommandProxy : ICommandProxy
    {
        private readonly Func<ICommandResult> mCommand;
        private readonly ManualResetEventSlim mDone = new ManualResetEventSlim();
        private ICommandResult mResult;

        public CommandProxy(Func<ICommandResult> command) { mCommand = command; }

        /// <summary>
        /// A proxy of a command that completed at once.
        /// </summary>
        public static ICommandProxy Completed()
        {
            CommandProxy proxy = new CommandProxy(() => CommandResults.Succeeded);
            proxy.Execute();
            return proxy;
        }

        public void Execute()
        {
            try
            {
                mResult = mCommand();
            }
            catch (Exception ex)
            {
                mResult = CommandResults.Failed(ex.Message);
            }
            mDone.Set();
        }

        public ICommandResult WaitForCompletion()
        {
            mDone.Wait();
            return mResult;
        }
    }
}
