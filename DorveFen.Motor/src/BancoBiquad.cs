/*
 * Runs queued stereo biquad chains and holds AVX kernels that filter interleaved double lanes in
 * place, using transposed direct form II: y = b0·x + z1, then z1 = b1·x − a1·y + z2 and z2 = b2·x
 * − a2·y. Um filters four lanes per frame and Dois filters eight as two groups of four. Both read
 * coefficients and state through pointers and write the state back for the next call. ProcessarUm
 * runs a section array on float buffers, two sections at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace DorveFen.Motor;

public sealed partial class BancoBiquad
{
    double[] x = Array.Empty<double>();
    Vector256<double>[] cf = Array.Empty<Vector256<double>>();
    Vector256<double>[] z = Array.Empty<Vector256<double>>();

    /// Valor minúsculo (denormal) vira zero; o resto passa intacto.
    internal static double SemDenormal(double v) => Math.Abs(v) < 1e-25 ? 0 : v;

    public void Limpar() => itens.Clear();
    /// <summary>
    /// Empty section lists are never queued.
    /// </summary>
    public void Incluir(Biquad[] secoes, float[] l, float[] r) { if (secoes.Length > 0) itens.Add((secoes, l, r)); }
    /// <summary>
    /// Each entry is a section array with the left and right buffers it filters.
    /// </summary>
    readonly List<(Biquad[] s, float[] l, float[] r)> itens = new();

    // FMA quando existe; senão multiply e add separados
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector256<double> Y(Vector256<double> b0, Vector256<double> x, Vector256<double> z1)
    {
		// Without FMA each product is rounded before the add, so the last bits can differ between
		// machines.
		if (!Fma.IsSupported) return Avx.Add(Avx.Multiply(b0, x), z1);
		return Fma.MultiplyAdd(b0, x, z1);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector256<double> Z1(Vector256<double> b1, Vector256<double> x, Vector256<double> a1, Vector256<double> y, Vector256<double> z2)
    {
		if (!Fma.IsSupported) return Avx.Add(Avx.Subtract(Avx.Multiply(b1, x), Avx.Multiply(a1, y)), z2);
		return Fma.MultiplyAdd(b1, x, Fma.MultiplyAddNegated(a1, y, z2));
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector256<double> Z2(Vector256<double> b2, Vector256<double> x, Vector256<double> a2, Vector256<double> y)
    {
		if (!Fma.IsSupported) return Avx.Subtract(Avx.Multiply(b2, x), Avx.Multiply(a2, y));
		return Fma.MultiplyAddNegated(a2, y, Avx.Multiply(b2, x));
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void Dois(double* p, int W, int n, Vector256<double>* c, Vector256<double>* z)
    {
        // Five coefficient vectors per group, in the order b0, b1, b2, a1, a2. The second group
        // starts at index 5.
        var b00 = c[0]; var b10 = c[1]; var b20 = c[2]; var a10 = c[3]; var a20 = c[4];
        var b01 = c[5]; var b11 = c[6]; var b21 = c[7]; var a11 = c[8]; var a21 = c[9];
        // Two state vectors per group: z[0] and z[1] for lanes 0–3, z[2] and z[3] for lanes 4–7.
        var u0 = z[0]; var u1 = z[1]; var v0 = z[2]; var v1 = z[3];
        // W is the stride in doubles between frames. Each frame is overwritten with its output.
        for (int i = 0; i < n; i++, p += W)
        {
            var xt = Avx.LoadVector256(p);
            var xu = Avx.LoadVector256(p + 4);
            var h0 = Y(b00, xt, u0); var i0 = Y(b01, xu, v0);
            u0 = Z1(b10, xt, a10, h0, u1); v0 = Z1(b11, xu, a11, i0, v1);
            u1 = Z2(b20, xt, a20, h0); v1 = Z2(b21, xu, a21, i0);
            Avx.Store(p, h0); Avx.Store(p + 4, i0);
        }
        // Saving the state lets the next block continue without a jump at the boundary.
        z[0] = u0; z[1] = u1; z[2] = v0; z[3] = v1;
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void Um(double* p, int W, int n, Vector256<double>* c, Vector256<double>* z)
    {
        var b00 = c[0]; var b10 = c[1]; var b20 = c[2]; var a10 = c[3]; var a20 = c[4];
        var u0 = z[0]; var u1 = z[1];
        for (int i = 0; i < n; i++, p += W)
        {
            var xt = Avx.LoadVector256(p);
            var h0 = Y(b00, xt, u0);
            u0 = Z1(b10, xt, a10, h0, u1); u1 = Z2(b20, xt, a20, h0);
            Avx.Store(p, h0);
        }
        z[0] = u0; z[1] = u1;
    }
    /// <summary>
    /// Same pairing as CadeiaDsp.ProcessarEq: pairs first, then an odd leftover alone.
    /// </summary>
    static void ProcessarUm(Biquad[] a, float[] l, float[] r, int n)
    {
        int k = 0;
        // For five sections this runs (0,1) and (2,3) as pairs, then 4 alone.
        for (; k + 1 < a.Length; k += 2) ParBiquad.Processar(a[k], a[k + 1], l, r, n);
        if (k < a.Length) a[k].Processar(l, r, n);
    }
}
