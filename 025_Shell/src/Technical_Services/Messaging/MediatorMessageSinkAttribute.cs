/*
 * Marks a method as a receiver of mediator messages and can name the key it listens on; MainView
 * uses it with the key "ShowDashboardMessageBag".
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Technical_Services.Messaging
{
    /// <summary>
    /// Attribute to link objects to a specific message key.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MediatorMessageSinkAttribute : Attribute
    {
        /// <summary>
        /// The key used with the mediator messaging. 
        /// If the key is null, the MessageBag name will be used.
        /// </summary>
        public object MessageKey { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediatorMessageSinkAttribute"/> class.
        /// </summary>
        public MediatorMessageSinkAttribute()
        {
            // This constructor leaves the key null, the fallback case described on MessageKey.
            MessageKey = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediatorMessageSinkAttribute"/> class with a specific mediator message key.
        /// </summary>
        /// <param name="messageKey">The message key.</param>
        public MediatorMessageSinkAttribute(string messageKey)
        {
            // The key is stored as given; the property is typed object, yet these constructors
            // accept only strings.
            MessageKey = messageKey;
        }
    }
}
