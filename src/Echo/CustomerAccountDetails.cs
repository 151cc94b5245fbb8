using System;

namespace Echo
{
    /// <summary>
    /// Account details of an individual customer, as the platform's GetAccountDetails function returns them.
    /// </summary>
    [Serializable]
    public struct CustomerAccountDetails
    {
    }
}
