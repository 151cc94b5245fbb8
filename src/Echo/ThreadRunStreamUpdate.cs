/*
 * Three update kinds with no explicit values, so numbered 0 to 2.
 */
namespace Echo
{
    public enum ThreadRunStreamUpdate
    {
        TEXT,
        ACTION,
        COMPLETED,
    }
}
