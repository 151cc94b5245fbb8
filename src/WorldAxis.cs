public enum WorldAxis
{
    X,
    Y,
    Z
}
