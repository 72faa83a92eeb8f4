/*
 * A forced variant of the synchronization job that reuses the base job's entire run and only sets
 * ForceUpdate, so each asset the library returns is handed to the asset service whatever its
 * modification date.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.DataAbstraction;
using Brariren.Optimizely.Plugin.Interfaces;
using Brariren.Optimizely.Plugin.Services;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Brariren.Optimizely.Plugin
{
    [ScheduledJob(DisplayName = "Brariren - Synchronize assets - Force",
        Description = "Synchronizes previously imported assets from Brariren. Force download of images. Force update metadata. Only to be run manually if needed")]
    public class BrarirenUpdateScheduledJobForce : BrarirenUpdateScheduledJob
    {
        public BrarirenUpdateScheduledJobForce() : base(
            ServiceLocator.Current.GetInstance<IContentLoader>(),
            ServiceLocator.Current.GetInstance<IContentRepository>(),
            ServiceLocator.Current.GetInstance<IBrarirenSettings>(),
            ServiceLocator.Current.GetInstance<IBrarirenGraphService>(),
            ServiceLocator.Current.GetInstance<IConfiguration>(),
            ServiceLocator.Current.GetInstance<ContentAssetHelper>(),
            ServiceLocator.Current.GetInstance<IBrarirenAssetService>()
        )
        {
            // Set after the base constructor has run; Execute reads it for each item, so every run
            // of this job updates all media it reaches regardless of stored dates.
            ForceUpdate = true;
        }
    }
    
}
