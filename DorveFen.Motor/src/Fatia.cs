namespace DorveFen.Motor;

/// <summary>Uma fatia do leque: o retângulo dela na composição do motor (X, Y, W, H) e onde ela
/// aparece na saída do Resolume (Ox, Oy, Ow, Oh). Em double: a escala é Ow/W.</summary>
public readonly record struct Fatia(double X, double Y, double W, double H, double Ox, double Oy, double Ow, double Oh);
