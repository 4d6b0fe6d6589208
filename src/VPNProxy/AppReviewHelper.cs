/*
 * Runs pending dispatcher work on the calling thread. DoEvents enters a nested frame, and
 * ExitFrames closes that frame when the queue reaches work of Background priority.
 */
using System;
using System.Windows.Threading;
using System.Security.Permissions;

namespace VPNProxy
{
    public static class AppReviewHelper
    {
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();

            // The callback is queued at Background priority, so queued input, render and other
            // higher-priority items run before it ends the frame. An InvalidOperationException
            // from PushFrame is ignored.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), frame);

            try
            {
                Dispatcher.PushFrame(frame);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static object ExitFrames(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;

            return null;
        }

    }
}
