/*
 * String constants for model dimensionality, "2D" and "3D".
 */
namespace Echo.Scenario
{
	public static class ModelType
	{
		public const string TwoDimensional = "2D";
		public const string ThreeDimensional = "3D";
	}
}
