/*
 * Declares the job contracts: acquisition and persistable jobs extend IJob, which exposes only a
 * GUID, while the director, engine and manager interfaces have no members. Two event-argument
 * classes carry a warning message or the exception of a failed job.
 */
using System;

namespace Maps.Common.PerseusBase
{
    public interface IJob
    {
        Guid Guid { get; }
    }

    public interface IAcquisitionJob : IJob
    {
    }

    public interface IPersistableJob : IJob
    {
    }

    public interface IJobDirector
    {
    }

    public interface IJobEngine
    {
    }

    public interface IJobManager
    {
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message, bool canContinue)
        {
            Message = message;
            CanContinue = canContinue;
        }

        public string Message { get; }

        /// <summary>
        /// Unlike Message, this can be set after construction, so a handler given the arguments can
        /// change it.
        /// </summary>
        public bool CanContinue { get; set; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
