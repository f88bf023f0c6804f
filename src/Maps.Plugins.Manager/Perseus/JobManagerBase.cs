/*
 * Keeps jobs of type T as project data in the configuration provider, keyed by the plugin GUID and
 * the job's GUID. CanServe accepts only jobs that are a T. LoadJob passes each job it finds
 * through the derived class's InitializeJob before returning it. Disposal runs only for jobs that
 * implement IDisposable.
 */
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using System;

namespace Maps.Plugins.Manager
{
    public abstract class JobManagerBase<T> : IJobManager where T : IPersistableJob
    {
        #region Fields
        private IConfigurationProvider configurationProvider;
        #endregion
        #region Constructors

        public JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
            PluginGuid = pluginGuid;
            this.configurationProvider = configurationProvider;
        }

        #endregion

        #region IJobManager

        #region Properties

        public Guid PluginGuid { get; protected set; }

        #endregion

        #region Methods
        public virtual bool CanServe(IJob job)
        {
            return job is T;
        }

        public virtual IJob LoadJob(Guid jobGuid)
        {
            // A null result means nothing is stored under this GUID, so LoadJob returns null and
            // InitializeJob is not called.
            T job = configurationProvider.GetProjectData<T>(PluginGuid, jobGuid);
            if (job != null)
            {
                return InitializeJob(job);
            }

            return null;
        }

        public abstract T InitializeJob(T job);

        /// <summary>
        /// Stores the job as passed, keyed by its own Guid. It does not check CanServe first.
        /// </summary>
        public virtual void SaveJob(IJob job)
        {
            configurationProvider.StoreProjectData(PluginGuid, job.Guid, job);
        }

        public virtual void DisposeJob(IJob job)
        {
            if (job is IDisposable)
            {
                ((IDisposable)job).Dispose();
            }
        }

        /// <summary>
        /// Disposes the job before deleting its stored data, so the job object should not be used
        /// after removal.
        /// </summary>
        public virtual void RemoveJob(IJob job)
        {
            if (job is IDisposable)
            {
                ((IDisposable)job).Dispose();
            }
            configurationProvider.DeleteProjectData(PluginGuid, job.Guid);
        }
        #endregion

        #endregion
    }
}
