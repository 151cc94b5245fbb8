public enum RotationSpace
{
    Global,
    Local
}
