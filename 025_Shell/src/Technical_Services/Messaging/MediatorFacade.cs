/*
 * Wraps the singleton Mediator.Instance behind IMediatorFacade, so callers such as MainView can
 * register views and send keyed messages through an interface. Every facade instance forwards to
 * the same mediator, so a registration made through one is seen through all of them.
 */
using System;

namespace Shell.Technical_Services.Messaging
{
    /// <summary>
    /// Facade class for the mediator that registers and unregisters views and facilitates messaging.
    /// </summary>
    public class MediatorFacade : IMediatorFacade
    {
        /// <summary>
        /// Registers the specified view.
        /// </summary>
        /// <param name="view">The view.</param>
        public void Register(Object view)
        {
            Mediator.Instance.Register(view);
        }

        /// <summary>
        /// Unregisters the specified view.
        /// </summary>
        /// <param name="view">The view.</param>
        public void Unregister(Object view)
        {
            Mediator.Instance.Unregister(view);
        }

        /// <summary>
        /// Notifies the colleagues.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key.Must not be null or empty.</param>
        /// <param name="message">The message.</param>
        public void NotifyColleagues<T>(String key, T message)
        {
            Mediator.Instance.NotifyColleagues<T>(key, message);
        }
    }
}
