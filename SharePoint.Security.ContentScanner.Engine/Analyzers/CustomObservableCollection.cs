/*
 * Delivers collection-change notifications on the UI thread. If a subscriber belongs to a
 * dispatcher-bound object and the change happens on another thread, the call is replayed through
 * that dispatcher; otherwise every subscriber is called directly.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;


namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public class CustomObservableCollection<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var notifyCollectionChangedEventHandler = CollectionChanged;
            if (notifyCollectionChangedEventHandler != null)
            {
                // The first handler whose target is a DispatcherObject picks the dispatcher;
                // static or non-UI subscribers are skipped.
                var dispatcher = notifyCollectionChangedEventHandler.GetInvocationList()
                    .Cast<NotifyCollectionChangedEventHandler>()
                    .Select(notifyChangeHandler =>
                        new { handler = notifyChangeHandler, dispatchObj = notifyChangeHandler.Target as DispatcherObject })
                    .Where(a => a.dispatchObj != null).Select(a => a.dispatchObj.Dispatcher).FirstOrDefault();

                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // Invoke blocks until this method reruns on the dispatcher thread, where
                    // CheckAccess passes and the handlers run.
                    dispatcher.Invoke(DispatcherPriority.DataBind,
                        (Action)(() => OnCollectionChanged(e)));
                }
                else
                {
                    foreach (NotifyCollectionChangedEventHandler handler in notifyCollectionChangedEventHandler.GetInvocationList())
                    {
                        handler(this, e);
                    }
                }
            }
        }

    }
}
