/*
 * Declares the dialog contract for long waits: ShowWaitingDialog returns an IProgressDialog whose
 * Content takes a description and progress values while it stays open. Disposing the dialog closes
 * it, so a caller can wrap the waiting work in a using block and the dialog closes even when that
 * work throws.
 */
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        /// <summary>
        /// Shows a waiting dialog with progress; it closes when disposed.
        /// </summary>
        IProgressDialog ShowWaitingDialog(string message, string title);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    public interface IProgressDialog : IDisposable
    {
        IProgressDialogContent Content { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressDialogContent
    {
        string Description { get; set; }

        void UpdateProgress(double progress);
    }
}
