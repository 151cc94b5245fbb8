using System.Collections.Generic;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// Applies the data of an <see cref="ObservableDataProvider"/> to a player's network proxy.
    /// </summary>
    public abstract class ObservableDataSynchronizer : MonoBehaviour
    {
        public abstract void SynchronizeData(List<object> data);
    }
}
