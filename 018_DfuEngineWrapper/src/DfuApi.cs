/*
 * Builds a native DFUEngine and an UnmanagedCallback in native heap memory, binds the callback to
 * this object and hands it to the engine, then relays engine events to three replaceable managed
 * handlers. Start and completion notices are queued asynchronously with BeginInvoke, while
 * progress runs synchronously on the caller's thread. Handlers may be set at any time, and events
 * raised while a slot is null are dropped.
 */
using System;
using DfuEngineWrapper;

namespace DfuEngineWrapper
{
    public partial class DfuApi : System.IDisposable
    {
        /// <summary>
        /// Progress values are passed through as received; nothing here checks bytesDone against
        /// bytesTotal or keeps percent within 0 to 100.
        /// </summary>
        public delegate void StartedDelegate(DfuState state, DfuResultCode result, DfuOperation operation);
        public delegate void ProgressDelegate(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent);
        public delegate void CompletedDelegate(DfuState state, DfuResultCode result, DfuOperation operation);


        /// <summary>
        /// Replaces the previous handler instead of combining with it, so passing null switches
        /// this notification off.
        /// </summary>
        public void SetStartedDelegate(StartedDelegate del)
        {
            m_startedDel = del;
        }

        public void SetProgressDelegate(ProgressDelegate del)
        {
            m_progressDel = del;
        }

        public void SetCompletedDelegate(CompletedDelegate del)
        {
            m_completedDel = del;
        }

        public void OnStarted(DfuState state, DfuResultCode result, DfuOperation operation)
        {
            if (this.m_startedDel != null)
            {
                // BeginInvoke runs the handler on a thread-pool thread and returns at once, so
                // whoever raised the event does not wait for the handler to finish.
                m_startedDel.BeginInvoke(state, result, operation, null, null);
            }
        }

        public void OnProgress(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent)
        {
            if (this.m_progressDel != null)
            {
                m_progressDel.Invoke(state, result, operation, bytesDone, bytesTotal, percent);
            }
        }

        public void OnCompleted(DfuState state, DfuResultCode result, DfuOperation operation)
        {
            if (this.m_completedDel != null)
            {
                m_completedDel.BeginInvoke(state, result, operation, null, null);
            }
        }

        /// <summary>
        /// A call with disposing false does nothing in this class.
        /// </summary>
        protected unsafe virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.dispose();
            }
        }

        public unsafe void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe DfuApi()
        {
            m_startedDel = null;
            m_progressDel = null;
            m_completedDel = null;

            // Eight bytes are allocated and the engine is built in place; if Construct throws, the
            // flag stays false and the finally block frees the memory before the exception
            // propagates. A null allocation skips Construct and leaves the pointer null.
            DFUEngine* pEngineMemory = (DFUEngine*)NativeHeap.New(8u);
            bool engineConstructed = false;
            DFUEngine* pDfuEngineWrapper;
            try
            {
                pDfuEngineWrapper = (pEngineMemory != null) ? DFUEngine.Construct(pEngineMemory) : null;
                engineConstructed = true;
            }
            finally
            {
                if (!engineConstructed)
                {
                    //like: delete operator in C++ object model
                    NativeHeap.Delete((void*)pEngineMemory);
                }
            }
            
            m_pDfuEngineWrapper = pDfuEngineWrapper;


            UnmanagedCallback* pCallbackMemory = (UnmanagedCallback*)NativeHeap.New(8u);
            bool callbackConstructed = false;
            UnmanagedCallback* pCallback;
            try
            {
                pCallback = (pCallbackMemory != null) ? UnmanagedCallback.Construct(pCallbackMemory) : null;
                callbackConstructed = true;
            }
            finally
            {
                if (!callbackConstructed)
                {
                    //like: delete operator in C++ object model
                    NativeHeap.Delete((void*)pCallbackMemory);
                }
            }
            m_pCallback = pCallback;
            // Init runs before SetCallback, so the engine only ever receives a callback already
            // bound to this instance.
            UnmanagedCallback.Init(pCallback, this);
            DFUEngine.SetCallback(m_pDfuEngineWrapper, (DFUEngine.Callback*)m_pCallback);

        }

        private StartedDelegate m_startedDel;
        private ProgressDelegate m_progressDel;
        private CompletedDelegate m_completedDel;

        private unsafe DFUEngine* m_pDfuEngineWrapper;
        private unsafe UnmanagedCallback* m_pCallback;


    }
}
