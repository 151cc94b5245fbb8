using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Networking
{
    /// <summary>
    /// Asynchronous content load operation that can load multiple sequential (AddressableContentOperation)s together.
    /// Can be queried for percentage complete and active sub-operation name.
    /// </summary>
    public class ContentLoadOperation : CustomYieldInstruction
    {
        public bool IsDone              { get; private set; }
        public float PercentageComplete { get; private set; }

        public override bool keepWaiting => _activeOperation != null;

        public int OperationsCompleted { get; private set; }
        public int OperationsAdded { get; private set; }

        public event System.Action<float>  PercentageChanged;
        public event System.Action<string> OperationChanged;
        public event System.Action<string> OperationStatusChanged;
        public event System.Action<string> Failed;
        public event System.Action        Finished;

        private readonly Queue<OperationBase> _operationQueue = new Queue<OperationBase>();
        private OperationBase                 _activeOperation;
        private LocalizedStringTable          _stringTable;

        /// <summary>
        /// Adds an operation to the queue of operations to complete.
        /// </summary>
        /// <param name="operation">The operation to complete.</param>
        public void AddOperation(OperationBase operation)
        {
            _operationQueue.Enqueue(operation);
            OperationsAdded++;
        }

        /// <summary>
        /// Starts loading the operations at hand.
        /// </summary>
        public void Start()
        {
            if (_activeOperation == null)
            {
                var hasQueue = _operationQueue.TryDequeue(out var operation);

                if (hasQueue)
                {
                    StartOperation(operation);
                }
                else
                {
                    //The queue was empty, meaning we can exit early.
                    Debug.Log("Immediately finished because the operation queue is empty.");
                    IsDone = true;
                    Finished?.Invoke();
                }
            }
            else
            {
                Debug.LogError("Cannot start while the operation is already active.");
            }
        }

        public void Localize(LocalizedStringTable table)
        {
            _stringTable = table;
        }

        /// <summary>
        /// Starts the operation, sets up events.
        /// </summary>
        /// <param name="operation">The operation.</param>
        private void StartOperation(OperationBase operation)
        {
            _activeOperation = operation;
            _activeOperation.Localize(_stringTable);

            _activeOperation.Initialized += () =>
                                            {
                                                SubscribeToActiveOperationEvents();
                                                OperationChanged?.Invoke(_activeOperation.OperationName);
                                            };
            _activeOperation.Start();
        }

        /// <summary>
        /// Called when the operation has finished.
        /// </summary>
        private void OnOperationFinished()
        {
            OperationsCompleted++;

            if (_operationQueue.Count > 0)
            {
                UnSubscribeFromActiveOperationEvents();
                var operation = _operationQueue.Dequeue();
                StartOperation(operation);
            }
            else
            {
                _activeOperation = null;
                IsDone           = true;
                Finished?.Invoke();
            }
        }

        /// <summary>
        /// Called when we have received an operation status update.
        /// </summary>
        /// <param name="newStatus">The new status.</param>
        private void OnOperationStatusChanged(string newStatus)
        {
            OperationStatusChanged?.Invoke(newStatus);
        }

        /// <summary>
        /// Called when we have received a percentage complete update.
        /// </summary>
        /// <param name="newPercentage">The new percentage.</param>
        private void OnOperationPercentageChanged(float newPercentage)
        {
            //Recalculate the percentage based on operations complete.
            PercentageComplete = (OperationsCompleted + newPercentage) / OperationsAdded;

            PercentageChanged?.Invoke(PercentageComplete);
        }

        /// <summary>
        /// Called when the operation has failed.
        /// </summary>
        /// <param name="reason"></param>
        private void OnOperationFailed(string reason)
        {
            _activeOperation = null;
            _operationQueue.Clear();
            IsDone = true;

            Failed?.Invoke(reason);
        }

        /// <summary>
        /// Subscribes to all events from the current operation.
        /// </summary>
        private void SubscribeToActiveOperationEvents()
        {
            _activeOperation.Finished += OnOperationFinished;
            _activeOperation.StatusChanged += OnOperationStatusChanged;
            _activeOperation.PercentageChanged += OnOperationPercentageChanged;
            _activeOperation.Failed += OnOperationFailed;
        }

        /// <summary>
        /// Unsubscribes from all events of the current operation.
        /// </summary>
        private void UnSubscribeFromActiveOperationEvents()
        {
            _activeOperation.Finished -= OnOperationFinished;
            _activeOperation.StatusChanged -= OnOperationStatusChanged;
            _activeOperation.PercentageChanged -= OnOperationPercentageChanged;
            _activeOperation.Failed -= OnOperationFailed;
        }
    }
}
