/*
 * Runs one job at a time on a thread-pool thread and reports its state, progress, activity text,
 * warnings, errors and completion through events. Start checks the job type, resets progress,
 * records the job, marks it Running and queues the private worker. The worker calls the subclass's
 * AcquireCurrentJob and then reports success or failure. State and progress changes are also
 * copied onto the job when it is a JobBase. Subclasses supply the engine id, job matching,
 * prerequisite check and stop support, and set CanStart, Progress and CurrentActivityDescription
 * as work goes on.
 */
using System;
using System.Threading;

using Maps.Common.PerseusBase;
using Maps.Common;
using Types = Rendario.Types;
using Rendario.Applications.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager.Properties;

namespace Maps.Plugins.Manager
{
    public abstract class JobEngineBase : IJobEngine
    {
        protected JobEngineBase()
        {
        }

        public abstract Guid EngineGuid { get; }

        private IJob currentJob;

        /// <summary>
        /// Null before any job has started and again after the worker finishes.
        /// </summary>
        public IJob CurrentJob => currentJob;

        /// <summary>
        /// Does the actual work on a thread-pool thread; any exception it throws is caught and
        /// reported through Error.
        /// </summary>
        protected abstract void AcquireCurrentJob();

        public abstract bool CanServeJob(IJob job);

        public abstract bool CheckPrerequisites(IJob job, out System.Tuple<String, System.Func<bool>> tupleCallback);
        private bool canStart;

        /// <summary>
        /// CanStartChanged is raised only when the value actually changes.
        /// </summary>
        public bool CanStart
        {
            get { return canStart; }
            protected set
            {
                if (canStart != value)
                {
                    canStart = value;
                    OnCanStartChanged();
                }
            }
        }
        public event EventHandler CanStartChanged;

        private void OnCanStartChanged()
        {
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Throws ArgumentException when CanServeJob rejects the job. Returns as soon as the work
        /// is queued, and completion is reported through events. Progress is reset to 0, so
        /// ProgressChanged fires if a previous job left it at 1.
        /// </summary>
        public void Start(IJob job)
        {
            if (!CanServeJob(job))
            {
                throw new ArgumentException("Wrong job type.");
            }

            Progress = 0;
            currentJob = job;
            State = JobState.Running;

            // Execute the Engine's action defined by a derived class within Thread-Pooled thread
            ThreadPool.QueueUserWorkItem(AcquireCurrentJob);
        }

        /// <summary>
        /// Throws unless a subclass overrides it.
        /// </summary>
        public virtual void Stop()
        {
            throw new NotSupportedException();
        }

        public abstract bool SupportsStop { get; }

        private JobState jobState;

        /// <summary>
        /// A new value is written to the current JobBase job before StateChanged is raised, so
        /// handlers see the job already updated.
        /// </summary>
        public JobState State
        {
            get { return jobState; }
            private set
            {
                if (value != jobState)
                {
                    jobState = value;
                    UpdateJobState(value);
                    OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private double progress = 0;

        /// <summary>
        /// A value that the delta comparison treats as equal to the current one is ignored, so tiny
        /// changes raise no event and are not copied to the job.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            protected set
            {
                if (!Types.Decimal.DoubleEqualsWithDelta(progress, value))
                {
                    progress = value;
                    UpdateJobProgress(value);
                    OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;

        private void OnStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Completed;

        private void OnCompleted()
        {
            UpdateJobState(JobState.Completed);
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private string currentActivityDescription;

        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            protected set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// With no subscribers the job may continue. Otherwise every handler receives the same args
        /// object, created with CanContinue true, and the value left after the last handler is
        /// returned.
        /// </summary>
        protected void OnWarning(string warningMessage, out bool canContinue)
        {
            var warning = Warning;
            if (warning != null)
            {
                var warningEvent = new WarningEventArgs(warningMessage, true);
                warning(this, warningEvent);
                canContinue = warningEvent.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        public event EventHandler<JobErrorEventArgs> Error;

        private void OnError(Exception ex)
        {
            Error?.Invoke(this, new JobErrorEventArgs(ex));
        }

        /// <summary>
        /// Entry point for the thread pool. On success progress becomes 1 and state Notification,
        /// and OnCompleted then writes Completed onto the JobBase job, so the engine's state stays
        /// Notification while the job's becomes Completed. On failure the error is logged and Error
        /// is raised before the state moves to Notification, and the job's state stays
        /// Notification.
        /// </summary>
        private void AcquireCurrentJob(object o)
        {
            try
            {
                AcquireCurrentJob();

                Progress = 1;
                State = JobState.Notification;
                CurrentActivityDescription = "Job done";

                OnCompleted(); // notify engine manager: job done.
            }
            catch (Exception ex)
            {
                Log.Error("Exception while acquiring preview image", ex);

                Progress = 1;
                CurrentActivityDescription = "Job error";

                OnError(ex);

                State = JobState.Notification; // Notify job is done anyway
            }

            // Reset this current job: this makes "engine.CurrentJob == null" => "engine is idle".
            currentJob = null;
        }

        /// <summary>
        /// Does nothing when there is no current job or it is not a JobBase; UpdateJobProgress
        /// follows the same rule.
        /// </summary>
        protected void UpdateJobState(JobState state)
        {
            var job = currentJob as JobBase;

            if (job != null)
            {
                job.JobState = state;
            }
        }

        protected void UpdateJobProgress(double progress)
        {
            var job = currentJob as JobBase;

            if (job != null)
            {
                job.Progress = progress;
            }
        }
    }

}
