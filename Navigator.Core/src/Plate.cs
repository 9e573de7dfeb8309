/*
 * Pairs a name with X, Y coordinates and a height.
 */
namespace Navigator.Core;

public record Plate(string Name, double X, double Y, double Height);
