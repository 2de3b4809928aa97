/*
 * Backs the downloads list. On activation it stores the navigation context, marks its engine as
 * referenced and points Items at the download manager's collection. It also registers an interest
 * test so the engine knows which thumbnails this screen needs. Deactivate removes the reference
 * and the interest test, and Dispose drops the items and disposes the commands and the navigation
 * context. The three commands act on download entries: cancel one, retry one, or cancel every
 * entry with an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using GCHelper = BooruNav.Helpers.GCHelper;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using System.Windows.Input;

namespace BooruNav.ViewModels
{
    public class DownloadsViewModel : ObservableViewModel
    {
        /// <summary>
        /// Set by Activate; the engine accessor reads through it, so it must be set before any
        /// engine call.
        /// </summary>
        private NavigationContext _navigationContext;
        internal NavigationContext NavigationContext
        {
            get => _navigationContext;
        }

        private NavigationEngine _navigationEngine
        {
            get => _navigationContext.Engine;
        }

        /// <summary>
        /// Refers to the download manager's collection, assigned in Activate.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DownloadInfo>? items;

        public DownloadsViewModel() : base()
        {
            this.Kind = "d";
        }

        /// <summary>
        /// Guarded by IsDisposed; it also disposes the navigation context received in Activate.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            items = null;

            GCHelper.DisposeAndSetNull(ref this.cancelAllDownloadsWithErrorCommand);
            GCHelper.DisposeAndSetNull(ref this.cancelDownloadCommand);
            GCHelper.DisposeAndSetNull(ref this.retryDownloadCommand);
            GCHelper.DisposeAndSetNull(ref this._navigationContext);

            base.Dispose(disposing);
        }

        ~DownloadsViewModel()
        {
            Dispose(false);
        }

        #region Value commands

        private CancelAllDownloadsWithErrorCommandDefinition cancelAllDownloadsWithErrorCommand;
        private CancelDownloadCommandDefinition cancelDownloadCommand;
        private RetryDownloadCommandDefinition retryDownloadCommand;

        public ICommand CancelAllDownloadsWithErrorCommand
        {
            get => cancelAllDownloadsWithErrorCommand;
        }

        public ICommand CancelDownloadCommand
        {
            get => cancelDownloadCommand;
        }

        public ICommand RetryDownloadCommand
        {
            get => retryDownloadCommand;
        }

        /// <summary>
        /// Interest test registered with the engine. Before activation sets Items it reports
        /// nothing. Afterwards it reports the thumbnail of every download, read live from the
        /// manager's list rather than from Items.
        /// </summary>
        internal IEnumerable<BasicImageData?> HasInterestIn()
        {
            if (this.Items == null)
            {
                return Enumerable.Empty<BasicImageData?>();
            }

            return DownloadManager.DownloadsSummary.Downloads.Select(di => di.ImageDataItem.Thumbnail);
        }

        private class CancelDownloadCommandDefinition : Command<DownloadsViewModel, DownloadInfo>
        {
            public CancelDownloadCommandDefinition(DownloadsViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Delegates to the entry's CanCancel flag; the parameter is dereferenced, so it must
            /// not be null.
            /// </summary>
            protected override bool CanExecute(DownloadInfo parameter)
            {
                return parameter.CanCancel && base.CanExecute(parameter);
            }

            protected override void Execute(DownloadInfo parameter)
            {
                parameter.CancelDownload();
            }
        }

        private class RetryDownloadCommandDefinition : Command<DownloadsViewModel, DownloadInfo>
        {
            public RetryDownloadCommandDefinition(DownloadsViewModel forViewModel) : base(forViewModel)
            {
            }

            protected override bool CanExecute(DownloadInfo parameter)
            {
                // Allowed only when the entry reports it can be retried.
                return parameter.CanRetry && base.CanExecute(parameter);
            }

            protected override void Execute(DownloadInfo parameter)
            {
                // Returns the entry to the pending state without forcing a retry.
                DownloadManager.MarkDownloadAsPending(parameter, forceRetry: false);
            }
        }

        private class CancelAllDownloadsWithErrorCommandDefinition : Command<DownloadsViewModel>
        {
            public CancelAllDownloadsWithErrorCommandDefinition(DownloadsViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Cancels each entry that reports an error, read directly from the manager's list.
            /// </summary>
            protected override void Execute()
            {
                foreach (var download in DownloadManager.DownloadsSummary.Downloads.Where(di => di.HasError))
                {
                    download.CancelDownload();
                }
            }
        }
        #endregion

        /// <summary>
        /// Blocks the generic path; callers must pass a navigation context.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null)
        {
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }

        /// <summary>
        /// The context is stored first because the engine accessor reads it. Then the engine is
        /// marked referenced, Items is set, the interest test is registered and the enabled state
        /// is updated from the current thumbnails. The commands are created before base activation.
        /// </summary>
        internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action? onFailure = null)
            where T : ObservableViewModel
        {
            this._navigationContext = navigationContext;
            this._navigationEngine.NotifyAsReferenced();

            // Assigned to the field directly, so no Items change notification is raised here.
            items = DownloadManager.DownloadsSummary.Downloads;

            this._navigationEngine.InterestManager.AddInterestTest(HasInterestIn);

            this._navigationEngine.InterestManager.UpdateEnabledBasedOnInterests(items.Select(di => di.ImageDataItem.Thumbnail));

            cancelAllDownloadsWithErrorCommand = new CancelAllDownloadsWithErrorCommandDefinition(this);
            cancelDownloadCommand = new CancelDownloadCommandDefinition(this);
            retryDownloadCommand = new RetryDownloadCommandDefinition(this);

            return base.Activate(onSuccess, onFailure);
        }

        /// <summary>
        /// Reverses Activate's engine reference and interest registration; the context stays set
        /// until Dispose.
        /// </summary>
        public override void Deactivate()
        {
            this._navigationEngine.NotifyAsDereferenced();
            this._navigationEngine.InterestManager.RemoveInterestTest(HasInterestIn);

            base.Deactivate();
        }

        internal System.Collections.ObjectModel.ObservableCollection<DownloadInfo>? Items
        {
            get => items;
            set => SetProperty(ref this.items, value);
        }
    }
}
