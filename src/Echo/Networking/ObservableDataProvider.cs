using System.Collections.Generic;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// Provides the local player's data that its network proxy shows to the others, such as the state of its hands.
    /// </summary>
    public abstract class ObservableDataProvider : MonoBehaviour
    {
        public virtual GameObject GetLeftHandObject() => null;

        public virtual GameObject GetRightHandObject() => null;

        /// <summary>
        /// Collects the current data, in the order the matching <see cref="ObservableDataSynchronizer"/> reads it.
        /// </summary>
        public List<object> GetObservableData()
        {
            var data = new List<object>();
            AddObservableData(data);
            return data;
        }

        protected abstract void AddObservableData(List<object> data);
    }
}
