/*
 * Subtracts two doubles, throwing ArgumentException when either operand is NaN or infinite.
 */
namespace App.FieldReset;
internal static class Arithmetic { internal static double Subtract(double left, double right){if(double.IsNaN(left)||double.IsInfinity(left)||double.IsNaN(right)||double.IsInfinity(right))throw new System.ArgumentException(UiText.StringTable.xd());return left-right;} }
