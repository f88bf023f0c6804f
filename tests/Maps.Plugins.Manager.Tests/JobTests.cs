using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using MapsHost;
using Rendario.Applications.Common.Services;
using Xunit;

namespace Maps.Plugins.Manager.Tests
{
    // The plugin's part: an engine for the library's jobs, a persistable job and its manager.
    public class TestEngine : JobEngineBase
    {
        /// <summary>
        /// When set, it is thrown after progress reaches 0.5, so the engine's error path runs
        /// mid-job.
        /// </summary>
        public Exception Failure { get; set; }

        public override Guid EngineGuid { get; } = Guid.NewGuid();

        public override bool SupportsStop => false;

        public override bool CanServeJob(IJob job)
        {
            // Any other job, such as TestPersistableJob, is expected to make Start throw
            // ArgumentException.
            return job is ChamberOverviewJob || job is NavCamAcquisitionJob;
        }

        public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback)
        {
            // There are no prerequisites, so there is no callback and the check always passes.
            tupleCallback = null;
            return true;
        }

        protected override void AcquireCurrentJob()
        {
            CurrentActivityDescription = "Acquiring";
            Progress = 0.5;
            if (Failure != null)
            {
                throw Failure;
            }
        }

        public bool Warn(string message)
        {
            // canContinue is expected to be true when no Warning handler is attached.
            OnWarning(message, out bool canContinue);
            return canContinue;
        }
    }

    /// <summary>
    /// DataContractSerializer requires a derived type's IsReference to equal its base contract's.
    /// </summary>
    [DataContract(IsReference = true)]
    public class TestPersistableJob : JobBase, IPersistableJob, IDisposable
    {
        public TestPersistableJob(string displayName)
        {
            DisplayName = displayName;
        }

        /// <summary>
        /// Only data members survive saving; Initialized and Disposed reload as false.
        /// </summary>
        [DataMember]
        public int Exposure { get; set; }

        public bool Initialized { get; set; }

        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    public class TestJobManager : JobManagerBase<TestPersistableJob>
    {
        public TestJobManager(Guid pluginGuid, IConfigurationProvider configurationProvider) : base(pluginGuid, configurationProvider)
        {
        }

        /// <summary>
        /// LoadJob is expected to pass every loaded job through here, which is why the loaded job
        /// reports Initialized.
        /// </summary>
        public override TestPersistableJob InitializeJob(TestPersistableJob job)
        {
            job.Initialized = true;
            return job;
        }
    }

    public class JobTests
    {
        /// <summary>
        /// Creating the host sets the shared services, which is why tests run one at a time.
        /// </summary>
        private readonly MapsApplication host = new MapsApplication();
        private readonly TestEngine engine = new TestEngine();

        /// <summary>
        /// Starts the job and waits until the engine is idle again.
        /// </summary>
        private void Run(JobBase job)
        {
            engine.Start(job);
            // Start can return before the job ends; waiting at most 5 s fails the test instead of
            // hanging it.
            Assert.True(SpinWait.SpinUntil(() => engine.CurrentJob == null, TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void EngineRunsJobsToCompletion()
        {
            var states = new List<JobState>();
            var progress = new List<double>();
            int completed = 0;
            engine.StateChanged += (sender, args) => states.Add(engine.State);
            engine.ProgressChanged += (sender, args) => progress.Add(engine.Progress);
            engine.Completed += (sender, args) => completed++;

            foreach (var job in new JobBase[] { new ChamberOverviewJob(), new NavCamAcquisitionJob() })
            {
                Run(job);

                Assert.Equal((JobState.Completed, 1.0), (job.JobState, job.Progress));
                Assert.Equal((JobState.Notification, "Job done"), (engine.State, engine.CurrentActivityDescription));
            }
            Assert.Equal(2, completed);
            // Each job gives exactly one Running and one Notification, with no Idle in between.
            Assert.Equal(new[] { JobState.Running, JobState.Notification, JobState.Running, JobState.Notification }, states);
            // The first job starts at 0 and raises no change for it; the second job's reset from 1
            // to 0 is reported, giving 0.5, 1, 0, 0.5, 1.
            Assert.Equal(new[] { 0.5, 1, 0, 0.5, 1 }, progress);
        }

        [Fact]
        public void EngineReportsErrorsAndWarnings()
        {
            engine.Failure = new InvalidOperationException("stage stuck");
            Exception error = null;
            engine.Error += (sender, args) => error = args.Exception;
            var job = new ChamberOverviewJob();

            Run(job);

            Assert.Same(engine.Failure, error);
            // A failed job ends in Notification, not Completed.
            Assert.Equal((JobState.Notification, "Job error"), (job.JobState, engine.CurrentActivityDescription));
            Assert.Throws<ArgumentException>(() => engine.Start(new TestPersistableJob("not served")));
            Assert.True(engine.Warn("no handler"));
            // A handler that sets CanContinue to false makes Warn return false.
            engine.Warning += (sender, args) => args.CanContinue = false;
            Assert.False(engine.Warn("handler stops"));
        }

        [Fact]
        public void ManagerSavesLoadsAndRemovesJobs()
        {
            var manager = new TestJobManager(Guid.NewGuid(), host.Configuration);
            var job = new TestPersistableJob("Acquire fiducials") { Exposure = 3 };

            manager.SaveJob(job);
            var loaded = (TestPersistableJob)manager.LoadJob(job.Guid);

            Assert.Equal((job.Guid, "Acquire fiducials", 3, true), (loaded.Guid, loaded.DisplayName, loaded.Exposure, loaded.Initialized));
            // Removing a job disposes it and deletes its stored data, so the next LoadJob gives
            // null.
            manager.RemoveJob(loaded);
            Assert.True(loaded.Disposed);
            Assert.Null(manager.LoadJob(job.Guid));
            manager.DisposeJob(job);
            Assert.True(job.Disposed);
            // The manager serves only its own job type.
            Assert.True(manager.CanServe(job));
            Assert.False(manager.CanServe(new ChamberOverviewJob()));
        }
    }
}
