namespace Echo.Shared.Api
{
    /// <summary>
    /// Holds a value that is loaded later; <see cref="HasValue"/> tells whether it has arrived.
    /// </summary>
    public class Promised<T> where T : class
    {
        public T Value { get; set; }

        public bool HasValue => Value != null;

        public static explicit operator T(Promised<T> promised)
        {
            return promised.Value;
        }
    }
}
