/*
 * Contract for a download screen: status text, state changes (preparing, downloading, completed,
 * failed), progress reporting, and marshalling work onto the UI thread.
 */
using System;

namespace Quavilia.Libs
{
    public interface IDownloadView
    {
        void Status(string text);
        void EnterPreparingState();
        void EnterDownloadingState();
        void UpdateProgress(double percent, string fileName, string downloaded, string total, string speed);
        void EnterCompletedState();
        void EnterFailedState(int failed, int attempted, string firstError);
        /// <summary>Marshal an action onto the UI thread (fire-and-forget).</summary>
        void Dispatch(Action action);
    }
}
