// STAND-IN: the UC client SDK (Microsoft.Lync.Model, not served) that 027 integrates with, and the
// desktop UC client it talks to. Only the members 027 calls: the running client and its sign-in
// state with its changes, and the signed-in user's availability, read and published. The tests
// drive the client through SimulatedUcClient as its user would.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Lync.Model
{
    /// <summary>
    /// Free and Busy are 1 and 2 in this stub, unlike the SDK, where Free is 3500 and Busy 6500.
    /// </summary>
    public enum ClientState
    {
        Invalid,
        SignedOut,
        SignedIn,
        ShuttingDown
    }

    public enum ContactAvailability
    {
        None,
        Free,
        Busy
    }

    public enum ContactInformationType
    {
        Availability
    }

    public enum PublishableContactInformationType
    {
        Availability
    }

    public class ClientNotFoundException : Exception
    {
        public ClientNotFoundException(string message) : base(message)
        {
        }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        internal ClientStateChangedEventArgs(ClientState newState)
        {
            NewState = newState;
        }

        public ClientState NewState { get; private set; }
    }

    public class LyncClient
    {
        internal LyncClient()
        {
            Self = new Self();
        }

        public ClientState State { get; internal set; }
        public Self Self { get; private set; }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;

        /// <summary>The client that runs on this computer.</summary>
        public static LyncClient GetClient()
        {
            var client = SimulatedUcClient.Running;
            if (client == null)
            {
                throw new ClientNotFoundException("The UC client is not running");
            }
            return client;
        }

        internal void ChangeState(ClientState state)
        {
            State = state;
            StateChanged?.Invoke(this, new ClientStateChangedEventArgs(state));
        }
    }

    public class Self
    {
        internal Self()
        {
            Contact = new Contact();
        }

        public Contact Contact { get; private set; }

        /// <summary>
        /// The stub publishes at once and calls the callback before returning, so it never fails.
        /// In the SDK, the publication completes later and its callback runs after that.
        /// </summary>
        public IAsyncResult BeginPublishContactInformation(IDictionary<PublishableContactInformationType, object> values, AsyncCallback callback, object state)
        {
            object availability;
            if (values.TryGetValue(PublishableContactInformationType.Availability, out availability))
            {
                Contact.Availability = (ContactAvailability)availability;
            }
            var result = new Published(state);
            callback?.Invoke(result);
            return result;
        }

        public void EndPublishContactInformation(IAsyncResult result)
        {
        }

        private class Published : IAsyncResult
        {
            public Published(object state)
            {
                AsyncState = state;
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }

    public class Contact
    {
        internal ContactAvailability Availability { get; set; }

        public object GetContactInformation(ContactInformationType type)
        {
            return (int)Availability;
        }
    }

    /// <summary>The desktop UC client, as its user starts it and signs in and out.</summary>
    public static class SimulatedUcClient
    {
        internal static LyncClient Running { get; private set; }

        public static ContactAvailability Availability
        {
            get { return Running == null ? ContactAvailability.None : Running.Self.Contact.Availability; }
        }

        public static void SignIn(ContactAvailability availability)
        {
            if (Running == null)
            {
                Running = new LyncClient { State = ClientState.SignedOut };
            }
            Running.Self.Contact.Availability = availability;
            Running.ChangeState(ClientState.SignedIn);
        }

        public static void SignOut()
        {
            Running?.ChangeState(ClientState.SignedOut);
        }
    }
}
