using System;
using System.Collections.Generic;
using UnityEngine.Localization;

namespace Echo.Networking
{
    /// <summary>
    /// Queueable operation made of named sub-operations that run one after the other.
    /// A sub-operation ends by calling <see cref="OnSuccess"/> or <see cref="OnFailed"/>.
    /// </summary>
    public abstract class OperationBase
    {
        protected readonly UserInOrganization _user;

        public virtual string OperationName => GetType().Name;

        public event Action Initialized;
        public event Action Finished;
        public event Action<string> StatusChanged;
        public event Action<float> PercentageChanged;
        public event Action<string> Failed;

        private readonly List<(string name, Action action)> _subOperations = new List<(string, Action)>();
        private LocalizedStringTable _stringTable;
        private int _completedSubOperations;
        private bool _running;

        protected OperationBase(UserInOrganization user)
        {
            _user = user;
        }

        public void Localize(LocalizedStringTable table)
        {
            _stringTable = table;
        }

        public void Start()
        {
            _subOperations.Clear();
            _completedSubOperations = 0;
            LoadSubOperations();
            _running = true;
            Initialized?.Invoke();
            StartNextSubOperation();
        }

        protected abstract void LoadSubOperations();

        protected void AddSubOperation(string name, Action action)
        {
            _subOperations.Add((name, action));
        }

        protected string GetLocalizedString(string key)
        {
            if (_stringTable == null || _stringTable.IsEmpty)
            {
                return key;
            }

            return new LocalizedString(_stringTable.TableReference, key).GetLocalizedString();
        }

        protected void OnSuccess()
        {
            if (!_running)
            {
                return;
            }

            _completedSubOperations++;
            PercentageChanged?.Invoke((float)_completedSubOperations / _subOperations.Count);
            StartNextSubOperation();
        }

        protected void OnFailed(string reason)
        {
            if (!_running)
            {
                return;
            }

            _running = false;
            Failed?.Invoke(reason);
        }

        protected void SignalSubOperationUpdate(string update)
        {
            if (!_running)
            {
                return;
            }

            StatusChanged?.Invoke($"{_subOperations[_completedSubOperations].name} {update}");
        }

        /// <summary>
        /// Reports the progress of the running sub-operation, from 0 to 1.
        /// </summary>
        protected void SignalPercentageChange(float percentage)
        {
            PercentageChanged?.Invoke((_completedSubOperations + percentage) / _subOperations.Count);
        }

        private void StartNextSubOperation()
        {
            if (_completedSubOperations >= _subOperations.Count)
            {
                _running = false;
                Finished?.Invoke();
                return;
            }

            (string name, Action action) = _subOperations[_completedSubOperations];
            StatusChanged?.Invoke(name);
            action();
        }
    }
}
