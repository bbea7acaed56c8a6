/*
 * Holds a rectangle, an online flag and a source string.
 */
namespace DorveFen.Nova;

public readonly record struct PlacaLida(int X, int Y, int W, int H, bool Online, string Fonte);
