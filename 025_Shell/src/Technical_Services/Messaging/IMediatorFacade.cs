namespace Shell.Technical_Services.Messaging
{
    public interface IMediatorFacade
    {
        /// <summary>
        /// Registers the specified view to receive messages.
        /// <param name="view">The view.</param>
        /// </summary>
        void Register(object view);
        /// <summary>
        /// Unregisters the specified view.
        /// <param name="view">The view.</param>
        /// </summary>
        void Unregister(object view);
        /// <summary>
        /// Notifies all registered receivers of a message.
        /// </summary>
        /// <typeparam name="T">Type of message to be sent</typeparam>
        /// <param name="key">Identifier of message</param>
        /// <param name="message">The message to send</param>
        void NotifyColleagues<T>(string key, T message);
    }
}
